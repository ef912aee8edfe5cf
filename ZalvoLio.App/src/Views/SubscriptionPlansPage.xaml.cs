/*
 * Builds the subscription plans page from state snapshots pushed by a plans handle, rebuilding the
 * whole panel each time a snapshot is accepted. Initialize creates the handle from a home view
 * model, hooks ApplyState to an observer created with the page's DispatcherQueue, and renders any
 * state already held. Cleanup disposes both and resets the loading flag, so loads only work
 * between Initialize and Cleanup. A foreground load lets the loading placeholder replace the
 * cards, while a background load keeps the current cards until a non-loading state arrives. Static
 * helpers turn status codes, money strings and ISO dates into localized text.
 */
using ZalvoLio.App.Interop;
using ZalvoLio.App.Interop.Dto;
using ZalvoLio.App.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.ApplicationModel.Resources;
using System.Globalization;

namespace ZalvoLio.App.Views;

internal sealed partial class SubscriptionPlansPage : Page
{
    /// <summary>
    /// Shared by every instance; each key is looked up when a card is built, not cached per page.
    /// </summary>
    private static readonly ResourceLoader Strings = new();
    private SubscriptionPlansHandle? _plans;
    private JsonFlowObserver<SubscriptionPlansState>? _observer;
    /// <summary>
    /// Whether a loading snapshot may replace what is on screen. It starts true so the first load
    /// shows the placeholder; LoadPlans sets it per call and Cleanup restores it.
    /// </summary>
    private bool _showLoading = true;
    /// <summary>
    /// Fed every snapshot in ApplyState, including those the render filter then drops.
    /// </summary>
    private readonly PlansReadDiagnostics _diagnostics = new(null);
    /// <summary>
    /// Raised only by the sign-in button on the reauthentication card; the page does no sign-in
    /// itself.
    /// </summary>
    public event Action? ReauthenticateRequested;

    public SubscriptionPlansPage()
    {
        InitializeComponent();
    }

    public void Initialize(HomeViewModelHandle home)
    {
        _plans = SubscriptionPlansHandle.Create(home);
        // Changes arrive through this observer's Changed event; ApplyState is the only handler the
        // page attaches.
        _observer = _plans.ObserveState(DispatcherQueue);
        _observer.Changed += ApplyState;

        // A snapshot already held is rendered at once rather than waiting for the next Changed
        // event; a null state leaves the page empty.
        var current = _plans.GetState();
        if (current is not null)
            ApplyState(current);
    }

    /// <summary>
    /// Foreground load: any loading snapshot that follows replaces the cards with the placeholder.
    /// </summary>
    public void Refresh() { LoadPlans(background: false); }

    public void RefreshInBackground()
    {
        // Does nothing before the page is loaded or before Initialize has created the handle.
        if (!IsLoaded || _plans is null) return;
        var s = _plans.GetState();
        // Also skipped while a load is running or sign-in is needed, so a background tick neither
        // starts a second load nor retries while the reauthentication card is up.
        if (s is null || s.IsLoading || s.RequiresReauthentication) return;
        LoadPlans(background: true);
    }

    private void LoadPlans(bool background)
    {
        if (_plans is null) return;
        // The old flag is kept so a throwing Load leaves the rendering mode as it was; the
        // exception still reaches the caller.
        var prev = _showLoading;
        _showLoading = !background;
        try
        {
            _plans.Load();
        }
        catch
        {
            _showLoading = prev;
            throw;
        }
    }

    /// <summary>
    /// Example: after a background load _showLoading is false, so an IsLoading snapshot is dropped
    /// and the old cards stay; the next non-loading snapshot renders. After a foreground load every
    /// snapshot renders.
    /// </summary>
    private bool ShouldRenderState(SubscriptionPlansState state) => _showLoading || !state.IsLoading;

    public void Cleanup()
    {
        // The observer goes first so no change is delivered to a disposed handle. Nulling both
        // makes a second Cleanup a no-op and makes both refresh methods return until Initialize
        // runs again.
        _observer?.Dispose();
        _observer = null;
        _plans?.Dispose();
        _plans = null;
        _showLoading = true;
    }

