/*
 * Paints an animated decorative backdrop on a Win2D canvas in five layers per draw: a vertical
 * gradient, three blurred drifting blob clusters, a radial vignette, optional expanding ring
 * waves, and fixed grain dots. A DecorativeAnimation is built with a 1000/12 ms interval and a
 * callback that invalidates the canvas, and OnDraw reads its elapsed time, so all motion is a
 * function of time. Setting IsConnected, RingCenter or RingBaseRadius to a new value also
 * invalidates the canvas. IsConnected and the resolved theme select one of three palettes. The
 * offscreen blob target is cached between draws and disposed on resource re-creation or unload.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.UI;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Numerics;
using Windows.Foundation;
using Windows.UI;

namespace ZalvoLio.App.Views.Components;

public sealed partial class AnimatedBackground : UserControl
{
    public bool IsConnected
    {
        get => (bool)GetValue(IsConnectedProperty);
        set => SetValue(IsConnectedProperty, value);
    }

    /// <summary>
    /// The change callback invalidates the canvas so the palette switch shows at once; the
    /// null-conditional skips the redraw if the canvas does not exist yet.
    /// </summary>
    public static readonly DependencyProperty IsConnectedProperty =
        DependencyProperty.Register(nameof(IsConnected), typeof(bool), typeof(AnimatedBackground),
            new PropertyMetadata(false, (d, _) => ((AnimatedBackground)d).Canvas?.Invalidate()));

    public Vector2? RingCenter
    {
        get => _ringCenter;
        set
        {
            // Comparing first avoids a redraw when the same value is assigned; for a nullable
            // Vector2 this compares both HasValue and the coordinates.
            if (_ringCenter != value)
            {
                _ringCenter = value;
                Canvas?.Invalidate();
            }
        }
    }

    /// <summary>
    /// OnDraw draws ring waves only when this is greater than zero and RingCenter has a value, so
    /// zero or a negative radius turns the rings off.
    /// </summary>
    public float RingBaseRadius
    {
        get => _ringBaseRadius;
        set
        {
            if (_ringBaseRadius != value)
            {
                _ringBaseRadius = value;
                Canvas?.Invalidate();
            }
        }
    }

    // ── State ─────────────────────────────────────── 

    private bool _ready;
    /// <summary>
    /// Supplies the elapsed time that drives every animated layer; its callback is the only
    /// periodic source of redraws here.
    /// </summary>
    private readonly DecorativeAnimation _animation;
    /// <summary>
    /// Unit-square positions that DrawNoiseDots scales to the current size, so the grain keeps its
    /// layout across resizes.
    /// </summary>
    private List<Vector2>? _noiseSeeds;
    /// <summary>
    /// Lower-resolution target the blurred blobs are drawn into. It is rebuilt whenever the canvas
    /// size or the required DPI differs from the stored values.
    /// </summary>
    private CanvasRenderTarget? _blobRenderTarget;
    private Vector2 _blobRenderSize;

    // ── Ring target ───────────────────────────────── 

    private Vector2? _ringCenter;
    private float _ringBaseRadius;

    // ── Constructor ────────────────────────────────── 

    public AnimatedBackground()
    {
        InitializeComponent();
        GenerateNoiseSeeds();

        // 1000/12 ms is about 83.3 ms between invalidations.
        _animation = new DecorativeAnimation(this, TimeSpan.FromMilliseconds(1000.0 / 12.0), () =>
        {
            Canvas.Invalidate();
        });

        // Releasing the target on unload is safe for later draws, because a null target is
        // recreated on the next draw.
        Unloaded += (_, _) =>
        {
            DisposeBlobRenderTarget();
        };
    }

    private void GenerateNoiseSeeds()
    {
        // A fixed seed yields the same 180 points on every run and in every instance, so the grain
        // pattern never changes.
        var rng = new Random(20260309); 
        _noiseSeeds = new List<Vector2>(180);
        for (int i = 0; i < 180; i++)
        {
            _noiseSeeds.Add(new Vector2((float)rng.NextDouble(), (float)rng.NextDouble()));
        }
    }

    /// <summary>
    /// The old render target belongs to the previous device, so it is dropped here and rebuilt
    /// lazily in DrawBlobLayer. OnDraw does nothing until this has set _ready.
    /// </summary>
    private void OnCreateResources(CanvasControl sender, CanvasCreateResourcesEventArgs args)
    {
        DisposeBlobRenderTarget();
        _ready = true;
    }

    private void DisposeBlobRenderTarget()
    {
        _blobRenderTarget?.Dispose();
        _blobRenderTarget = null;
    }

    // ══════════════════════════════════════════════════
    // MAIN DRAW LOOP
    // ══════════════════════════════════════════════════

    private void OnDraw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        if (!_ready || _noiseSeeds == null)
            return;

        var ds = args.DrawingSession;
        float w = (float)sender.ActualWidth;
        float h = (float)sender.ActualHeight;
        // A zero-sized canvas, such as one not yet laid out, is skipped, which also keeps the
        // render target from being created with a zero size.
        if (w < 1 || h < 1)
            return;

        // A Default element theme falls back to the application's requested theme.
        bool isDark = ActualTheme == ElementTheme.Dark
            || (ActualTheme == ElementTheme.Default
                && Application.Current.RequestedTheme == ApplicationTheme.Dark);
        var p = GetPalette(isDark, IsConnected);

        float t = (float)_animation.Elapsed.TotalSeconds;

        // Layer order matters: each call paints over the previous ones, and the grain is drawn
        // last so it sits on top of everything.
        DrawBaseGradient(ds, w, h, p);
        DrawBlobLayer(ds, w, h, t, p, isDark);
        DrawVignette(ds, w, h, p);

        if (RingCenter.HasValue && RingBaseRadius > 0)
        {
            DrawRingWaves(ds, w, h, t, p);
        }
        DrawNoiseDots(ds, w, h);
    }

    // ══════════════════════════════════════════════════
    // LAYER 1 — BASE GRADIENT
    // ══════════════════════════════════════════════════

    private static void DrawBaseGradient(CanvasDrawingSession ds, float w, float h, Palette p)
    {
        // Draws one line per whole pixel row. With h = 400, row 100 has norm 0.25 and gets the
        // color halfway from BaseTop to BaseMid, and row 300 has norm 0.75 and gets the color
        // halfway from BaseMid to BaseBottom.
        int rows = (int)h;
        for (int y = 0; y < rows; y++)
        {
            float norm = (float)y / h;
            Color color = norm < 0.5f
                ? Lerp(p.BaseTop, p.BaseMid, norm * 2f)
                : Lerp(p.BaseMid, p.BaseBottom, (norm - 0.5f) * 2f);
            ds.DrawLine(0, y, w, y, color);
        }
    }

    // ══════════════════════════════════════════════════
    // LAYER 2 — ORGANIC BLOB SHAPES
    // ══════════════════════════════════════════════════

    private void DrawBlobLayer(CanvasDrawingSession ds, float w, float h, float t, Palette p, bool isDark)
    {
        float minDim = MathF.Min(w, h);
        // On an 800×600 canvas, baseR is 600 × 0.58 = 348.
        float baseR = minDim * 0.58f;
        float blurAmt = isDark ? 92f : 110f;

        // All three blobs are recorded into one command list so a single blur pass softens them
        // together.
        using var recordingList = new CanvasCommandList(ds);
        using (var rds = recordingList.CreateDrawingSession())
        {
            // Each parameter uses its own period, so the combined motion rarely repeats. Position
            // ranges outside 0–1 let blob centers drift past the edges.
            DrawBlob(rds, w, h, minDim,
                radius: baseR * Anim(t, 16f, 1f, 1.2f),
                normX: Anim(t, 23f, -0.36f, 1.28f),
                normY: Anim(t, 29f, -0.24f, 1.26f),
                rotation: Anim(t, 24f, -10f, 22f),
                stretchX: Anim(t, 18f, 0.72f, 1.78f),
                stretchY: Anim(t, 21f, 1.72f, 0.68f),
                wobbleX: Anim(t, 15.5f, -1f, 1f),
                wobbleY: Anim(t, 18.7f, 1f, -1f),
                color: p.BlobPrimary);

            DrawBlob(rds, w, h, minDim,
                radius: baseR * 0.92f * Anim(t, 19f, 0.95f, 1.18f),
                normX: Anim(t, 25f, 1.3f, -0.3f),
                normY: Anim(t, 24.5f, -0.16f, 1.18f),
                rotation: Anim(t, 21f, 12f, -18f),
                stretchX: Anim(t, 19.5f, 1.7f, 0.66f),
                stretchY: Anim(t, 17.3f, 0.64f, 1.82f),
                wobbleX: Anim(t, 16.2f, 1f, -1f),
                wobbleY: Anim(t, 20.8f, -1f, 1f),
                color: p.BlobSecondary);

            DrawBlob(rds, w, h, minDim,
                radius: baseR * 0.84f * Anim(t, 20f, 1.02f, 1.22f),
                normX: Anim(t, 31.8f, -0.28f, 1.34f),
                normY: Anim(t, 28.4f, 1.32f, -0.24f),
                rotation: Anim(t, 23f, -16f, 14f),
                stretchX: Anim(t, 22.3f, 0.7f, 1.84f),
                stretchY: Anim(t, 24.4f, 1.84f, 0.64f),
                wobbleX: Anim(t, 17.8f, -1f, 1f),
                wobbleY: Anim(t, 21.4f, 1f, -1f),
                color: p.BlobTertiary);
        }

        using var blurred = new GaussianBlurEffect
        {
            Source = recordingList,
            BlurAmount = blurAmt,
            BorderMode = EffectBorderMode.Soft
        };

        // Rendering the blur at a quarter of the DPI, for example 24 instead of 96, cuts the pixel
        // count of the costly blur by 16×. The DIP size stays w×h, so the result is stretched back
        // to full size.
        float targetDpi = ds.Dpi / 4f;
        var rtSize = new Vector2(w, h);
        if (_blobRenderTarget == null || _blobRenderSize != rtSize || _blobRenderTarget.Dpi != targetDpi)
        {
            DisposeBlobRenderTarget();
            _blobRenderTarget = new CanvasRenderTarget(ds, w, h, targetDpi);
            _blobRenderSize = rtSize;
        }

        using (var rtds = _blobRenderTarget.CreateDrawingSession())
        {
            // Clearing to transparent stops the previous draw's blobs from building up in the
            // reused target.
            rtds.Clear(C(0, 0, 0, 0));
            rtds.DrawImage(blurred);
        }

        var destRect = new Rect(0, 0, w, h);
        var srcRect = new Rect(0, 0, w, h);
        ds.DrawImage(_blobRenderTarget, destRect, srcRect);
    }

    /// <summary>
    /// Draws one organic blob cluster in its own locally transformed space so the
    /// primary mass, drift direction, orbit phase, and deformation are not tied to
    /// a single global sine curve.
    /// </summary>
    private static void DrawBlob(CanvasDrawingSession ds, float w, float h, float minDim,
                                 float radius, float normX, float normY, float rotation,
                                 float stretchX, float stretchY, float wobbleX, float wobbleY,
                                 Color color)
    {
        // A normalized value of 0.5 is the canvas center, and offsets scale by the smaller side.
        // At 800×600, normX −0.36 gives cx = 400 + (−0.86 × 600) = −116.
        float cx = w * 0.5f + (normX - 0.5f) * minDim;
        float cy = h * 0.5f + (normY - 0.5f) * minDim;

        // The previous transform is saved and restored at the end, so the rotation and stretch
        // affect only this blob. The local rotate-then-scale around the blob center is applied
        // before any outer transform.
        var prev = ds.Transform;
        var localTransform =
            Matrix3x2.CreateRotation(rotation * MathF.PI / 180f, new Vector2(cx, cy)) *
            Matrix3x2.CreateScale(stretchX, stretchY, new Vector2(cx, cy));

        ds.Transform = localTransform * prev;

        // Five overlapping soft circles are placed at fractions of the radius and shifted by
        // wobble values between −1 and 1. Their alpha multipliers fall from 1.00 to 0.58, so the
        // cluster's outline changes shape over time.
        DrawSoftCircle(ds, cx + radius * (0.10f + 0.10f * wobbleX), cy + radius * (0.04f + 0.10f * wobbleY), radius * 1.04f, color, 1.00f);
        DrawSoftCircle(ds, cx - radius * (0.34f - 0.08f * wobbleY), cy - radius * (0.08f + 0.10f * wobbleX), radius * (0.72f + 0.09f * ((wobbleX + 1f) * 0.5f)), color, 0.90f);
        DrawSoftCircle(ds, cx + radius * (0.30f + 0.14f * wobbleX), cy - radius * (0.12f - 0.10f * wobbleY), radius * (0.66f + 0.08f * ((wobbleY + 1f) * 0.5f)), color, 0.80f);
        DrawSoftCircle(ds, cx + radius * (0.45f + 0.12f * wobbleY), cy + radius * (0.18f - 0.16f * wobbleX), radius * 0.46f, color, 0.66f);
        DrawSoftCircle(ds, cx - radius * (0.47f - 0.10f * wobbleX), cy + radius * (0.24f + 0.12f * wobbleY), radius * 0.40f, color, 0.58f);

        ds.Transform = prev;
    }

    private static void DrawSoftCircle(CanvasDrawingSession ds, float cx, float cy,
                                       float radius, Color color, float alphaMultiplier)
    {
        // Circles under one pixel are skipped, which avoids creating a brush that would have no
        // visible effect.
        if (radius < 1) return;

        // The byte casts truncate. For example, A = 176 with a multiplier of 0.90 gives 158, and
        // the mid stop gets 82.
        byte outerAlpha = (byte)(color.A * alphaMultiplier);
        byte midAlpha = (byte)(outerAlpha * 0.52f);
        var center = new Vector2(cx, cy);

        using var brush = new CanvasRadialGradientBrush(ds,
            new[]
            {
                new CanvasGradientStop { Position = 0.0f, Color = C(outerAlpha, color.R, color.G, color.B) },
                new CanvasGradientStop { Position = 0.60f, Color = C(midAlpha, color.R, color.G, color.B) },
                new CanvasGradientStop { Position = 1.0f, Color = C(0, color.R, color.G, color.B) }
            });
        brush.Center = center;
        brush.RadiusX = radius;
        brush.RadiusY = radius;

        ds.FillEllipse(center, radius, radius, brush);
    }

    // ══════════════════════════════════════════════════
    // LAYER 3 — VIGNETTE
    // ══════════════════════════════════════════════════

    private static void DrawVignette(CanvasDrawingSession ds, float w, float h, Palette p)
    {
        // The center is set slightly above the middle. The vignette is fully transparent there and
        // reaches VignetteEdge at 0.92 of the larger side; corners farther out take that edge
        // color.
        float maxRadius = MathF.Max(w, h) * 0.92f;
        var center = new Vector2(w * 0.5f, h * 0.48f);

        using var brush = new CanvasRadialGradientBrush(ds,
            new[]
            {
                new CanvasGradientStop { Position = 0f, Color = C(0, 0, 0, 0) },
                new CanvasGradientStop { Position = 1f, Color = p.VignetteEdge }
            });
        brush.Center = center;
        brush.RadiusX = maxRadius;
        brush.RadiusY = maxRadius;

        ds.FillRectangle(0, 0, w, h, brush);
    }

    // ══════════════════════════════════════════════════
    // LAYER 4 — RING WAVES
    // ══════════════════════════════════════════════════

    private void DrawRingWaves(CanvasDrawingSession ds, float w, float h, float t, Palette p)
    {
        float maxDim = MathF.Max(w, h);
        float minRadius = RingBaseRadius * 1.02f;
        // The rings expand to at least 95% of the larger side, or to 4.8× the base radius if that
        // is farther.
        float maxRadius = MathF.Max(maxDim * 0.95f, RingBaseRadius * 4.8f);
        const float period = 25.6f;
        const float wavePhase = 0.24f;

        // Example: at t = 10 s, phaseNorm is 0.390625, so the four rings have progress 0.39, 0.63,
        // 0.87 and 0.11. The offsets cover only 0.72 of the cycle, which leaves a wider gap after
        // the last ring.
        float phaseNorm = (t % period) / period;

        foreach (var offset in new[] { 0f, wavePhase, wavePhase * 2f, wavePhase * 3f })
        {
            float progress = (phaseNorm + offset) % 1f;
            float currentRadius = minRadius + (maxRadius - minRadius) * progress;
            float invProgress = 1f - progress;
            // The alpha fades quadratically, from 0.28 of the ring alpha at the start down to zero
            // at full size. The stroke thins from 2.4 to 1.2.
            float alphaMul = invProgress * invProgress * 0.28f;
            float strokeWidth = MathF.Max(1.1f, 2.4f - progress * 1.2f);

            Color waveColor = C((byte)(p.RingColor.A * alphaMul), p.RingColor.R, p.RingColor.G, p.RingColor.B);
            // The null-forgiving access relies on OnDraw calling this method only when RingCenter
            // has a value.
            ds.DrawEllipse(RingCenter!.Value, currentRadius, currentRadius, waveColor, strokeWidth);
        }
    }

    // ══════════════════════════════════════════════════
    // LAYER 5 — NOISE/GRAIN
    // ══════════════════════════════════════════════════

    private void DrawNoiseDots(CanvasDrawingSession ds, float w, float h)
    {
        if (_noiseSeeds == null) return;
        for (int i = 0; i < _noiseSeeds.Count; i++)
        {
            float x = _noiseSeeds[i].X * w;
            float y = _noiseSeeds[i].Y * h;
            // Every fifth dot is larger and brighter: 0.035 × 255 truncates to alpha 8, and the
            // other dots get alpha 5.
            float alpha = (i % 5 == 0) ? 0.035f : 0.020f;
            float dotR = (i % 5 == 0) ? 1.1f : 0.8f;
            var dotColor = C((byte)(255 * alpha), 255, 255, 255);
            ds.FillCircle(x, y, dotR, dotColor);
        }
    }

    // ══════════════════════════════════════════════════
    // ANIMATION HELPER
    // ══════════════════════════════════════════════════

    private static float Anim(float time, float periodSec, float from, float to)
    {
        // A triangle wave returns from at the start of each period, reaches to at the half period,
        // and returns to from. With a period of 16 s and time 4 s, norm is 0.25 and tri is 0.5,
        // giving the midpoint.
        float norm = (time % periodSec) / periodSec;
        float tri = norm < 0.5f ? norm * 2f : 2f - norm * 2f;
        return from + (to - from) * tri;
    }

    // ══════════════════════════════════════════════════
    // PALETTE
    // ══════════════════════════════════════════════════

    private static Palette GetPalette(bool isDark, bool isConnected)
    {
        // The dark palettes differ by connection state, while light mode uses one palette whatever
        // the value of isConnected.
        if (isDark)
        {
            if (isConnected)
            {
                return new Palette(
                    BaseTop: C(255, 20, 115, 126),
                    BaseMid: C(255, 24, 80, 138),
                    BaseBottom: C(255, 8, 43, 95),
                    BlobPrimary: C(176, 10, 53, 38),
                    BlobSecondary: C(157, 9, 47, 34),
                    BlobTertiary: C(139, 8, 41, 30),
                    VignetteEdge: C(192, 3, 5, 20),
                    RingColor: C(102, 160, 214, 245));
            }

            return new Palette(
                BaseTop: C(255, 14, 92, 105),
                BaseMid: C(255, 18, 63, 123),
                BaseBottom: C(255, 6, 28, 78),
                BlobPrimary: C(154, 8, 38, 27),
                BlobSecondary: C(131, 6, 32, 24),
                BlobTertiary: C(115, 5, 26, 21),
                VignetteEdge: C(206, 3, 7, 24),
                RingColor: C(92, 132, 181, 231));
        }

        // Light mode
        return new Palette(
            BaseTop: C(255, 158, 214, 226),
            BaseMid: C(255, 116, 196, 193),
            BaseBottom: C(255, 62, 158, 138),
            BlobPrimary: C(140, 255, 255, 255),
            BlobSecondary: C(77, 255, 220, 150),
            BlobTertiary: C(140, 14, 90, 76),
            VignetteEdge: C(26, 10, 50, 40),
            RingColor: C(77, 255, 255, 255));
    }

    // ══════════════════════════════════════════════════
    // COLOR UTILITIES
    // ══════════════════════════════════════════════════

    private static Color C(byte a, byte r, byte g, byte b) => Color.FromArgb(a, r, g, b);

    private static Color Lerp(Color a, Color b, float t)
    {
        // t is clamped so the channels stay between the two colors, and the byte casts truncate.
        // For example, 20 toward 24 at t = 0.5 gives 22.
        t = Math.Clamp(t, 0f, 1f);
        return C(
            (byte)(a.A + (b.A - a.A) * t),
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
    }

    /// <summary>
    /// Groups the eight colors one draw needs, so the theme and connection choice is made once in
    /// OnDraw.
    /// </summary>
    private record struct Palette(
        Color BaseTop, Color BaseMid, Color BaseBottom,
        Color BlobPrimary, Color BlobSecondary, Color BlobTertiary,
        Color VignetteEdge, Color RingColor);
}
