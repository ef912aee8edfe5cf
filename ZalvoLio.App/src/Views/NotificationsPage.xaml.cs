/*
 * Displays the notifications held by a native view model and keeps the list in sync with its
 * state. Initialize subscribes a JSON state observer, and every state it delivers goes through
 * ApplyState. ApplyState sets the loading, error and empty visuals, and rebuilds the cards only
 * when the serialized item list differs from the last render. The Refresh button, and any caller
 * of Refresh, ask native code to load notifications. Each unread card's mark-as-read button calls
 * native code and stays disabled while its id is in MarkingRead.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.ApplicationModel.Resources;
using ZalvoLio.App.Interop;
using ZalvoLio.App.Interop.Dto;
using ZalvoLio.App.Services;

namespace ZalvoLio.App.Views;

internal sealed partial class NotificationsPage : Page
{
    /// <summary>
    /// Used only to serialize the item list into the change signature that ApplyState compares.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private static readonly ResourceLoader Resources = new();

    /// <summary>
    /// Maps each notification id to its mark-as-read button in the current render. RefreshList
    /// rebuilds it, and ApplyState uses it to restore keyboard focus and to toggle each button's
    /// enabled state.
    /// </summary>
    private readonly Dictionary<string, HyperlinkButton> _markButtons = new();

    private HomeViewModelHandle? _viewModel;
    private JsonFlowObserver<NotificationsState>? _stateObserver;
    private string? _renderedItems;  // serialized item list of the last render

    public NotificationsPage()
    {
        InitializeComponent();
        AutomationProperties.SetName(RefreshButton, Resources.GetString("NotificationsRefreshName"));
        AutomationProperties.SetName(LoadingIndicator, Resources.GetString("NotificationsLoadingName"));
    }

    public void Initialize(HomeViewModelHandle viewModel)
    {
        // Calling Cleanup first means a second Initialize unsubscribes and disposes the earlier
        // observer instead of stacking handlers.
        Cleanup();
        _viewModel = viewModel;
        // The observer receives this page's DispatcherQueue, so ApplyState runs on the UI thread.
        _stateObserver = JsonFlowObserver<NotificationsState>.Create(
            viewModel.Handle, DispatcherQueue, SharedNative.shared_observe_notifications_state);
        _stateObserver.Changed += ApplyState;
    }

    public void Refresh() => LoadNotifications();

    private void OnRefreshClick(object sender, RoutedEventArgs e) => LoadNotifications();

    private void LoadNotifications()
    {
        if (_viewModel is null) return;
        // Nothing is returned here. The loaded items arrive later through the state observer.
        NativeError.CallVoid(() => SharedNative.shared_load_notifications(_viewModel.Handle));
    }

    public void Cleanup()
    {
        // The handler is detached before disposal, so a late notification from the old observer
        // cannot reach ApplyState.
        if (_stateObserver is not null)
            _stateObserver.Changed -= ApplyState;
        _stateObserver?.Dispose();
        _stateObserver = null;
        _viewModel = null;
        // Clearing the signature forces the next ApplyState after a new Initialize to rebuild the
        // list, even if the items match the old ones.
        _renderedItems = null;
        _markButtons.Clear();
        NotificationsList.Items.Clear();
    }

    private void ApplyState(NotificationsState state)
    {
        // A state delivered after Cleanup is ignored.
        if (_viewModel is null) return;

        RefreshButton.IsEnabled = !state.Loading;
        LoadingIndicator.IsActive = state.Loading;
        LoadingIndicator.Visibility = state.Loading ? Visibility.Visible : Visibility.Collapsed;

        ErrorText.Text = state.Error is not null
            ? Resources.GetString("NotificationsLoadFailed") : "";
        ErrorText.Visibility = state.Error is null ? Visibility.Collapsed : Visibility.Visible;

        EmptyText.Visibility = state.ShowEmpty ? Visibility.Visible : Visibility.Collapsed;

        // If only Loading or Error changes, the items serialize to the same string, so the
        // existing cards and their focus are kept untouched.
        var newSignature = JsonSerializer.Serialize(state.Items, JsonOpts);
        if (_renderedItems != newSignature)
        {
            // Focus is remembered only when a mark button from the current map holds keyboard
            // focus. Pointer focus or a stale button is not restored.
            var focused = XamlRoot is null ? null : FocusManager.GetFocusedElement(XamlRoot) as HyperlinkButton;
            string? focusedId = null;
            if (focused is not null && focused.FocusState == FocusState.Keyboard
                && focused.Tag is string tag
                && _markButtons.TryGetValue(tag, out var current)
                && ReferenceEquals(focused, current))
            {
                focusedId = tag;
            }
            _renderedItems = newSignature;
            RefreshList(state.Items);
            if (focusedId is not null)
            {
                // When the focused item has no button after the rebuild, for example because it is
                // now read, keyboard focus moves to RefreshButton rather than being lost.
                UIElement target = _markButtons.TryGetValue(focusedId, out var button) ? button : RefreshButton;
                target.Focus(FocusState.Keyboard);
            }
        }

        // This runs on every state, not only after a rebuild, so a button re-enables once its id
        // leaves MarkingRead.
        foreach (var (id, button) in _markButtons)
            button.IsEnabled = !state.MarkingRead.Contains(id);
    }

    private void RefreshList(List<NotificationItem> notifications)
    {
        _markButtons.Clear();
        NotificationsList.Items.Clear();

        foreach (var notif in notifications)
        {
            // Read notifications are dimmed to 0.7 opacity, and unread ones also get a blue dot
            // and a mark button.
            var card = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, 0, 4),
                Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                BorderThickness = new Thickness(1),
                Opacity = notif.IsUnread ? 1.0 : 0.7,
            };

            var content = new StackPanel { Spacing = 4 };

            // Title row with unread indicator
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            if (notif.IsUnread)
            {
                titleRow.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
                {
                    Width = 8, Height = 8,
                    Fill = new SolidColorBrush(Microsoft.UI.Colors.DodgerBlue),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            titleRow.Children.Add(new TextBlock
            {
                Text = notif.Title ?? Resources.GetString("NotificationsItemTitleFallback"),
                FontWeight = FontWeights.SemiBold,
                FontSize = 14
            });
            content.Children.Add(titleRow);

            if (!string.IsNullOrEmpty(notif.Body))
            {
                var bodyText = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                    Opacity = 0.8
                };
                // The body is split into the text before a link, an optional Uri and the text
                // after it. Without a link, only the before and after runs are added.
                var (before, linkUri, after) = NotificationPresentation.ConfirmationLink(notif.Body);
                bodyText.Inlines.Add(new Run { Text = before });
                if (linkUri is { } uri)
                {
                    var hyperlink = new Hyperlink { NavigateUri = uri };
                    // The link text shows the Uri's AbsoluteUri rather than the raw text from the
                    // body.
                    hyperlink.Inlines.Add(new Run { Text = uri.AbsoluteUri });
                    bodyText.Inlines.Add(hyperlink);
                }
                bodyText.Inlines.Add(new Run { Text = after });
                content.Children.Add(bodyText);
            }

            var footerRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12
            };
            if (!string.IsNullOrEmpty(notif.CreatedAt))
            {
                // The timestamp is formatted in the current culture and the local time zone.
                var ts = NotificationPresentation.FormatTimestamp(
                    notif.CreatedAt, System.Globalization.CultureInfo.CurrentCulture, TimeZoneInfo.Local);
                footerRow.Children.Add(new TextBlock
                {
                    Text = ts,
                    FontSize = 11,
                    Opacity = 0.5
                });
            }
            if (notif.IsUnread)
            {
                var markBtn = new HyperlinkButton
                {
                    Content = Resources.GetString("NotificationsMarkAsRead"),
                    FontSize = 11,
                    Tag = notif.Id
                };
                // The id is copied into a local so each click handler sends its own notification's
                // id.
                var notifId = notif.Id;
                markBtn.Click += (s, e) =>
                {
                    // The view model is checked again at click time because the button can outlive
                    // a Cleanup call.
                    if (_viewModel is not null)
                        NativeError.CallVoid(() => SharedNative.shared_mark_notification_read(_viewModel.Handle, notifId));
                };
                // Assignment by index means that when two items share an id, only the last one's
                // button stays in the map.
                _markButtons[notifId] = markBtn;
                footerRow.Children.Add(markBtn);
            }
            content.Children.Add(footerRow);

            card.Child = content;
            NotificationsList.Items.Add(card);
        }
    }
}
