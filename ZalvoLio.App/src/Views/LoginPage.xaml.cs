/*
 * Code-behind for the login page: sign-in, sign-up and password-reset forms, plus Google and
 * Telegram browser logins, all driven through a view model handle. Initialize must run after
 * construction; it subscribes to the view model's UI state flow, which then sets the spinner, the
 * banner and the LoginSuccess event. Most actions that start or switch a login first call
 * RetireLogin. RetireLogin replaces the shared _authIntent object, cancels a pending Google wait
 * and stops the Telegram attempt, so late results from an abandoned attempt are dropped. Size
 * changes switch the layout between side-by-side and stacked, and Cleanup retires any login and
 * disposes the observer.
 */
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Input;
using ZalvoLio.App.Interop;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ZalvoLio.App.Services;

namespace ZalvoLio.App.Views;

internal sealed partial class LoginPage : Page
{
    /// <summary>
    /// Static, so every page instance shares one loader for its GetString lookups.
    /// </summary>
    private static readonly Microsoft.Windows.ApplicationModel.Resources.ResourceLoader Resources = new();

    /// <summary>
    /// Null until Initialize runs; handlers that need it either return early or use
    /// null-conditional calls.
    /// </summary>
    private LoginViewModelHandle? _viewModel;
    /// <summary>
    /// Holds the subscription so Cleanup can dispose it and stop state changes reaching this page.
    /// </summary>
    private JsonFlowObserver<Interop.Dto.LoginUiState>? _uiStateObserver;
    /// <summary>
    /// Starts in sign-in mode; after this initializer, only SetAuthMode writes it.
    /// </summary>
    private AuthMode _authMode = AuthMode.SignIn;

    /// <summary>
    /// Identifies the current login attempt by reference. RetireLogin and the Telegram click
    /// replace it, so an awaited Google result holding an older object sees the mismatch and leaves
    /// the UI alone.
    /// </summary>
    private object _authIntent = new();
    /// <summary>
    /// Set by the Telegram click and cleared on Success, on Error or by RetireLogin; while it is
    /// true, a second Telegram start is refused.
    /// </summary>
    private bool _telegramPending;
    /// <summary>
    /// The static readonly field keeps the delegate rooted, so the function pointer handed to
    /// native code stays valid for the life of the process.
    /// </summary>
    private static readonly SharedNative.OpenUrlCallback TelegramRedirectCallback = OnOpenTelegramUrl;
    /// <summary>
    /// Non-null only while the Google browser wait runs. SetLoading treats non-null as loading, and
    /// both OAuth handlers refuse to start while it is set.
    /// </summary>
    private CancellationTokenSource? _googleCancellation;

    /// <summary>
    /// Raised only from OnUiStateChanged when the state is Success.
    /// </summary>
    public event Action? LoginSuccess;

    public LoginPage()
    {
        InitializeComponent();
        // Layout is recomputed on every size change, not just once at load.
        SizeChanged += OnPageSizeChanged;
    }

    public void Initialize(LoginViewModelHandle viewModel)
    {
        _viewModel = viewModel;
        // OnUiStateChanged sets control properties directly, and the observer is handed this
        // page's DispatcherQueue for delivering changes.
        _uiStateObserver = viewModel.ObserveUiState(DispatcherQueue);
        _uiStateObserver.Changed += OnUiStateChanged;
        // Sign-in is the starting mode and shows the Telegram button, so a code is prepared right
        // away.
        PrepareTelegramCode();
    }

    internal void StartInSignUpMode() => SetAuthMode(AuthMode.SignUp);

    private void OnUiStateChanged(Interop.Dto.LoginUiState state)
    {
        // Maps each view-model state onto the spinner, the banner and the success event; any state
        // not listed is ignored.
        switch (state)
        {
            case Interop.Dto.LoginUiState.Idle:
                SetLoading(false);
                break;
            case Interop.Dto.LoginUiState.Loading:
                SetLoading(true);
                break;
            case Interop.Dto.LoginUiState.Success:
                SetLoading(false);
                // Success and Error clear _telegramPending so Telegram can be started again;
                // PasswordResetLinkSent does not touch it.
                _telegramPending = false;
                LoginSuccess?.Invoke();
                break;
            case Interop.Dto.LoginUiState.Error error:
                SetLoading(false);
                _telegramPending = false;
                ShowError(error.Message);
                break;
            case Interop.Dto.LoginUiState.PasswordResetLinkSent:
                SetLoading(false);
                ShowSuccess(Resources.GetString("LoginInfoPasswordResetSent"));
                break;
            case Interop.Dto.LoginUiState.WaitingForTelegram:
                // Keeps inputs disabled while the informational banner stays open until a later
                // state replaces it.
                SetLoading(true);
                StatusBanner.Message = Resources.GetString("LoginInfoWaitingForTelegram");
                StatusBanner.Severity = InfoBarSeverity.Informational;
                StatusBanner.IsOpen = true;
                break;
        }
    }

