using Microsoft.UI.Xaml;

namespace ZalvoLio.App.Views.Components;

/// <summary>
/// A frame clock for decoration: ticks at the given interval while its element is loaded,
/// and stops when the element unloads.
/// </summary>
internal sealed class DecorativeAnimation
{
    private readonly System.Diagnostics.Stopwatch _clock = new();
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _timer;

    public DecorativeAnimation(FrameworkElement owner, TimeSpan interval, Action tick)
    {
        _timer = owner.DispatcherQueue.CreateTimer();
        _timer.Interval = interval;
        _timer.Tick += (_, _) => tick();
        owner.Loaded += (_, _) =>
        {
            _clock.Start();
            _timer.Start();
        };
        owner.Unloaded += (_, _) =>
        {
            _timer.Stop();
            _clock.Stop();
        };
    }

    /// <summary>Time the element has been on screen.</summary>
    public TimeSpan Elapsed => _clock.Elapsed;
}