    private void ApplyState(SubscriptionPlansState s)
    {
        _diagnostics.Observe(s);
        if (!ShouldRenderState(s)) return;
        // Everything is rebuilt from scratch; no element survives between accepted states.
        PlansRoot.Children.Clear();

        // Reauthentication outranks loading and all other content; SessionExpired only picks which
        // message is shown.
        if (s.RequiresReauthentication)
        {
            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(Body(Strings.GetString(s.SessionExpired ? "PlansSessionExpired" : "PlansReauthenticationRequired")));
            var button = new Button { Content = Strings.GetString("LoginPrimarySignIn") };
            button.Click += (_, _) => ReauthenticateRequested?.Invoke();
            panel.Children.Add(button);
            PlansRoot.Children.Add(Card(panel));
            return;
        }
        if (s.IsLoading)
        {
            PlansRoot.Children.Add(Sub(Strings.GetString("PlansLoading")));
            return;
        }

        PlansRoot.Children.Add(OverviewCard(s));
        // Any value other than true shows the eligibility notice under the overview.
        if (s.PlansEnabled != true)
            PlansRoot.Children.Add(MessageCard(Strings.GetString("PlansEligibilityUnavailable")));

        // The heading and catalog card appear in every non-loading, non-reauthentication state,
        // whatever the catalog state.
        PlansRoot.Children.Add(SectionCaption(Strings.GetString("PlansChooseHeading")));
        PlansRoot.Children.Add(CatalogCard(s));

        // Purchase copy only belongs below the available choices; a billing failure has
        // already been explained by the overview.
        if (s.PurchaseBlockedReason is not null and not "BILLING_UNAVAILABLE")
            PlansRoot.Children.Add(CompareCard(s.PurchaseBlockedReason));
        else if (s.PurchaseBlockedReason is null && s.CatalogState == "ready" && s.Plans.Count > 0)
            PlansRoot.Children.Add(MessageCard(Strings.GetString("PlansPurchaseUnavailable")));
    }

    // ── Cards ──────────────────────────────────────────────────────────────

    /// Wallet balance and subscription recap, presented together.
    private Border OverviewCard(SubscriptionPlansState s)
    {
        // Without a balance the value is a dash; the unknown placeholder is only handed to
        // BalanceDisplay.
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(LabelValueRow(Strings.GetString("PlansBalanceLabel"),
            s.BalanceAvailable ? BalanceDisplay.GetText(s.Balance, Strings.GetString("AccountUnknownPlaceholder")) : "—"));
        // If the subscription has not loaded, neither subscription block is added and only the
        // balance row remains.
        if (s.SubscriptionLoaded)
        {
            if (s.HasCurrentSubscription) AddCurrentSubscription(stack, s);
            else AddNoSubscription(stack, s);
        }
        // Missing either the balance or the subscription adds the billing notice and a refresh
        // button here.
        if (!HasBillingDetails(s))
        {
            stack.Children.Add(Body(Strings.GetString("PlansCompareBilling")));
            stack.Children.Add(RefreshButton());
        }
        return Card(stack);
    }

    private void AddNoSubscription(StackPanel stack, SubscriptionPlansState s)
    {
        stack.Children.Add(Body(Strings.GetString("PlansNoSubscription")));
        // The pay-as-you-go note appears only when a device cost string is present.
        if (!string.IsNullOrEmpty(s.PaygDeviceCost))
            stack.Children.Add(Sub(string.Format(Strings.GetString("PlansPaygNoteFormat"), FormatMoney(s.PaygDeviceCost))));
    }

    private void AddCurrentSubscription(StackPanel stack, SubscriptionPlansState s)
    {
        stack.Children.Add(Title(Strings.GetString(s.CurrentTeamOwned ? "PlansTeamSubscription" : "PlansCurrentHeading")));
        stack.Children.Add(LabelValueRow(Strings.GetString("PlansStatusLabel"), StatusLabel(s.CurrentStatus)));
        // The coverage line needs a positive limit; with 2 covered devices and a limit of 5 it
        // formats those two numbers.
        if (s.CurrentDeviceLimit > 0)
            stack.Children.Add(Sub(string.Format(Strings.GetString("PlansCoveredDevicesFormat"),
                s.CurrentCoveredDeviceCount, s.CurrentDeviceLimit)));
        // The property pattern keeps only a non-null date line.
        if (SubscriptionDateLine(s.CurrentStatus, s.CurrentPeriodEnd, s.CurrentAutoRenew) is { } placeholder)
            stack.Children.Add(Sub(placeholder));
        // An active subscription that is not covering is flagged with the orange warning style.
        if (s.CurrentStatus == "active" && !s.CurrentCoverageActive)
            stack.Children.Add(Sub(Strings.GetString("PlansNotCovering"), warn: true));
        if (s.CurrentTeamOwned)
            stack.Children.Add(Sub(Strings.GetString("PlansTeamManagedNote")));
    }

