/*
 * Shows the signed-in account (profile, password, devices, invoices, referral links, support
 * tickets) and a top-up flow, all driven by a native shared library reached through a view model
 * handle. Initialize attaches two JSON state observers, one for account state and one for billing
 * state, takes an initial snapshot of each and starts the native loads; observer events then feed
 * ApplyState, the list refreshers and ApplyBillingState. Lists are rebuilt from JSON strings
 * fetched from native on each refresh. Every dialog goes through ShowAccountDialogAsync, and each
 * async continuation compares a captured view model with _viewModel so that work left over after
 * Cleanup or a new Initialize does nothing. Top-up has a fixed order: pick a country, Continue
 * prepares payment methods, then Top Up requests an invoice that is tracked until it completes.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ZalvoLio.App.Interop;
using ZalvoLio.App.Interop.Dto;
using ZalvoLio.App.Services;
using Windows.ApplicationModel.DataTransfer;

namespace ZalvoLio.App.Views;

internal sealed partial class AccountPage : Page
{
    /// <summary>
    /// Case-insensitive matching lets the native JSON's property names bind to the PascalCase DTO
    /// properties whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// One loader shared by every instance; every user-visible string on the page is looked up from
    /// it by resource key.
    /// </summary>
    private static readonly Microsoft.Windows.ApplicationModel.Resources.ResourceLoader Resources = new();

    /// <summary>
    /// An entry of the billing country picker: the ISO 3166-1 code the
    /// backend expects and the region's display name.
    /// </summary>
    private sealed record BillingCountry(string Code, string Label);

    // WinUI's ContentDialog.ShowAsync throws while another dialog is open;
    // every dialog on this page goes through one dialog session.
    private readonly SupportTicketSubmission _supportSubmission = new();
    /// <summary>
    /// Hands out request ids through TryBegin, checks them with IsCurrent and releases them with
    /// End; Reset in Cleanup makes every outstanding id stale, which turns late dialog results into
    /// None.
    /// </summary>
    private readonly AccountDialogSession _dialogSession = new();
    /// <summary>
    /// Tracks at most one invoice request by its native request id, from Begin in OnTopUpClick
    /// until TryComplete in ApplyBillingState reports it finished.
    /// </summary>
    private readonly TopUpInvoiceSession _topUpSession = new();
    /// <summary>
    /// The dialog now on screen, kept so Cleanup can hide it.
    /// </summary>
    private ContentDialog? _accountDialog;
    /// <summary>
    /// Mirrors the native IsCreatingSupportTicket flag, so the new-ticket button stays disabled
    /// while native reports a creation in progress even when _supportSubmission is not pending.
    /// </summary>
    private bool _sharedSupportPending;
    /// <summary>Local pending state for the password change flow.</summary>
    private bool _passwordChangePending;
    /// <summary>
    /// Null between Cleanup and Initialize; every handler returns early on null, so UI events after
    /// teardown do not reach native code.
    /// </summary>
    private HomeViewModelHandle? _viewModel;
    /// <summary>
    /// Latest account state applied; RefreshAllLists and RefreshTicketDetail read their loading and
    /// error flags from it.
    /// </summary>
    private AccountState? _accountState;
    private JsonFlowObserver<AccountState>? _observer;
    /// <summary>
    /// Set only while a ticket detail dialog is open, so account state changes can refresh that
    /// dialog's comments.
    /// </summary>
    private TicketDetailSession? _ticketDetail;
    private JsonFlowObserver<BillingState>? _billingObserver;
    private BillingState? _billingState;
    /// <summary>
    /// Preparation id returned after the last successful Continue; null before that, after a
    /// country change and after Cleanup. A lifted comparison with null is false, so while it is
    /// null ApplyBillingState drops no state as stale.
    /// </summary>
    private long? _billingPreparation;

    /// <summary>The open ticket detail dialog's observation and display state.</summary>
    private sealed record TicketDetailSession(
        long Request,
        HomeViewModelHandle ViewModel,
        string IssueKey,
        StackPanel ChatPanel,
        TextBlock StatusText,
        Button RetryButton)
    {
        /// <summary>
        /// Comments JSON last rendered into ChatPanel, compared on the next refresh to skip
        /// rebuilding an unchanged panel.
        /// </summary>
        internal string? LastCommentsJson { get; set; }
        /// <summary>
        /// Whether the last render added the "no messages" text, so a change of that flag alone
        /// still forces a rebuild.
        /// </summary>
        internal bool EmptyMessageVisible { get; set; }
        /// <summary>
        /// False until the first render, which forces that first build even when the JSON and the
        /// empty flag match their defaults.
        /// </summary>
        internal bool HasRenderedMessagePanel { get; set; }
    }

    public AccountPage()
    {
        // Named elements such as BillingCountryPicker exist only after InitializeComponent, so it
        // must run first.
        InitializeComponent();
        // Maps every specific culture to its region and groups by two-letter code, because several
        // cultures share one region (en-US and es-US both give US); each region keeps its first
        // display name and the list is sorted by label. It stays a List<BillingCountry> because
        // ApplyBillingState casts ItemsSource back to that type.
        BillingCountryPicker.ItemsSource = System.Globalization.CultureInfo.GetCultures(
                System.Globalization.CultureTypes.SpecificCultures)
            .Select(c => new System.Globalization.RegionInfo(c.Name))
            .Where(r => r.TwoLetterISORegionName.Length == 2)
            .GroupBy(r => r.TwoLetterISORegionName)
            .Select(g => new BillingCountry(g.Key, g.First().DisplayName))
            .OrderBy(c => c.Label)
            .ToList();
    }

    /// <summary>
    /// Can be called again with a new handle; later calls replace observers and state built by
    /// earlier ones.
    /// </summary>
    public void Initialize(HomeViewModelHandle viewModel)
    {
        // Detaches observers, hides any dialog and resets sessions from an earlier Initialize
        // before any new subscription is made.
        Cleanup();
        _viewModel = viewModel;
        // The observer receives the page's DispatcherQueue, and its Changed event runs
        // OnStateChanged with each new account state.
        _observer = JsonFlowObserver<AccountState>.Create(
            viewModel.Handle,
            DispatcherQueue,
            SharedNative.shared_observe_account_state);
        _observer.Changed += OnStateChanged;
        // Reads the current state synchronously so the page fills in before the first Changed
        // event; a null snapshot leaves the placeholders as they are.
        var initial = JsonFlowObserver<AccountState>.Snapshot(() => SharedNative.shared_get_account_state(viewModel.Handle));
        if (initial is not null)
        {
            ApplyState(initial);
            // Only devices, invoices and referral are drawn here; the support ticket list waits
            // for a state change, which carries its loading and error flags.
            RefreshNonSupportLists();
        }
        _billingObserver = JsonFlowObserver<BillingState>.Create(
            viewModel.Handle,
            DispatcherQueue,
            SharedNative.shared_observe_billing_state);
        _billingObserver.Changed += ApplyBillingState;
        // Like the account snapshot, this fills the billing section right away and is skipped when
        // the snapshot is null.
        var billing = JsonFlowObserver<BillingState>.Snapshot(() => SharedNative.shared_get_billing_state(viewModel.Handle));
        if (billing is not null) ApplyBillingState(billing);
        // These four calls only start native loads; their results come back as state changes
        // through the observers.
        SharedNative.shared_load_account_devices(viewModel.Handle);
        SharedNative.shared_load_invoices(viewModel.Handle);
        SharedNative.shared_load_referral_program(viewModel.Handle);
        SharedNative.shared_load_support_tickets(viewModel.Handle);
        // A second refresh of devices, invoices and referral two seconds later; the reference
        // check keeps a delay queued by an earlier Initialize from touching the page after Cleanup
        // or re-initialization.
        DispatcherQueue.TryEnqueue(async () =>
        {
            await Task.Delay(2_000);
            if (ReferenceEquals(_viewModel, viewModel)) RefreshNonSupportLists();
        });
    }

    /// <summary>
    /// ApplyState runs first because the refreshers that follow read _accountState and
    /// _sharedSupportPending, which it sets.
    /// </summary>
    private void OnStateChanged(AccountState state)
    {
        ApplyState(state);
        RefreshSupportSubmissionState();
        RefreshAllLists();
        RefreshTicketDetail(state);
    }

    private void ApplyState(AccountState state)
    {
        _accountState = state;
        // Set before UpdateSupportSubmissionUi so the new-ticket button and the "submitting" text
        // follow the native flag from this same state.
        _sharedSupportPending = state.IsCreatingSupportTicket;
        UpdateSupportSubmissionUi();
        var unknown = Resources.GetString("AccountUnknownPlaceholder");

        UsernameText.Text = state.Username ?? unknown;
        EmailText.Text = state.Email ?? unknown;

        EmailStatusText.Text = state.EmailConfirmed
            ? Resources.GetString("AccountEmailConfirmed")
            : Resources.GetString("AccountEmailUnconfirmed");
        EmailStatusText.Foreground = state.EmailConfirmed
            ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Green)
            : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Orange);

        // The format receives DeviceCount from state; RefreshDevicesList writes this same text
        // again from the length of the device list.
        DeviceCountText.Text = string.Format(Resources.GetString("AccountDeviceCountFormat"), state.DeviceCount);
        BalanceText.Text = BalanceDisplay.GetText(state.Balance, unknown);

        // While native reports a password change in progress, the button and all three password
        // boxes stay disabled and the progress ring shows.
        ChangePasswordButton.IsEnabled = !state.IsChangingPassword;
        CurrentPasswordBox.IsEnabled = NewPasswordBox.IsEnabled = ConfirmNewPasswordBox.IsEnabled = !state.IsChangingPassword;
        PasswordProgress.IsActive = state.IsChangingPassword;
        PasswordProgress.Visibility = state.IsChangingPassword ? Visibility.Visible : Visibility.Collapsed;
        // The result is shown only for a change started from this page, and only once native has
        // finished and produced a message; the pending flag is cleared so a later snapshot with
        // the same message is not handled twice.
        if (_passwordChangePending && !state.IsChangingPassword && state.AccountStatusMessage != null)
        {
            _passwordChangePending = false;
            PasswordStatusText.Text = state.AccountStatusMessage;
            // The boxes are cleared only after a successful change, so after a failure the user
            // can correct the input without retyping everything.
            if (state.PasswordChanged)
            {
                CurrentPasswordBox.Password = "";
                NewPasswordBox.Password = "";
                ConfirmNewPasswordBox.Password = "";
            }
        }

        // Filled only while the box is empty, so later snapshots do not overwrite an address the
        // user is editing.
        if (string.IsNullOrEmpty(EditEmailBox.Text))
            EditEmailBox.Text = state.Email ?? "";
    }

    private void RefreshAllLists()
    {
        // RefreshNonSupportLists has its own null check; this guard also covers
        // RefreshSupportTickets.
        if (_viewModel == null) return;
        RefreshNonSupportLists();
        RefreshSupportTickets(_accountState);
    }

    private void RefreshNonSupportLists()
    {
        if (_viewModel == null) return;
        RefreshDevicesList();
        RefreshInvoicesList();
        RefreshReferral();
    }

    /// <summary>
    /// Blank or whitespace-only fields are sent as null. The confirmation text appears right after
    /// the native call, without waiting for any result from it.
    /// </summary>
    private void OnSaveProfileClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;
        var email = string.IsNullOrWhiteSpace(EditEmailBox.Text) ? null : EditEmailBox.Text;
        var first = string.IsNullOrWhiteSpace(EditFirstNameBox.Text) ? null : EditFirstNameBox.Text;
        var last = string.IsNullOrWhiteSpace(EditLastNameBox.Text) ? null : EditLastNameBox.Text;
        SharedNative.shared_update_profile(_viewModel.Handle, email, first, last);
        ProfileStatusText.Text = Resources.GetString("AccountProfileUpdated");
        ProfileStatusText.Visibility = Visibility.Visible;
    }

    private async void OnChangePasswordClick(object sender, RoutedEventArgs e)
    {
        // Mismatch is checked before emptiness, so two empty boxes pass the first check and are
        // stopped by the second.
        if (_viewModel == null) return;
        if (NewPasswordBox.Password != ConfirmNewPasswordBox.Password)
        {
            await ShowDialog(Resources.GetString("AccountErrorTitle"), Resources.GetString("AccountErrorPasswordsMismatch"));
            return;
        }
        if (string.IsNullOrEmpty(NewPasswordBox.Password))
        {
            await ShowDialog(Resources.GetString("AccountErrorTitle"), Resources.GetString("AccountErrorPasswordEmpty"));
            return;
        }
        // Validation dialogs can still show while a change is pending; this guard only stops a
        // second native request.
        if (_passwordChangePending) return;
        _passwordChangePending = true;
        ChangePasswordButton.IsEnabled = false;
        // The inputs stay disabled until ApplyState sees IsChangingPassword false together with a
        // status message.
        CurrentPasswordBox.IsEnabled = NewPasswordBox.IsEnabled = ConfirmNewPasswordBox.IsEnabled = false;
        PasswordStatusText.Text = "";
        SharedNative.shared_change_password_with_current(_viewModel.Handle, NewPasswordBox.Password, CurrentPasswordBox.Password);
    }

    private async void OnDeleteAccountClick(object sender, RoutedEventArgs e)
    {
        // Captured so that after the dialog's await the deletion goes to the handle this dialog
        // was opened for, even if _viewModel changed.
        var viewModel = _viewModel;
        if (viewModel == null) return;

        // DefaultButton is Close, so pressing Enter cancels instead of deleting the account.
        var dialog = new ContentDialog
        {
            Title = Resources.GetString("AccountDeleteAccountTitle"),
            Content = Resources.GetString("AccountDeleteAccountBody"),
            PrimaryButtonText = Resources.GetString("AccountDeleteAccountConfirm"),
            CloseButtonText = Resources.GetString("AccountCancelButton"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        // Returns None when another dialog holds the session or the page was reset while the
        // dialog was open, so deletion runs only on a real confirmation.
        var result = await ShowAccountDialogAsync(dialog);
        if (result == ContentDialogResult.Primary)
        {
            SharedNative.shared_request_account_deletion(viewModel.Handle);
        }
    }

    // ─── Devices ───────────────────────────────────────────────────────────

    private void RefreshDevicesList()
    {
        // Returns early when there is no handle, no JSON, or the list is null or empty; in those
        // cases the rows already shown are left in place.
        if (_viewModel == null) return;
        // Gets the devices JSON from native as a managed string; null means nothing to show.
        var json = NativeString.ReadAndFree(SharedNative.shared_get_devices_json(_viewModel.Handle));
        if (json == null) return;
        var devices = JsonSerializer.Deserialize<List<DeviceItem>>(json, JsonOpts);
        if (devices == null || devices.Count == 0) return;

        DevicesList.Items.Clear();
        foreach (var d in devices)
        {
            // Each row is a two-column grid: a star column for status dot, name and traffic, and
            // an auto column for the remove button.
            var card = new Microsoft.UI.Xaml.Controls.Grid
            {
                Margin = new Microsoft.UI.Xaml.Thickness(0, 2, 0, 2),
            };
            card.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            card.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

            var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // An 8×8 dot, green when the device reports Online and gray otherwise.
            left.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
            {
                Width = 8, Height = 8,
                Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(d.Online ? Microsoft.UI.Colors.Green : Microsoft.UI.Colors.Gray),
                VerticalAlignment = VerticalAlignment.Center,
            });
            // The label, with the current-device suffix added, is also reused in the remove
            // confirmation text.
            var label = d.Name ?? Resources.GetString("AccountDeviceUnnamed");
            if (d.IsCurrentDevice) label += Resources.GetString("AccountDeviceCurrentSuffix");
            left.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            // Traffic goes through FormatBytes, for example 1536 bytes shows as "1.5 KB".
            left.Children.Add(new TextBlock { Text = FormatBytes(d.TrafficUsed), Opacity = 0.5, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(left, 0);
            card.Children.Add(left);

            // Only other devices get a remove button; the current device cannot be removed from
            // this list.
            if (!d.IsCurrentDevice)
            {
                var removeBtn = new Button
                {
                    Content = Resources.GetString("AccountDeviceRemoveButton"),
                    FontSize = 11,
                    Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Red),
                };
                // Copied into a local so each button's closure removes its own device.
                var deviceId = d.Id;
                // The closure reads _viewModel when clicked, not when the row was built, so a
                // click after Cleanup does nothing.
                removeBtn.Click += async (s, args) =>
                {
                    var viewModel = _viewModel;
                    if (viewModel == null) return;
                    var confirm = new ContentDialog
                    {
                        Title = Resources.GetString("AccountRemoveDeviceTitle"),
                        Content = string.Format(Resources.GetString("AccountRemoveDeviceBodyFormat"), label),
                        PrimaryButtonText = Resources.GetString("AccountDeviceRemoveButton"),
                        CloseButtonText = Resources.GetString("AccountCancelButton"),
                        XamlRoot = XamlRoot
                    };
                    var result = await ShowAccountDialogAsync(confirm);
                    if (result == ContentDialogResult.Primary)
                    {
                        SharedNative.shared_delete_device(viewModel.Handle, deviceId);
                        // Refreshes the list one second after the delete call, and only if the
                        // page still belongs to the same view model.
                        DispatcherQueue.TryEnqueue(async () =>
                        {
                            await Task.Delay(1000); // wait for device delete round-trip
                            if (ReferenceEquals(_viewModel, viewModel)) RefreshDevicesList();
                        });
                    }
                };
                Microsoft.UI.Xaml.Controls.Grid.SetColumn(removeBtn, 1);
                card.Children.Add(removeBtn);
            }

            DevicesList.Items.Add(card);
        }

        // Replaces the localized count text that ApplyState wrote with the number of devices in
        // this list.
        DeviceCountText.Text = $"{devices.Count} device(s)";
    }

    // ─── Invoices ──────────────────────────────────────────────────────────

    private void RefreshInvoicesList()
    {
        // Unlike devices, invoices are cleared whenever JSON arrives, so an empty list clears the
        // rows and shows the empty text.
        if (_viewModel == null) return;
        var json = NativeString.ReadAndFree(SharedNative.shared_get_invoices_json(_viewModel.Handle));
        if (json == null) return;
        var invoices = JsonSerializer.Deserialize<List<InvoiceItem>>(json, JsonOpts);

        InvoicesList.Items.Clear();
        // The empty text shows for both a null result and a zero-length list.
        InvoicesEmptyText.Visibility = invoices == null || invoices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (invoices == null) return;
        foreach (var i in invoices)
        {
            var card = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Microsoft.UI.Xaml.Thickness(0, 2, 0, 2) };
            card.Children.Add(new TextBlock { Text = i.Amount ?? Resources.GetString("AccountUnknownPlaceholder"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            card.Children.Add(new TextBlock { Text = i.Status ?? "?", Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(StatusColor(i.Status)), FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
            // Method and currency are shown together as "method/currency", only when a method is
            // present.
            if (!string.IsNullOrEmpty(i.Method))
                card.Children.Add(new TextBlock { Text = $"{i.Method}/{i.Currency}", Opacity = 0.5, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
            if (!string.IsNullOrEmpty(i.Created))
                card.Children.Add(new TextBlock { Text = i.Created?[..Math.Min(10, i.Created.Length)], Opacity = 0.5, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
            // The pay link is added only for invoices whose status is exactly "CREATED" and that
            // carry a link.
            if (i.Status == "CREATED" && !string.IsNullOrEmpty(i.Link))
            {
                var payBtn = new HyperlinkButton { Content = Resources.GetString("AccountInvoicePayButton"), NavigateUri = new Uri(i.Link) };
                card.Children.Add(payBtn);
            }
            InvoicesList.Items.Add(card);
        }
    }

    // ─── Referral ──────────────────────────────────────────────────────────

    private void RefreshReferral()
    {
        // With no handle or no JSON, the referral section keeps what it last showed.
        if (_viewModel == null) return;
        var json = NativeString.ReadAndFree(SharedNative.shared_get_referral_json(_viewModel.Handle));
        if (json == null) return;
        var referral = JsonSerializer.Deserialize<ReferralState>(json, JsonOpts);

        // A null result or a null Name counts as no referral program: details hide, the empty text
        // shows and the link rows are cleared.
        if (referral == null || referral.Name == null)
        {
            ReferralInfo.Visibility = Visibility.Collapsed;
            ReferralEmptyText.Visibility = Visibility.Visible;
            ReferralLinksList.Items.Clear();
            return;
        }

        ReferralInfo.Visibility = Visibility.Visible;
        ReferralEmptyText.Visibility = Visibility.Collapsed;
        // Earned and pending balances use the same display helper as the account balance, with the
        // unknown placeholder as fallback.
        ReferralEarnedText.Text = BalanceDisplay.GetText(referral.EarnedBalance, Resources.GetString("AccountUnknownPlaceholder"));
        ReferralPendingText.Text = BalanceDisplay.GetText(referral.PendingBalance, Resources.GetString("AccountUnknownPlaceholder"));
        // Cashback is shown as given, followed by a percent sign.
        ReferralCashbackText.Text = $"{referral.Cashback}%";

        ReferralLinksList.Items.Clear();
        foreach (var link in referral.Links)
        {
            var card = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Microsoft.UI.Xaml.Thickness(0, 2, 0, 2) };
            // The shareable link is a fixed prefix plus the link name; the same string is shown,
            // made selectable and copied.
            var url = "https://service.example/r/" + link.Name;
            card.Children.Add(new TextBlock { Text = url, VerticalAlignment = VerticalAlignment.Center, IsTextSelectionEnabled = true });
            var copyBtn = new Button { Content = Resources.GetString("AccountReferralCopyButton"), FontSize = 11 };
            // Places the URL on the system clipboard as plain text.
            copyBtn.Click += (s, a) =>
            {
                var dp = new DataPackage();
                dp.SetText(url);
                Clipboard.SetContent(dp);
            };
            card.Children.Add(copyBtn);
            var delBtn = new Button { Content = "X", FontSize = 11, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Red) };
            // Copied into a local so each delete button deletes its own link.
            var linkName = link.Name;
            delBtn.Click += (s, a) =>
            {
                if (_viewModel == null) return;
                SharedNative.shared_delete_referral_link(_viewModel.Handle, linkName);
                // Redraws the referral section one second after the delete call.
                DispatcherQueue.TryEnqueue(async () => { await Task.Delay(1000); RefreshReferral(); });
            };
            card.Children.Add(delBtn);
            ReferralLinksList.Items.Add(card);
        }
    }

    // ─── Support tickets ───────────────────────────────────────────────────

    private void RefreshSupportTickets(AccountState? state)
    {
        // Reads the ticket list from native and uses the passed state only for its loading and
        // error flags; if the result is null the current rows stay.
        if (_viewModel == null) return;
        var json = NativeString.ReadAndFree(SharedNative.shared_get_support_tickets_json(_viewModel.Handle));
        var tickets = json == null ? null : JsonSerializer.Deserialize<List<SupportTicketItem>>(json, JsonOpts);
        if (tickets == null) return;

        SupportTicketsList.Items.Clear();
        var error = state?.SupportTicketsError;
        var hasLoaded = state?.HasLoadedSupportTickets == true;
        var loading = state?.IsSupportTicketsLoading == true;
        // SupportTicketListPresentation decides from the loaded, loading and error flags whether
        // the loading ring shows.
        var isLoading = SupportTicketListPresentation.IsLoading(hasLoaded, loading, error);
        SupportTicketsLoadingRing.IsActive = isLoading;
        SupportTicketsLoadingPanel.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        // The error text and retry button show only once loading has stopped; retry stays disabled
        // while a reload runs.
        SupportTicketsErrorText.Visibility =
            error != null && !loading ? Visibility.Visible : Visibility.Collapsed;
        SupportTicketsRetryButton.Visibility =
            error != null && !loading ? Visibility.Visible : Visibility.Collapsed;
        SupportTicketsRetryButton.IsEnabled = !loading;
        // Whether the empty text shows also depends on the ticket count, so it only appears once
        // the list has actually loaded empty.
        SupportEmptyText.Visibility =
            SupportTicketListPresentation.ShouldShowEmpty(tickets.Count, hasLoaded, loading, error)
                ? Visibility.Visible
                : Visibility.Collapsed;

        foreach (var t in tickets)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Microsoft.UI.Xaml.Thickness(0, 2, 0, 2) };
            row.Children.Add(new TextBlock { Text = t.Key ?? "?", Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.DodgerBlue), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            // The colour comes from StatusCategory, while the text shown is Status.
            row.Children.Add(new TextBlock { Text = t.Status ?? "?", Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(StatusColor(t.StatusCategory)), FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = t.Summary ?? "", MaxWidth = 300, TextTrimming = TextTrimming.CharacterEllipsis, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center });
            // The whole row is one borderless transparent button, so a click anywhere opens the
            // ticket's comments.
            var btn = new Button
            {
                Content = row,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
                Padding = new Microsoft.UI.Xaml.Thickness(0),
            };
            // A ticket without a key opens with an empty key.
            var key = t.Key ?? "";
            btn.Click += (s, a) => OnTicketClick(key);
            SupportTicketsList.Items.Add(btn);
        }
    }

    private void OnRetrySupportTicketsClick(object sender, RoutedEventArgs e)
    {
        // A reload is not requested while native already reports the list loading.
        if (_viewModel == null || _accountState?.IsSupportTicketsLoading == true) return;
        SharedNative.shared_reload_support_tickets(_viewModel.Handle);
    }

    /// <summary>
    /// Runs on every account state change, but only does work while a local submission is pending.
    /// </summary>
    private void RefreshSupportSubmissionState()
    {
        if (_viewModel == null || !_supportSubmission.IsPending) return;
        // Takes a fresh snapshot and hands it to the submission so it can move out of Pending when
        // native reports the ticket created or failed.
        var state = JsonFlowObserver<AccountState>.Snapshot(() => SharedNative.shared_get_account_state(_viewModel.Handle));
        if (state is not null)
        {
            _sharedSupportPending = state.IsCreatingSupportTicket;
            _supportSubmission.Apply(state);
        }
        // Runs even when the snapshot is null, so the UI still matches the current submission
        // status.
        UpdateSupportSubmissionUi();
    }

    private void UpdateSupportSubmissionUi()
    {
        // New tickets are blocked while either the local submission or native reports a creation
        // in progress.
        NewSupportTicketButton.IsEnabled = !_sharedSupportPending && !_supportSubmission.IsPending;
        SupportRetryButton.Visibility = _supportSubmission.Status == SupportTicketSubmissionStatus.Failed
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Each created status shows its own message with the new ticket key; Failed shows the
        // stored error, and other statuses fall back to "submitting" only while native reports a
        // creation.
        var text = _supportSubmission.Status switch
        {
            SupportTicketSubmissionStatus.Pending => Resources.GetString("AccountSupportSubmitting"),
            SupportTicketSubmissionStatus.CreatedWithLogs => string.Format(Resources.GetString("AccountSupportCreatedWithLogs"), _supportSubmission.TicketKey),
            SupportTicketSubmissionStatus.CreatedWithoutLogs => string.Format(Resources.GetString("AccountSupportCreatedWithoutLogs"), _supportSubmission.TicketKey),
            SupportTicketSubmissionStatus.CreatedWithoutAvailableLogs => string.Format(Resources.GetString("AccountSupportCreatedWithoutAvailableLogs"), _supportSubmission.TicketKey),
            SupportTicketSubmissionStatus.Failed => _supportSubmission.Error,
            _ => _sharedSupportPending ? Resources.GetString("AccountSupportSubmitting") : null,
        };
        SupportSubmissionStatusText.Text = text ?? "";
        SupportSubmissionStatusText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void OnNewTicketClick(object sender, RoutedEventArgs e)
    {
        // Neither a second dialog nor a second submission can start while one is pending.
        if (_viewModel == null || _supportSubmission.IsPending || _sharedSupportPending) return;

        var viewModel = _viewModel;
        // Summary, description and the attach-logs choice come from the draft, so reopening after
        // a failure shows the earlier input.
        var summaryBox = new TextBox { PlaceholderText = Resources.GetString("AccountSupportSummaryPlaceholder"), Text = _supportSubmission.Summary, Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 8) };
        var descBox = new TextBox { PlaceholderText = Resources.GetString("AccountSupportDescriptionPlaceholder"), Text = _supportSubmission.Description, AcceptsReturn = true, MinHeight = 100, TextWrapping = TextWrapping.Wrap, Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 8) };
        // Once a request has been kept for retry, the attach-logs choice is locked and a note says
        // the original logs will be sent again.
        var attachLogs = new ToggleSwitch { Header = Resources.GetString("AccountSupportAttachLogsHeader"), OffContent = Resources.GetString("AccountSupportAttachLogsOff"), OnContent = Resources.GetString("AccountSupportAttachLogsOn"), IsOn = _supportSubmission.AttachLogs, IsEnabled = !_supportSubmission.HasRetainedRequest };
        var validationText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(summaryBox);
        panel.Children.Add(descBox);
        panel.Children.Add(attachLogs);
        if (_supportSubmission.HasRetainedRequest)
            panel.Children.Add(new TextBlock { Text = Resources.GetString("AccountSupportRetryOriginalLogs"), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(validationText);

        var dialog = new ContentDialog
        {
            Title = Resources.GetString("AccountSupportNewTicketTitle"),
            Content = panel,
            PrimaryButtonText = Resources.GetString("AccountSupportCreateButton"),
            CloseButtonText = Resources.GetString("AccountCancelButton"),
            XamlRoot = XamlRoot
        };
        dialog.PrimaryButtonClick += (a, args) =>
        {
            // Only a synchronous handler can veto dismissal, so the dialog
            // stays open until both fields are filled in.
            if (string.IsNullOrWhiteSpace(summaryBox.Text) ||
                string.IsNullOrWhiteSpace(descBox.Text))
            {
                args.Cancel = true;
                validationText.Text = Resources.GetString("AccountSupportRequiredFields");
            }
        };

        var result = await ShowAccountDialogAsync(dialog);
        // A cancelled dialog or a page reset while it was open ends the handler before anything is
        // sent.
        if (result != ContentDialogResult.Primary || !ReferenceEquals(_viewModel, viewModel)) return;

        var summary = summaryBox.Text;
        var description = descBox.Text;
        var logsRequested = attachLogs.IsOn;
        // The last created ticket key known before this submit goes to TryBegin along with the
        // input; TryBegin returning false stops the submit.
        var state = JsonFlowObserver<AccountState>.Snapshot(() => SharedNative.shared_get_account_state(viewModel.Handle));
        if (!_supportSubmission.TryBegin(summary, description, logsRequested, state?.LastCreatedSupportTicketKey)) return;
        UpdateSupportSubmissionUi();

        try
        {
            int createResult;
            if (!logsRequested)
            {
                createResult = SharedNative.shared_create_support_ticket(viewModel.Handle, summary, description);
            }
            else
            {
                // A bundle from an earlier attempt is reused so a retry uploads the same logs;
                // only the first attempt exports them.
                var bundle = _supportSubmission.LogBundle
                    ?? await LogExporter.ToBytesAsync();
                // Exporting can take time; if the page was reset meanwhile, nothing is sent and
                // the submission state stays as it is.
                if (!ReferenceEquals(_viewModel, viewModel)) return;
                _supportSubmission.SetLogBundle(bundle);
                // An empty bundle falls back to a ticket without logs.
                if (bundle.IsEmpty)
                {
                    createResult = SharedNative.shared_create_support_ticket(viewModel.Handle, summary, description);
                }
                else
                {
                    // The zip bytes are pinned so the garbage collector cannot move the array
                    // while native reads through the raw pointer; the pin is freed in finally even
                    // if the call throws.
                    var pin = System.Runtime.InteropServices.GCHandle.Alloc(bundle.ZipBytes, System.Runtime.InteropServices.GCHandleType.Pinned);
                    try
                    {
                        // Sends the zip pointer and length, a file name built from the local time,
                        // and a note giving the number of log files and their names.
                        createResult = SharedNative.shared_create_support_ticket_with_debug_log(
                            viewModel.Handle, summary, description, "",
                            pin.AddrOfPinnedObject(), bundle.ZipBytes.Length,
                            LogExporter.DefaultUploadFileName(DateTime.Now),
                            string.Format(Resources.GetString("AccountSupportLogNoteFormat"),
                                bundle.FileNames.Count, string.Join(", ", bundle.FileNames)));
                    }
                    finally { pin.Free(); }
                }
            }
            // A non-zero result becomes an exception carrying native's last error, or a generic
            // message, so it takes the same failure path as an export error.
            if (createResult != 0)
                throw new NativeInteropException(NativeError.GetLastError() ?? Resources.GetString("AccountSupportFailed"));
            // Marks the request as handed to native; the outcome arrives later through state
            // changes.
            _supportSubmission.MarkDispatched();
            RefreshSupportSubmissionState();
        }
        catch (Exception ex)
        {
            // Failures after a reset are dropped so they do not write into a page that now belongs
            // to another view model.
            if (!ReferenceEquals(_viewModel, viewModel)) return;
            _supportSubmission.Fail(string.Format(Resources.GetString("AccountSupportSubmissionFailed"), ex.Message));
            UpdateSupportSubmissionUi();
        }
    }

    /// <summary>
    /// Called from the billing observer and right after Continue and Top Up, so it must cope with
    /// states from any preparation.
    /// </summary>
    private void ApplyBillingState(BillingState state)
    {
        // Drops states from an older preparation: with _billingPreparation 7, a state with id 6 is
        // ignored while 7 or 8 is applied.
        if (_viewModel is null || state.PreparationId < _billingPreparation) return;
        var previous = _billingState;
        _billingState = state;
        // The country from state is preselected only when the user has not picked one.
        if (BillingCountryPicker.SelectedItem is null && state.Country is not null)
            BillingCountryPicker.SelectedItem = (
                    (List<BillingCountry>)BillingCountryPicker.ItemsSource)
                .FirstOrDefault(c => c.Code.Equals(
                    state.Country,
                    StringComparison.OrdinalIgnoreCase));
        // The earlier payment selection is kept when it equals one of the new options; otherwise
        // the first option is chosen, or none if the list is empty.
        var selected = PaymentMethodPicker.SelectedItem as TopUpOption;
        PaymentMethodPicker.ItemsSource = state.Options;
        PaymentMethodPicker.SelectedItem = state.Options.FirstOrDefault(o => o == selected)
            ?? state.Options.FirstOrDefault();

        // Methods are usable only for the preparation this page started, once it has finished
        // loading without failing.
        var current = _billingPreparation == state.PreparationId;
        var usable = current && !state.Preparing && state.MethodsLoaded && !state.PreparationFailed;
        // The country can change whenever no preparation or invoice is in flight, even before any
        // methods exist.
        BillingCountryPicker.IsEnabled = BillingContinueButton.IsEnabled = !state.Preparing && !_topUpSession.Pending;
        PaymentMethodPicker.IsEnabled = usable && !_topUpSession.Pending && !state.CreatingInvoice;
        CreateInvoiceButton.IsEnabled = PaymentMethodPicker.IsEnabled && state.Options.Count > 0;
        // Status messages are shown only for the preparation this page started, so states from
        // other preparations do not change the banner.
        if (current)
        {
            if (state.Preparing) ShowTopUpStatus("AccountBillingLoading", InfoBarSeverity.Informational);
            else if (state.PreparationFailed) ShowTopUpStatus("AccountBillingFailed", InfoBarSeverity.Error);
            else if (usable && state.Options.Count == 0) ShowTopUpStatus("AccountBillingEmpty", InfoBarSeverity.Informational);
            else if (usable && !_topUpSession.Pending &&
                     (previous is null || previous.PreparationId != state.PreparationId || previous.Preparing))
                // Keep invoice status visible across unrelated account/device snapshots;
                // clear only when this generation emits its own preparation transition.
                TopUpStatus.IsOpen = false;
        }
        // The amount choices lock while native creates an invoice or one is pending here.
        TopUp5.IsEnabled = TopUp10.IsEnabled = TopUp25.IsEnabled = TopUp50.IsEnabled =
            !state.CreatingInvoice && !_topUpSession.Pending;
        if (_topUpSession.Pending && state.CreatingInvoice)
            ShowTopUpStatus("AccountInvoiceCreating", InfoBarSeverity.Informational);
        // Taken before TryComplete so the code can tell that a pending request just ended.
        var wasPending = _topUpSession.Pending;
        // A completed request with a payment page shows the pay link and opens the page at once; a
        // request that ended without a page is reported as failed.
        if (_topUpSession.TryComplete(state, out var payPage) && payPage is not null)
        {
            TopUpPayLink.Tag = payPage;
            TopUpPayLink.Visibility = Visibility.Visible;
            OpenPaymentPage(payPage);
        }
        else if (wasPending && !_topUpSession.Pending)
            ShowTopUpStatus("AccountInvoiceFailed", InfoBarSeverity.Error);
        // The enabled flags above were computed while the session was still pending; once it ends
        // they are set again so the user can start another top-up.
        if (!_topUpSession.Pending && wasPending)
        {
            BillingCountryPicker.IsEnabled = BillingContinueButton.IsEnabled = true;
            PaymentMethodPicker.IsEnabled = usable;
            CreateInvoiceButton.IsEnabled = usable && state.Options.Count > 0;
            TopUp5.IsEnabled = TopUp10.IsEnabled = TopUp25.IsEnabled = TopUp50.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shows one localized message in the top-up InfoBar; every top-up status goes through here.
    /// </summary>
    private void ShowTopUpStatus(string key, InfoBarSeverity severity)
    {
        TopUpStatus.Message = Resources.GetString(key);
        TopUpStatus.Severity = severity;
        TopUpStatus.IsOpen = true;
    }

    private void OnBillingCountryChanged(object sender, SelectionChangedEventArgs e)
    {
        // Old prepared methods cannot outlive their country.
        _billingPreparation = null;
        PaymentMethodPicker.IsEnabled = CreateInvoiceButton.IsEnabled = false;
        TopUpPayLink.Visibility = Visibility.Collapsed;
    }

    private void OnBillingContinueClick(object sender, RoutedEventArgs e)
    {
        // Needs a handle, no pending invoice and a selected country.
        if (_viewModel is null || _topUpSession.Pending || BillingCountryPicker.SelectedItem is not BillingCountry country) return;
        // A non-zero result means native refused to start the preparation.
        if (SharedNative.shared_prepare_billing_methods(_viewModel.Handle, country.Code) != 0)
        {
            ShowTopUpStatus("AccountBillingFailed", InfoBarSeverity.Error);
            return;
        }
        // The snapshot taken right after the call provides the id of this new preparation.
        var state = JsonFlowObserver<BillingState>.Snapshot(() => SharedNative.shared_get_billing_state(_viewModel!.Handle));
        if (state is null)
        {
            ShowTopUpStatus("AccountBillingFailed", InfoBarSeverity.Error);
            return;
        }
        // Stored before ApplyBillingState so this state and later ones from the same preparation
        // count as current.
        _billingPreparation = state.PreparationId;
        TopUpPayLink.Visibility = Visibility.Collapsed;
        ApplyBillingState(state);
    }

    private void OnTopUpClick(object sender, RoutedEventArgs e)
    {
        // Also requires CreateInvoiceButton to be enabled, which ApplyBillingState sets only when
        // methods are usable.
        if (_viewModel is null || _topUpSession.Pending || !CreateInvoiceButton.IsEnabled ||
            PaymentMethodPicker.SelectedItem is not TopUpOption option) return;
        // Used to tell whether native registered a new request: the id after the call must be
        // greater.
        var previousRequest = _billingState?.RequestId ?? 0;
        // The amount comes from the checked amount button, and falls back to "50" when none of 5,
        // 10 or 25 is checked.
        var amount = TopUp5.IsChecked == true ? "5"
            : TopUp10.IsChecked == true ? "10"
            : TopUp25.IsChecked == true ? "25"
            : "50";
        if (SharedNative.shared_request_top_up(_viewModel.Handle, option.Method, option.Currency, amount) != 0)
        {
            ShowTopUpStatus("AccountInvoiceFailed", InfoBarSeverity.Error);
            return;
        }
        var state = JsonFlowObserver<BillingState>.Snapshot(() => SharedNative.shared_get_billing_state(_viewModel!.Handle));
        // A missing snapshot, an id that did not grow, or a session that refuses to begin is
        // treated as a failed invoice request.
        if (state is null || state.RequestId <= previousRequest || !_topUpSession.Begin(state.RequestId))
        {
            ShowTopUpStatus("AccountInvoiceFailed", InfoBarSeverity.Error);
            return;
        }
        // Hides the link from a previous invoice before the new request is tracked.
        TopUpPayLink.Visibility = Visibility.Collapsed;
        ShowTopUpStatus("AccountInvoiceCreating", InfoBarSeverity.Informational);
        ApplyBillingState(state);
    }

    /// <summary>
    /// Opens the URI through the shell, which uses the default browser; any exception only shows a
    /// warning.
    /// </summary>
    private void OpenPaymentPage(Uri page)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = page.AbsoluteUri,
                UseShellExecute = true
            });
            ShowTopUpStatus("AccountPaymentOpened", InfoBarSeverity.Informational);
        }
        catch
        {
            ShowTopUpStatus("AccountPaymentOpenFailed", InfoBarSeverity.Warning);
        }
    }

    private void OnPayInvoiceClick(object sender, RoutedEventArgs e)
    {
        // The Tag is checked again through TryPaymentPage, and only the URI it returns is opened.
        if (TopUpPayLink.Tag is Uri page && TopUpInvoiceSession.TryPaymentPage(page.AbsoluteUri, out var secure))
            OpenPaymentPage(secure);
    }

    private void OnNotificationsToggled(object sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;
        // Native receives 1 when the toggle is on and 0 when it is off.
        SharedNative.shared_set_notifications_enabled(_viewModel.Handle, NotificationsToggle.IsOn ? 1 : 0);
    }

    /// <summary>
    /// The dialog session is reserved before comments load and passed to ShowAccountDialogAsync, so
    /// one request covers the whole ticket dialog and is released in finally.
    /// </summary>
    private async void OnTicketClick(string issueKey)
    {
        var viewModel = _viewModel;
        if (viewModel == null || !_dialogSession.TryBegin(out var request)) return;

        try
        {
            await OpenTicketAsync(issueKey, viewModel, request);
        }
        catch (Exception)
        {
            // The failure text is shown only if the page still belongs to the same view model.
            if (ReferenceEquals(_viewModel, viewModel))
            {
                SupportSubmissionStatusText.Text = Resources.GetString("AccountSupportFailed");
                SupportSubmissionStatusText.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            _dialogSession.End(request);
        }
    }

    private async Task OpenTicketAsync(
        string issueKey,
        HomeViewModelHandle viewModel,
        long request)
    {
        // Starts loading this ticket's comments; they arrive through account state changes, which
        // call RefreshTicketDetail.
        SharedNative.shared_load_support_ticket_comments(viewModel.Handle, issueKey);

        var chatPanel = new StackPanel { Spacing = 6, MaxWidth = 500 };
        var statusText = new TextBlock
        {
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap,
        };
        var retryButton = new Button
        {
            Content = Resources.GetString("AccountSupportRetryButton/Content"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        // Clicks are ignored unless this dialog is still the open ticket detail for the same
        // request and view model, or while a retry is already running.
        retryButton.Click += (_, _) =>
        {
            if (_ticketDetail is not { Request: var detailRequest, ViewModel: var detailViewModel }
                || detailRequest != request || !ReferenceEquals(detailViewModel, viewModel)
                || !retryButton.IsEnabled) return;
            retryButton.IsEnabled = false;
            statusText.Text = Resources.GetString("AccountSupportCommentsLoading");
            statusText.Visibility = Visibility.Visible;
            // A non-zero result means the reload could not start, so the failure text returns and
            // retry is enabled again.
            if (SharedNative.shared_reload_support_ticket_comments(viewModel.Handle, issueKey) != 0)
            {
                statusText.Text = Resources.GetString("AccountSupportCommentsLoadFailed");
                retryButton.IsEnabled = true;
            }
        };

        // Input
        var inputRow = new Microsoft.UI.Xaml.Controls.Grid { Margin = new Microsoft.UI.Xaml.Thickness(0, 12, 0, 0) };
        inputRow.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        inputRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var inputBox = new TextBox
        {
            PlaceholderText = Resources.GetString("AccountSupportTypeMessage"),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(20),
            Padding = new Microsoft.UI.Xaml.Thickness(14, 8, 14, 8),
        };
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(inputBox, 0);
        inputRow.Children.Add(inputBox);

        var mainPanel = new StackPanel();
        mainPanel.Children.Add(new Microsoft.UI.Xaml.Controls.ScrollViewer
        {
            Content = chatPanel,
            MaxHeight = 400,
        });
        mainPanel.Children.Add(statusText);
        mainPanel.Children.Add(retryButton);
        mainPanel.Children.Add(inputRow);

        var dialog = new ContentDialog
        {
            Title = issueKey,
            Content = mainPanel,
            PrimaryButtonText = Resources.GetString("AccountSupportSendButton"),
            CloseButtonText = Resources.GetString("AccountSupportCloseButton"),
            XamlRoot = XamlRoot
        };

        // Registered before the first refresh so RefreshTicketDetail and later state changes find
        // this dialog's panels.
        var detailSession = new TicketDetailSession(
            request, viewModel, issueKey, chatPanel, statusText, retryButton);
        _ticketDetail = detailSession;
        try
        {
            // Draws whatever comments and load status are known now, before the dialog appears.
            RefreshTicketDetail(_accountState);

            // The request reserved by OnTicketClick is passed on, so the dialog shows only while
            // that request is still current.
            var result = await ShowAccountDialogAsync(dialog, request);
            // The comment is sent only when Send was chosen and the box has non-blank text.
            if (result == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(inputBox.Text))
            {
                SharedNative.shared_add_support_comment(viewModel.Handle, issueKey, inputBox.Text);
            }
        }
        finally
        {
            // Cleared only if no newer ticket dialog has replaced this one.
            if (ReferenceEquals(_ticketDetail, detailSession)) _ticketDetail = null;
        }
    }

    private void RefreshTicketDetail(AccountState? state)
    {
        // Updates only the open detail whose request is still current and whose view model matches
        // the page.
        if (_ticketDetail is not { } detail || !_dialogSession.IsCurrent(detail.Request)
            || !ReferenceEquals(_viewModel, detail.ViewModel)) return;
        var json = NativeString.ReadAndFree(
            SharedNative.shared_get_support_comments_json(detail.ViewModel.Handle, detail.IssueKey));
        // Missing JSON or a null result gives an empty comment list.
        var comments = (json == null
            ? []
            : JsonSerializer.Deserialize<List<SupportCommentItem>>(json, JsonOpts) ?? [])
            .ToList();
        // Without account state the status is Unknown, which shows the loading text like Loading
        // does.
        var status = state is null ? SupportCommentLoadStatus.Unknown
            : SupportCommentPresentation.GetLoadStatus(
                detail.IssueKey,
                state.SupportCommentsLoadedIssueKeys,
                state.SupportCommentsLoadingIssueKeys,
                state.SupportCommentsErrorIssueKeys);
        // "No messages" shows only once the comments have loaded empty, not while they are loading
        // or failed.
        var emptyMessageVisible =
            comments.Count == 0 && status == SupportCommentLoadStatus.Loaded;
        if (SupportCommentPresentation.ShouldUpdateMessagePanel(
                detail.HasRenderedMessagePanel,
                detail.LastCommentsJson,
                detail.EmptyMessageVisible,
                json,
                emptyMessageVisible))
        {
            // Temporary status/retry changes must not rebuild the message
            // panel. An unchanged loaded state also preserves its scroll offset.
            detail.ChatPanel.Children.Clear();
            foreach (var comment in comments)
                detail.ChatPanel.Children.Add(CreateSupportCommentBubble(comment));
            if (emptyMessageVisible)
                detail.ChatPanel.Children.Add(new TextBlock
                {
                    Text = Resources.GetString("AccountSupportNoMessages"),
                    Opacity = 0.5,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Microsoft.UI.Xaml.Thickness(0, 20, 0, 20),
                });
            detail.LastCommentsJson = json;
            detail.EmptyMessageVisible = emptyMessageVisible;
            detail.HasRenderedMessagePanel = true;
        }

        // The status line hides once comments have loaded, and retry appears only after an error.
        detail.StatusText.Text = status switch
        {
            SupportCommentLoadStatus.Loading => Resources.GetString("AccountSupportCommentsLoading"),
            SupportCommentLoadStatus.Error => Resources.GetString("AccountSupportCommentsLoadFailed"),
            SupportCommentLoadStatus.Unknown => Resources.GetString("AccountSupportCommentsLoading"),
            _ => ""
        };
        detail.StatusText.Visibility = status == SupportCommentLoadStatus.Loaded
            ? Visibility.Collapsed
            : Visibility.Visible;
        detail.RetryButton.Visibility = status == SupportCommentLoadStatus.Error
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Retry is disabled while loading so a reload cannot be asked for twice.
        detail.RetryButton.IsEnabled = status != SupportCommentLoadStatus.Loading;
    }

    private UIElement CreateSupportCommentBubble(SupportCommentItem c)
    {
        // Only the author kind "user" counts as the user; any other value is drawn as a support
        // reply.
        var isUser = c.AuthorKind == "user";
        // The sharp bottom corner points to the speaker's side, and the 50-pixel margin on the
        // other side keeps bubbles from filling the whole width.
        var bubble = new Microsoft.UI.Xaml.Controls.Border
        {
            CornerRadius = isUser
                ? new Microsoft.UI.Xaml.CornerRadius(16, 16, 4, 16)
                : new Microsoft.UI.Xaml.CornerRadius(16, 16, 16, 4),
            Padding = new Microsoft.UI.Xaml.Thickness(12, 8, 12, 8),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                isUser ? Windows.UI.Color.FromArgb(255, 0, 120, 212)
                       : Windows.UI.Color.FromArgb(255, 230, 230, 230)),
            HorizontalAlignment = isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            MaxWidth = 360,
            Margin = new Microsoft.UI.Xaml.Thickness(isUser ? 50 : 0, 0, isUser ? 0 : 50, 0),
        };

        var bubblePanel = new StackPanel { Spacing = 2 };

        // Only support replies show an author name, falling back to a localized label when it is
        // null.
        if (!isUser)
        {
            bubblePanel.Children.Add(new TextBlock
            {
                Text = c.Author ?? Resources.GetString("AccountSupportAuthorFallback"),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                FontSize = 12,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.DodgerBlue),
            });
        }

        bubblePanel.Children.Add(new TextBlock
        {
            Text = c.Body ?? "",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                isUser ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black),
        });

        // For timestamps of 16 or more characters, characters 11 to 15 give the hour and minute,
        // so "…T14:30:00" shows "14:30"; shorter strings show at most their first ten characters,
        // and null or empty shows nothing.
        var timeStr = string.IsNullOrEmpty(c.Created) || c.Created.Length < 16
            ? c.Created?[..Math.Min(10, c.Created?.Length ?? 0)] ?? ""
            : c.Created[11..16];
        bubblePanel.Children.Add(new TextBlock
        {
            Text = timeStr,
            FontSize = 10,
            Opacity = 0.6,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                isUser ? Windows.UI.Color.FromArgb(180, 255, 255, 255) : Microsoft.UI.Colors.Gray),
            HorizontalAlignment = HorizontalAlignment.Right,
        });

        bubble.Child = bubblePanel;
        return bubble;
    }

    /// <summary>
    /// Case-insensitive; used for invoice statuses and ticket status categories, and null or any
    /// unlisted value shows gray.
    /// </summary>
    private static Windows.UI.Color StatusColor(string? status) => status?.ToUpperInvariant() switch
    {
        "PAID" or "DONE" => Microsoft.UI.Colors.Green,
        "PENDING" or "CREATED" or "NEW" or "INDETERMINATE" => Microsoft.UI.Colors.Orange,
        "EXPIRED" or "CANCELLED" or "REFUNDED" => Microsoft.UI.Colors.Red,
        _ => Microsoft.UI.Colors.Gray,
    };

    /// <summary>
    /// Uses binary units with one decimal: 1023 shows "1023 B", 1048576 shows "1.0 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
    }

    /// <summary>
    /// A message box with only a close button, shown through the shared dialog path so it cannot
    /// overlap another dialog.
    /// </summary>
    private async Task ShowDialog(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = Resources.GetString("AccountOkButton"),
            XamlRoot = XamlRoot
        };
        await ShowAccountDialogAsync(dialog);
    }

    /// <summary>
    /// With pendingRequest the caller has already reserved the session; without it a new request is
    /// reserved here.
    /// </summary>
    private async Task<ContentDialogResult> ShowAccountDialogAsync(
        ContentDialog dialog,
        long? pendingRequest = null)
    {
        var viewModel = _viewModel;
        // With no view model the dialog is not shown and None is returned.
        if (viewModel == null) return ContentDialogResult.None;
        long request;
        if (pendingRequest is { } pending)
        {
            request = pending;
            // If Cleanup reset the session before the dialog could appear, it is not shown at all.
            if (!_dialogSession.IsCurrent(request)) return ContentDialogResult.None;
        }
        else if (!_dialogSession.TryBegin(out request)) return ContentDialogResult.None;

        try
        {
            _accountDialog = dialog;
            var result = await dialog.ShowAsync();
            // If the session was reset or the view model changed while the dialog was open, the
            // result becomes None so callers take no action.
            return _dialogSession.IsCurrent(request) && ReferenceEquals(_viewModel, viewModel)
                ? result
                : ContentDialogResult.None;
        }
        finally
        {
            // After a reset Cleanup has already cleared the field, so only the current request
            // clears it.
            if (_dialogSession.IsCurrent(request))
                _accountDialog = null;
            // Runs even when the request is stale or ShowAsync throws, so the request is always
            // released.
            _dialogSession.End(request);
        }
    }

    /// <summary>
    /// Also runs at the start of Initialize, so every field and control it touches must be safe to
    /// reset when nothing was set up yet.
    /// </summary>
    public void Cleanup()
    {
        // Each handler is removed before its observer is disposed, so no late event can call into
        // the page during teardown.
        if (_billingObserver is not null) _billingObserver.Changed -= ApplyBillingState;
        _billingObserver?.Dispose();
        _billingObserver = null;
        _billingState = null;
        _billingPreparation = null;
        // Clearing the country selection also raises OnBillingCountryChanged, which clears the
        // preparation id again.
        BillingCountryPicker.SelectedItem = null;
        _topUpSession.Reset();
        TopUpPayLink.Visibility = Visibility.Collapsed;
        TopUpPayLink.Tag = null;
        TopUpStatus.IsOpen = false;
        PaymentMethodPicker.IsEnabled = CreateInvoiceButton.IsEnabled = false;
        // The session is reset before the dialog is hidden, so the awaiting ShowAccountDialogAsync
        // sees a stale request and returns None instead of acting on a result.
        _dialogSession.Reset();
        _ticketDetail = null;
        // The field is read and cleared before Hide, so nothing later sees a dialog that is
        // closing.
        var dialog = _accountDialog;
        _accountDialog = null;
        dialog?.Hide();
        if (_observer is not null) _observer.Changed -= OnStateChanged;
        _observer?.Dispose();
        _observer = null;
        // With the view model cleared, every guard and every delayed callback that checks it does
        // nothing.
        _viewModel = null;
        _accountState = null;
        SupportTicketsList.Items.Clear();
        SupportTicketsLoadingRing.IsActive = false;
        SupportTicketsLoadingPanel.Visibility = Visibility.Collapsed;
        SupportTicketsErrorText.Visibility = Visibility.Collapsed;
        SupportTicketsRetryButton.Visibility = Visibility.Collapsed;
        SupportEmptyText.Visibility = Visibility.Collapsed;
        // The support draft, retained logs and submission status are dropped too, so the next
        // Initialize starts with an empty ticket form.
        _supportSubmission.Reset();
    }
}