    private void OnPageSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Wide layout applies once the page can hold the card at full width plus its horizontal
        // margins. For example, with MaxWidth 900 and margins of 24 each, any width of 948 or more
        // counts as wide.
        if (e.NewSize.Width >= LayoutRoot.MaxWidth + LayoutRoot.Margin.Left + LayoutRoot.Margin.Right)
        {
            // Wide: branding takes the star column and spans both rows, while the card sits in the
            // auto-sized column 1, row 0.
            BrandingColumn.Width = new GridLength(1, GridUnitType.Star);
            CardColumn.Width = GridLength.Auto;
            Grid.SetColumn(AuthCard, 1);
            Grid.SetRow(AuthCard, 0);
            Grid.SetRowSpan(BrandingPanel, 2);
            BrandingPanel.HorizontalAlignment = HorizontalAlignment.Left;
            BrandingPanel.Margin = new Thickness(40, 0, 40, 0);
        }
        else
        {
            // Narrow: column 1 is collapsed to zero width and the card moves under the branding,
            // into column 0, row 1.
            BrandingColumn.Width = new GridLength(1, GridUnitType.Star);
            CardColumn.Width = new GridLength(0);
            Grid.SetColumn(AuthCard, 0);
            Grid.SetRow(AuthCard, 1);
            Grid.SetRowSpan(BrandingPanel, 1);
            BrandingPanel.HorizontalAlignment = HorizontalAlignment.Center;
            BrandingPanel.Margin = new Thickness(0, 0, 0, 24);
        }
    }

    private void OnPasswordModeClick(object sender, RoutedEventArgs e)
    {
        // Any in-flight OAuth attempt and its loading state are dropped before the view toggles.
        RetireLogin();
        _viewModel?.ResetState();
        // The current visibility of the password form decides which way the toggle goes.
        if (PasswordFormPanel.Visibility != Visibility.Visible)
        {
            // Show password form
            FadeOut(GoogleSignInButton, 200, () => GoogleSignInButton.Visibility = Visibility.Collapsed);
            // Each fade-out collapses its element only when the fade completes, and only then
            // fades in the replacement. Opacity is set to 0 before FadeIn so the element does not
            // flash at full opacity before the animation starts.
            FadeOut(TelegramSignInButton, 200, () =>
            {
                TelegramSignInButton.Visibility = Visibility.Collapsed;
                OtherOptionsButton.Visibility = Visibility.Visible;
                OtherOptionsButton.Opacity = 0;
                FadeIn(OtherOptionsButton, 300);
            });
            FadeOut(PasswordModeButton, 200, () =>
            {
                PasswordModeButton.Visibility = Visibility.Collapsed;
                PasswordFormPanel.Visibility = Visibility.Visible;
                PasswordFormPanel.Opacity = 0;
                FadeIn(PasswordFormPanel, 300);

                // Focus is queued with a 200 ms delay after the form becomes visible, while its
                // 300 ms fade-in is still running.
                DispatcherQueue.TryEnqueue(async () =>
                {
                    await Task.Delay(200);
                    UsernameBox.Focus(FocusState.Programmatic);
                });
            });
        }
        else
        {
            // Show OAuth options
            PrepareTelegramCode();
            // The OAuth buttons come back staggered: Google fades in over 300 ms and Telegram over
            // 350 ms.
            FadeOut(OtherOptionsButton, 200, () =>
            {
                OtherOptionsButton.Visibility = Visibility.Collapsed;
                GoogleSignInButton.Visibility = Visibility.Visible;
                GoogleSignInButton.Opacity = 0;
                TelegramSignInButton.Visibility = Visibility.Visible;
                TelegramSignInButton.Opacity = 0;
                FadeIn(GoogleSignInButton, 300);
                FadeIn(TelegramSignInButton, 350);
            });
            FadeOut(PasswordFormPanel, 200, () =>
            {
                PasswordFormPanel.Visibility = Visibility.Collapsed;
                PasswordModeButton.Visibility = Visibility.Visible;
                PasswordModeButton.Opacity = 0;
                FadeIn(PasswordModeButton, 300);
            });
        }
    }

    /// <summary>
    /// Animates Opacity from 0 to 1 with ease-out; there is no completion hook, and the storyboard
    /// is not kept.
    /// </summary>
    private void FadeIn(UIElement element, int durationMs)
    {
        var storyboard = new Storyboard();
        var animation = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(durationMs),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(animation, element);
        Storyboard.SetTargetProperty(animation, nameof(UIElement.Opacity));
        storyboard.Children.Add(animation);
        storyboard.Begin();
    }

    /// <summary>
    /// Animates Opacity from 1 to 0 with ease-in. Visibility is never changed here; callers
    /// collapse the element in onComplete, which runs from the storyboard's Completed event.
    /// </summary>
    private void FadeOut(UIElement element, int durationMs, Action? onComplete = null)
    {
        var storyboard = new Storyboard();
        var animation = new DoubleAnimation
        {
            From = 1,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(durationMs),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        Storyboard.SetTarget(animation, element);
        Storyboard.SetTargetProperty(animation, nameof(UIElement.Opacity));
        storyboard.Children.Add(animation);
        storyboard.Completed += (s, e) => onComplete?.Invoke();
        storyboard.Begin();
    }

    /// <summary>
    /// Loading is forced on while a Google wait is active, so a state change cannot re-enable
    /// controls during the browser flow. For example, if Idle arrives during the wait, false | true
    /// gives true, the spinner stays on and only PasswordModeButton is enabled.
    /// </summary>
    private void SetLoading(bool loading)
    {
        var isBrowserAuthActive = _googleCancellation != null;
        loading |= isBrowserAuthActive;
        LoadingRing.IsActive = loading;
        PrimaryButton.IsEnabled = !loading;
        GoogleSignInButton.IsEnabled = !loading;
        TelegramSignInButton.IsEnabled = !loading;
        // Stays usable while a browser is open, so the user can cancel and
        // switch to password sign-in instead of being locked behind the wait.
        PasswordModeButton.IsEnabled = !loading || isBrowserAuthActive;
        UsernameBox.IsEnabled = !loading;
        PasswordBox.IsEnabled = !loading;
        EmailBox.IsEnabled = !loading;
        ConfirmPasswordBox.IsEnabled = !loading;
    }

    /// <summary>
    /// Overwrites whatever the banner was showing and reopens it.
    /// </summary>
    private void ShowError(string message)
    {
        StatusBanner.Message = message;
        StatusBanner.Severity = InfoBarSeverity.Error;
        StatusBanner.IsOpen = true;
    }

    private void ShowSuccess(string message)
    {
        StatusBanner.Message = message;
        StatusBanner.Severity = InfoBarSeverity.Success;
        StatusBanner.IsOpen = true;
    }

    /// <summary>
    /// Dispatches on _authMode; the Enter key in fields also routes here.
    /// </summary>
    private void OnPrimaryClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel == null)
        {
            return;
        }

        // Retiring first cancels any OAuth attempt and replaces _authIntent, so a late Google
        // result cannot override this submission.
        RetireLogin();
        StatusBanner.IsOpen = false;

        switch (_authMode)
        {
            case AuthMode.SignIn:
                _viewModel.Login(UsernameBox.Text, PasswordBox.Password);
                break;
            case AuthMode.SignUp:
                // The mismatch is caught locally: nothing goes to the view model, and the spinner
                // stays off because RetireLogin already cleared it.
                if (PasswordBox.Password != ConfirmPasswordBox.Password)
                {
                    ShowError(Resources.GetString("LoginErrorPasswordsMismatch"));
                    return;
                }
                // Registration reads EmailBox, while sign-in and reset read UsernameBox.
                _viewModel.Register(EmailBox.Text, PasswordBox.Password);
                break;
            case AuthMode.ResetPassword:
                _viewModel.RequestPasswordReset(UsernameBox.Text);
                break;
        }
    }

    private void OnForgotPasswordClick(object sender, RoutedEventArgs e)
    {
        SetAuthMode(AuthMode.ResetPassword);
    }

    private void OnModeSwitchClick(object sender, RoutedEventArgs e)
    {
        // From reset mode this leads back to sign-in, which matches the link text set for that
        // mode.
        SetAuthMode(_authMode == AuthMode.SignIn ? AuthMode.SignUp : AuthMode.SignIn);
    }

    private void OnFieldKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Only Enter submits; other keys pass through untouched.
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            OnPrimaryClick(sender, e);
        }
    }

    /// <summary>
    /// Sets every control's visibility directly, without animation, which undoes whatever the
    /// password toggle left behind. Opacity is reset to 1 because an interrupted fade may have left
    /// it at 0.
    /// </summary>
    private void SetAuthMode(AuthMode mode)
    {
        RetireLogin();
        _authMode = mode;
        _viewModel?.ResetState();
        StatusBanner.IsOpen = false;

        switch (mode)
        {
            case AuthMode.SignIn:
                // Telegram is shown only in sign-in mode, so only this mode prepares a code.
                PrepareTelegramCode();
                SubtitleText.Text = Resources.GetString("LoginSubtitleSignIn");
                PrimaryButton.Content = Resources.GetString("LoginPrimarySignIn");
                UsernameBox.Visibility = Visibility.Visible;
                EmailBox.Visibility = Visibility.Collapsed;
                ConfirmPasswordBox.Visibility = Visibility.Collapsed;
                PasswordBox.Visibility = Visibility.Visible;
                ForgotPasswordLink.Visibility = Visibility.Visible;
                ModeSwitchText.Text = Resources.GetString("LoginModeSwitchPromptSignUp");
                ModeSwitchLink.Content = Resources.GetString("LoginModeSwitchLinkSignUp");
                UsernameBox.PlaceholderText = Resources.GetString("LoginUsernamePlaceholderDefault");

                // Show OAuth buttons for sign-in mode
                GoogleSignInButton.Visibility = Visibility.Visible;
                GoogleSignInButton.Opacity = 1;
                TelegramSignInButton.Visibility = Visibility.Visible;
                TelegramSignInButton.Opacity = 1;
                OtherOptionsButton.Visibility = Visibility.Collapsed;
                PasswordModeButton.Visibility = Visibility.Visible;
                PasswordModeButton.Opacity = 1;
                PasswordModeButton.Content = Resources.GetString("LoginPasswordModeContent");
                PasswordFormPanel.Visibility = Visibility.Collapsed;
                break;

            case AuthMode.SignUp:
                SubtitleText.Text = Resources.GetString("LoginSubtitleSignUp");
                PrimaryButton.Content = Resources.GetString("LoginPrimarySignUp");
                UsernameBox.Visibility = Visibility.Collapsed;
                EmailBox.Visibility = Visibility.Visible;
                ConfirmPasswordBox.Visibility = Visibility.Visible;
                PasswordBox.Visibility = Visibility.Visible;
                ForgotPasswordLink.Visibility = Visibility.Collapsed;
                ModeSwitchText.Text = Resources.GetString("LoginModeSwitchPromptSignIn");
                ModeSwitchLink.Content = Resources.GetString("LoginModeSwitchLinkSignIn");
                UsernameBox.PlaceholderText = Resources.GetString("LoginUsernamePlaceholderDefault");

                // Hide OAuth buttons for signup
                GoogleSignInButton.Visibility = Visibility.Collapsed;
                TelegramSignInButton.Visibility = Visibility.Collapsed;
                OtherOptionsButton.Visibility = Visibility.Collapsed;
                PasswordModeButton.Visibility = Visibility.Collapsed;
                PasswordFormPanel.Visibility = Visibility.Visible;
                PasswordFormPanel.Opacity = 1;
                break;

            case AuthMode.ResetPassword:
                SubtitleText.Text = Resources.GetString("LoginSubtitleResetPassword");
                PrimaryButton.Content = Resources.GetString("LoginPrimarySendResetLink");
                UsernameBox.Visibility = Visibility.Visible;
                EmailBox.Visibility = Visibility.Collapsed;
                ConfirmPasswordBox.Visibility = Visibility.Collapsed;
                PasswordBox.Visibility = Visibility.Collapsed;
                ForgotPasswordLink.Visibility = Visibility.Collapsed;
                ModeSwitchText.Text = Resources.GetString("LoginModeSwitchPromptResetPassword");
                ModeSwitchLink.Content = Resources.GetString("LoginModeSwitchLinkSignIn");
                UsernameBox.PlaceholderText = Resources.GetString("LoginUsernamePlaceholderForReset");

                // Hide OAuth buttons for password reset
                GoogleSignInButton.Visibility = Visibility.Collapsed;
                TelegramSignInButton.Visibility = Visibility.Collapsed;
                OtherOptionsButton.Visibility = Visibility.Collapsed;
                PasswordModeButton.Visibility = Visibility.Collapsed;
                PasswordFormPanel.Visibility = Visibility.Visible;
                PasswordFormPanel.Opacity = 1;
                break;
        }
    }

    /// <summary>
    /// async void handler. The _googleCancellation check keeps a second Google attempt from
    /// starting while one is waiting.
    /// </summary>
    private async void OnGoogleSignInClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel == null || _googleCancellation != null)
        {
            return;
        }

        // RetireLogin runs before the new source is stored, because it nulls and cancels whatever
        // source is in the field.
        RetireLogin();

        // The source is disposed when the method returns, after the finally block has cleared the
        // field if it still points here.
        using var cancellation = new CancellationTokenSource();
        var intent = _googleCancellation = cancellation;
        var intentObject = _authIntent;
        var viewModel = _viewModel;
        StatusBanner.IsOpen = false;
        // Called after the field is set, so loading stays forced on for the whole browser wait.
        SetLoading(true);

        string? idToken;
        try
        {
            idToken = await GoogleSignIn.StartAsync(cancellation.Token);
            // If another action replaced _authIntent during the await, this result is discarded;
            // that action has already reset the UI.
            if (!ReferenceEquals(intentObject, _authIntent))
            {
                return; // A newer login intent owns the UI now.
            }

            // The field is cleared before SetLoading so the forced-loading rule stops applying.
            _googleCancellation = null;
            if (idToken != null)
            {
                // The spinner stays on while the native Google login runs; the outcome then
                // arrives through the UI state flow.
                SetLoading(true);
                // Uses the captured viewModel local, not the field.
                NativeError.CallVoid(() => SharedNative.shared_login_via_google(viewModel.Handle, idToken));
            }
            else
            {
                // A null token means the browser flow ended without producing one.
                SetLoading(false);
                ShowError("Google Sign-In was not completed. Please try again or use your password.");
            }
        }
        catch (Exception ex)
        {
            // Exceptions from a superseded attempt, including any caused by RetireLogin cancelling
            // the token, are dropped by the same intent check.
            if (!ReferenceEquals(intentObject, _authIntent))
            {
                return;
            }

            _googleCancellation = null;
            SetLoading(false);
            // TimeoutException gets its own message; every other exception gets the generic one.
            ShowError(ex is TimeoutException
                ? "Google Sign-In timed out. Please try again or use your password."
                : "Google Sign-In is unavailable or failed. Please try again or use your password.");
        }
        finally
        {
            // Clears the field only if it still holds this attempt's source, so a newer attempt's
            // source is left in place.
            if (ReferenceEquals(_googleCancellation, intent))
            {
                _googleCancellation = null;
            }
        }
    }

    /// <summary>
    /// This handler does not call RetireLogin. It replaces _authIntent directly, so a stale Google
    /// continuation would still see a mismatch.
    /// </summary>
    private void OnTelegramSignInClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel == null || _telegramPending || _googleCancellation != null)
        {
            return;
        }

        _authIntent = new object();
        _telegramPending = true;
        SetLoading(true);
        StatusBanner.IsOpen = false;

        try
        {
            // Native code gets a raw pointer to the static callback, which it can call with a URL
            // to open; progress and results come back through the UI state flow.
            NativeError.CallVoid(() => SharedNative.shared_login_via_telegram(
                _viewModel.Handle,
                Marshal.GetFunctionPointerForDelegate(TelegramRedirectCallback)));
        }
        catch (Exception ex)
        {
            // Only synchronous failures of the native call land here.
            _telegramPending = false;
            SetLoading(false);
            ShowError($"Telegram login failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Static because native code invokes it through a function pointer. A null pointer string
    /// becomes empty before the shell launch.
    /// </summary>
    private static void OnOpenTelegramUrl(IntPtr urlPtr)
    {
        var url = Marshal.PtrToStringUTF8(urlPtr) ?? "";
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch
        {
            // If the shell cannot open the link, that exact tg: prefix is rewritten to its https
            // form; a URL without the prefix is retried unchanged, and a second failure is
            // swallowed.
            var fallbackUrl = url.Replace(
                "tg://resolve?domain=zalvoliobot&start=",
                "https://t.me/zalvoliobot?start=",
                StringComparison.Ordinal);
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = fallbackUrl,
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Failures are ignored, and before Initialize the null view model makes this a no-op.
    /// </summary>
    private void PrepareTelegramCode()
    {
        try
        {
            _viewModel?.PrepareTelegramCode();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Order matters. The new intent object comes first so a suspended Google continuation sees a
    /// mismatch. The field is nulled before Cancel so the Google handler's finally leaves it alone,
    /// and so the final SetLoading(false) is not forced back to true.
    /// </summary>
    private void RetireLogin()
    {
        _authIntent = new object();
        var cancellation = _googleCancellation;
        _googleCancellation = null;
        cancellation?.Cancel();
        _viewModel?.StopTelegramAuth();
        _telegramPending = false;
        SetLoading(false);
    }

    /// <summary>
    /// Retires any login before disposing the observer, so the resulting state updates can still
    /// reach the page; the observer is then nulled so nothing is disposed twice.
    /// </summary>
    public void Cleanup()
    {
        RetireLogin();
        _uiStateObserver?.Dispose();
        _uiStateObserver = null;
    }
}