    private Border CatalogCard(SubscriptionPlansState s)
    {
        var stack = new StackPanel { Spacing = 8 };
        switch (s.CatalogState)
        {
            // The guard sends "ready" with zero plans to the default branch.
            case "ready" when s.Plans.Count > 0:
                foreach (var plan in s.Plans)
                    stack.Children.Add(PlanRow(plan, isCurrent: plan.Slug == s.CurrentPlanSlug));
                break;
            case "empty":
                stack.Children.Add(Body(Strings.GetString("PlansCatalogEmpty")));
                // The refresh button is only offered here when billing details are loaded, because
                // otherwise the overview card already shows one.
                if (HasBillingDetails(s)) stack.Children.Add(RefreshButton());
                break;
            case "error":
                stack.Children.Add(Body(Strings.GetString("PlansCatalogError")));
                if (HasBillingDetails(s)) stack.Children.Add(RefreshButton());
                break;
            default:
                // Ready without plans and "loading" both render as loading.
                stack.Children.Add(Sub(Strings.GetString("PlansLoading")));
                break;
        }
        return Card(stack);
    }

    private StackPanel PlanRow(SubscriptionPlanEntry plan, bool isCurrent)
    {
        var row = new StackPanel { Spacing = 2, Margin = new Thickness(0, 2, 0, 6) };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Plan name first; the current badge, if any, sits beside it on the same line.
        header.Children.Add(new TextBlock { Text = plan.Name, FontWeight = FontWeights.SemiBold });
        if (isCurrent)
        {
            header.Children.Add(new TextBlock
            {
                Text = Strings.GetString("PlansCurrentHeading"),
                FontSize = 12,
                Foreground = new SolidColorBrush(Colors.Green),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        row.Children.Add(header);
        // The device limit bullet is omitted for a limit of zero or less.
        if (plan.DeviceLimit > 0)
            row.Children.Add(Bullet(string.Format(Strings.GetString("PlansDeviceLimitFormat"), plan.DeviceLimit)));
        // Standard benefits are shown uniformly on every card.
        row.Children.Add(Bullet(Strings.GetString("PlansBulletUnlimitedStandard")));
        if (plan.MeteredDataGb > 0)
            row.Children.Add(Bullet(string.Format(Strings.GetString("PlansBulletMeteredDataFormat"), plan.MeteredDataGb)));
        row.Children.Add(Bullet(Strings.GetString("PlansBulletServers")));
        row.Children.Add(Bullet(Strings.GetString("PlansBulletSecure")));
        // The "from" line uses the cheapest parseable monthly equivalent across the plan's terms.
        if (StartingMonthly(plan) is { } start)
            row.Children.Add(Sub(string.Format(Strings.GetString("PlansFromMonthlyFormat"), FormatMoney(start))));
        foreach (var term in plan.Terms)
        {
            row.Children.Add(LabelValueRow(TermLengthLabel(term.Months), FormatMoney(term.Price)));
            // Monthly equivalent and savings lines appear only for multi-month terms, and savings
            // only when the percentage is positive.
            if (term.Months > 1)
            {
                row.Children.Add(Sub(string.Format(Strings.GetString("PlansMonthlyEquivalentFormat"), FormatMoney(term.MonthlyEquivalent))));
                if (term.SavePercent > 0)
                    row.Children.Add(Sub(string.Format(Strings.GetString("PlansSavePercentFormat"), term.SavePercent)));
            }
        }
        return row;
    }

    private Border CompareCard(string reason)
    {
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(Title(Strings.GetString("PlansCompareHeading")));
        stack.Children.Add(Body(CompareReasonText(reason)));
        return Card(stack);
    }

    private Button RefreshButton()
    {
        var button = new Button { Content = Strings.GetString("PlansRefresh") };
        // Buttons from here trigger a foreground load, so the placeholder shows while it runs.
        button.Click += (_, _) => Refresh();
        return button;
    }

    // Both the balance and the subscription have been loaded.
    private static bool HasBillingDetails(SubscriptionPlansState s) => s.BalanceAvailable && s.SubscriptionLoaded;

    // ── Formatting helpers ─────────────────────────────────────────────────

    private static string StatusLabel(string? status) => status switch
    {
        "active" => Strings.GetString("PlansStatusActive"),
        "cancelled" => Strings.GetString("PlansStatusCancelled"),
        "suspended" => Strings.GetString("PlansStatusSuspended"),
        "expired" => Strings.GetString("PlansStatusExpired"),
        _ => Strings.GetString("PlansStatusUnknown"),
    };

    /// <summary>
    /// Any month count of 1 or less, including 0, gets the one-month label.
    /// </summary>
    private static string TermLengthLabel(int months) => months > 1
        ? string.Format(Strings.GetString("PlansTermMonthsFormat"), months)
        : Strings.GetString("PlansTermOneMonth");

    /// Reason-code → description map, with a generic fallback for any other code.
    private static string CompareReasonText(string? reason) => reason switch
    {
        "ACTIVE_NO_QUOTE" => Strings.GetString("PlansCompareActive"),
        "RENEWAL_DUE" => Strings.GetString("PlansCompareRenewalDue"),
        "CANCELLED_ENDS_SOON" => Strings.GetString("PlansCompareCancelled"),
        "SUSPENDED" => Strings.GetString("PlansCompareSuspended"),
        "TEAM_MANAGED" => Strings.GetString("PlansCompareTeam"),
        "ELIGIBILITY_UNAVAILABLE" => Strings.GetString("PlansEligibilityUnavailable"),
        _ => Strings.GetString("PlansCompareBilling"),
    };

    /// Date line under an existing subscription's fields. Without a period end there is none;
    /// cancelled/expired name the end date, active with auto-renew names "Renews on", active
    /// without it shows "Auto-renew off" with the end date, and other statuses render without
    /// a date line.
    private static string? SubscriptionDateLine(string? status, string? periodEnd, bool autoRenew) => status switch
    {
        _ when string.IsNullOrEmpty(periodEnd) => null,
        "cancelled" or "expired" => string.Format(Strings.GetString("PlansEndsOnFormat"), ShortDate(periodEnd)),
        "active" when autoRenew => string.Format(Strings.GetString("PlansRenewsOnFormat"), ShortDate(periodEnd)),
        "active" => Strings.GetString("PlansRenewalOff") + " · " + string.Format(Strings.GetString("PlansEndsOnFormat"), ShortDate(periodEnd)),
        _ => null,
    };

    /// <summary>
    /// Returns the raw string of the lowest monthly equivalent that parses; unparseable terms are
    /// skipped, ties keep the first, and null comes back if none parse. Example: terms "9.99" and
    /// "8.33" give "8.33".
    /// </summary>
    private static string? StartingMonthly(SubscriptionPlanEntry plan)
    {
        (string Equivalent, double Value)? best = null;
        foreach (var term in plan.Terms)
        {
            if (double.TryParse(term.MonthlyEquivalent, NumberStyles.Any, CultureInfo.InvariantCulture, out var value)
                && (best is null || value < best.Value.Value))
            {
                best = (term.MonthlyEquivalent, value);
            }
        }
        return best?.Equivalent;
    }

    /// Presentation-only money display.
    private static string FormatMoney(string? raw)
    {
        // A missing amount shows as zero.
        if (raw is null) return "$0.00";
        // Parsed values are clamped at zero and shown with two decimals: "7.5" gives "$7.50" and
        // "-3" gives "$0.00". Unparseable text is shown after a dollar sign as is.
        if (double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
            return string.Format(CultureInfo.InvariantCulture, "${0:0.00}", Math.Max(value, 0));
        return "$" + raw;
    }

    /// <summary>
    /// Dates without an offset are read as UTC, then shown in the current culture's short local
    /// date. If parsing fails, the first ten characters are shown, which is the date part of an ISO
    /// timestamp, or the whole string if shorter.
    /// </summary>
    private static string ShortDate(string iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date)
            ? date.LocalDateTime.ToString("d", CultureInfo.CurrentCulture)
            : (iso.Length >= 10 ? iso[..10] : iso);

    // ── UI primitives ──────────────────────────────────────────────────────

    private Border Card(UIElement content) => new()
    {
        Style = (Style)Resources["PlanCardStyle"],
        Child = content,
    };

    /// <summary>
    /// A card holding a single wrapped body paragraph.
    /// </summary>
    private Border MessageCard(string text) => Card(Body(text));

    /// <summary>
    /// A check mark styled from the page resources, then dimmed, wrapping text.
    /// </summary>
    private StackPanel Bullet(string text)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 1, 0, 0),
        };
        panel.Children.Add(new TextBlock
        {
            Text = "✓",
            Style = (Style)Resources["PlanBulletCheckStyle"],
        });
        panel.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 12,
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap,
        });
        return panel;
    }

    /// <summary>
    /// The larger top margin separates the catalog heading from the cards above it.
    /// </summary>
    private static TextBlock SectionCaption(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Opacity = 0.5,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 12, 0, 4),
    };

    private static TextBlock Title(string text) => new()
    {
        Text = text,
        FontWeight = FontWeights.SemiBold,
    };

    private static TextBlock Body(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Warnings use full opacity and orange; ordinary sub text is dimmed to 0.7.
    /// </summary>
    private static TextBlock Sub(string text, bool warn = false)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = 12,
            Opacity = warn ? 1 : 0.7,
            TextWrapping = TextWrapping.Wrap,
        };
        if (warn)
            block.Foreground = new SolidColorBrush(Colors.Orange);
        return block;
    }

    /// <summary>
    /// The label takes the star column and the value sits right-aligned in an auto column, so
    /// values line up at the right edge.
    /// </summary>
    private static Grid LabelValueRow(string label, string value)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var labelText = new TextBlock { Text = label, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center };
        var valueText = new TextBlock
        {
            Text = value,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
        };

        Grid.SetColumn(labelText, 0);
        Grid.SetColumn(valueText, 1);
        grid.Children.Add(labelText);
        grid.Children.Add(valueText);
        return grid;
    }
}
