/*
 * Shows a destination choice as a collapsed button that expands into a searchable list containing
 * Auto and the countries from SetEntries. The host pushes data in through SetEntries and
 * SetLoading, and user actions go out through the SelectionChanged, Expanded and ReloadRequested
 * events. Expanding clears the search, and each keystroke rebuilds the list, reusing row buttons
 * keyed by code so that unchanged rows keep their controls. Picking an item, pressing Esc or
 * calling CollapseExternally sets _isExpanded to false and redraws the collapsed button, but only
 * picking an item raises SelectionChanged.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.ApplicationModel.Resources;
using ZalvoLio.App.Util;
using Button = Microsoft.UI.Xaml.Controls.Button;

namespace ZalvoLio.App.Views.Components;

/// <summary>
/// Unified destination selector. Collapsed: a full-width button showing the
/// current choice. Expanded: a search box and a scrollable list (Auto first,
/// then every country; the selected one highlighted).
/// </summary>
public sealed partial class DestinationPicker : UserControl
{
	/// <summary>
	/// Sentinel latency values; any positive value is a measured time in milliseconds. In the
	/// collapsed label, all three sentinels hide the latency text because only values above zero
	/// are shown.
	/// </summary>
	public const long Probing = -2;
	public const long Unreachable = -1;
	public const long NotProbed = 0;

	/// <summary>
	/// This static field hides UserControl.Resources inside the class, which is why UpdateItem
	/// reads XAML styles through base.Resources.
	/// </summary>
	private static readonly ResourceLoader Resources = new();

	public sealed record Entry(string Code, long LatencyMs);

	private string? _selectedCode;
	private bool _isExpanded;
	private bool _isLoading;
	/// <summary>
	/// Rows from the last rebuild, keyed by country code, with "" used for the Auto row.
	/// RebuildExpandedList reuses them so that existing buttons survive filtering.
	/// </summary>
	private Dictionary<string, CountryRow> _visibleRows = new(StringComparer.Ordinal);
	private List<Button> _renderedItems = [];

	public event Action<string?>? SelectionChanged;

	public event Action? Expanded;
	public event Action? ReloadRequested;

	public DestinationPicker()
	{
		InitializeComponent();
		Loaded += (_, _) => RenderCollapsed();
	}

	public void SetLoading(bool isLoading)
	{
		// Repeated calls with the same value do nothing. The feedback is refreshed here only while
		// expanded, because expanding runs RebuildExpandedList, which refreshes it anyway.
		if (_isLoading == isLoading) return;
		_isLoading = isLoading;
		if (_isExpanded) UpdateFeedback();
	}

	/// <summary>Replaces the country list (no Auto row) and
	/// updates the collapsed label.</summary>
	public void SetEntries(IEnumerable<Entry> countries, string? selectedCode)
	{
		_entries = countries.ToList();
		// An empty code is normalised to null, which everywhere in this class means the Auto
		// choice.
		_selectedCode = string.IsNullOrEmpty(selectedCode) ? null : selectedCode;
		if (_isExpanded) RebuildExpandedList();
		else RenderCollapsed();
	}

	private List<Entry> _entries = [];

	/// <summary>Collapses the panel without firing SelectionChanged — for
	/// programmatic collapse from the host (e.g. when the main connection
	/// card is clicked while this picker is expanded).</summary>
	public void CollapseExternally()
	{
		if (!_isExpanded) return;
		_isExpanded = false;
		ApplyExpandedVisibility();
	}

	public bool IsExpanded => _isExpanded;

	private string _searchFilter = "";

	private void RenderCollapsed()
	{
		if (_selectedCode == null)
		{
			CollapsedFlagHost.Content = null;
			CollapsedNameText.Text = Resources.GetString("HomeCountryAutoBestRoute");
			CollapsedLatencyText.Visibility = Visibility.Collapsed;
			return;
		}
		CollapsedFlagHost.Content = BuildFlagVisual(_selectedCode, 20);
		CollapsedNameText.Text = CountryUtil.GetCountryName(_selectedCode);
		// A selected code that is missing from the entries falls back to 0, so no latency is
		// shown.
		var latency = _entries.FirstOrDefault(e => e.Code == _selectedCode)?.LatencyMs ?? 0;
		if (latency > 0)
		{
			CollapsedLatencyText.Text = $"· {latency}ms";
			CollapsedLatencyText.Visibility = Visibility.Visible;
		}
		else
		{
			CollapsedLatencyText.Visibility = Visibility.Collapsed;
		}
	}

	/// <summary>Asset flag image, or a flag-emoji fallback.</summary>
	private static FrameworkElement BuildFlagVisual(string code, double sizeDip)
	{
		var uri = CountryUtil.GetFlagAssetUri(code);
		if (uri != null)
			return new Image
			{
				Source = new BitmapImage(uri),
				Width = sizeDip,
				Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
				VerticalAlignment = VerticalAlignment.Center,
			};
		return new TextBlock
		{
			Text = CountryUtil.GetFlagEmoji(code),
			FontSize = sizeDip,
			VerticalAlignment = VerticalAlignment.Center,
		};
	}

	private void OnExpandClick(object sender, RoutedEventArgs e)
	{
		// The search is reset on every expand, so the Auto row, which is hidden while filtering,
		// is shown again.
		_searchFilter = "";
		SearchBox.Text = "";
		_isExpanded = true;
		ApplyExpandedVisibility();
		RebuildExpandedList();
		Expanded?.Invoke();
		SearchBox.Focus(FocusState.Programmatic);
		// Forces a layout pass so the newly visible panel has a size before StartBringIntoView
		// scrolls to it.
		ExpandedRoot.UpdateLayout();
		EnsureExpandedVisible();
	}

	private void OnExpandedSizeChanged(object sender, SizeChangedEventArgs e) => EnsureExpandedVisible();

	public void EnsureExpandedVisible()
	{
		if (_isExpanded)
			ExpandedRoot.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
	}

	/// <summary>Esc collapses the picker back to the collapsed button. Handled in
	/// the preview phase so it wins over any focused child.</summary>
	private void OnPickerPreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
	{
		if (!_isExpanded || e.Key != Windows.System.VirtualKey.Escape)
			return;
		// Marking the key handled stops it from routing on once it has collapsed the picker.
		e.Handled = true;
		CollapseExternally();
		// The focused element inside the expanded panel is now hidden, so focus moves to the
		// collapsed button.
		CollapsedButton.Focus(FocusState.Programmatic);
	}

	private void OnReloadClick(object sender, RoutedEventArgs e)
	{
		SearchBox.Focus(FocusState.Programmatic);
		ReloadRequested?.Invoke();
	}

	private void ApplyExpandedVisibility()
	{
		CollapsedButton.Visibility = _isExpanded ? Visibility.Collapsed : Visibility.Visible;
		ExpandedRoot.Visibility = _isExpanded ? Visibility.Visible : Visibility.Collapsed;
		if (!_isExpanded)
		{
			RenderCollapsed();
		}
	}

	private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
	{
		// The filter is trimmed, so a query of only spaces behaves like an empty search.
		_searchFilter = SearchBox.Text?.Trim() ?? "";
		RebuildExpandedList();
	}

	private void RebuildExpandedList()
	{
		var items = new List<Button>();
		var rows = new Dictionary<string, CountryRow>(StringComparer.Ordinal);
		if (string.IsNullOrEmpty(_searchFilter))
		{
			// The Auto row appears only when no filter is active and is highlighted when nothing
			// is selected.
			AddItem(null, Resources.GetString("HomeCountryAutoBestRoute"), 0, _selectedCode == null);
		}

		var q = _searchFilter.ToLowerInvariant();
		foreach (var entry in _entries)
		{
			var code = entry.Code ?? "";
			var name = CountryUtil.GetCountryName(code);
			// Matches are case-insensitive substrings of either the code or the localized name.
			// For example, "de" matches code "DE" and any name that contains "de".
			if (q.Length > 0 && !code.ToLowerInvariant().Contains(q) && !name.ToLowerInvariant().Contains(q))
				continue;
			AddItem(code, name, entry.LatencyMs, code == _selectedCode);
		}
		// The assignment happens after the loop because AddItem looks up rows from the previous
		// rebuild in _visibleRows. Rows that are not matched are dropped here.
		_visibleRows = rows;
		// Buttons compare by reference, so ItemsSource is reassigned only when the set or order of
		// reused buttons changes. A keystroke that leaves the same rows visible does not reset the
		// list.
		if (!_renderedItems.SequenceEqual(items))
		{
			_renderedItems = items;
			ItemsHost.ItemsSource = items;
		}
		UpdateFeedback();

		void AddItem(string? code, string name, long latencyMs, bool isSelected)
		{
			var key = code ?? "";
			CountryRow row;
			// A row is built only for a code that was not shown last time. Otherwise the existing
			// button is kept and only its text and styles are refreshed.
			if (!_visibleRows.TryGetValue(key, out row!))
				row = BuildItem(code, name);
			UpdateItem(row, name, latencyMs, isSelected, code == null);
			rows[key] = row;
			items.Add(row.Button);
		}
	}

	private void UpdateFeedback()
	{
		// This check runs separately from the list filter. It decides whether to show the
		// no-results message.
		var hasCountryMatch = _entries.Any(entry =>
			(entry.Code ?? "").Contains(_searchFilter, StringComparison.OrdinalIgnoreCase)
			|| CountryUtil.GetCountryName(entry.Code ?? "").Contains(_searchFilter, StringComparison.OrdinalIgnoreCase));
		// Messages take priority in this order: loading, then no countries, then no search match.
		// For example, while loading with zero entries the loading text wins and the reload button
		// stays hidden.
		var key = _isLoading ? "DestinationPickerLoading"
			: _entries.Count == 0 ? "DestinationPickerUnavailable"
			: _searchFilter.Length > 0 && !hasCountryMatch ? "DestinationPickerNoResults"
			: null;
		FeedbackText.Text = key == null ? "" : Resources.GetString(key);
		FeedbackText.Visibility = key == null ? Visibility.Collapsed : Visibility.Visible;
		ReloadCountriesButton.Visibility = !_isLoading && _entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	private sealed record CountryRow(Button Button, TextBlock Name, TextBlock Latency);

	private CountryRow BuildItem(string? code, string name)
	{
		var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
		if (!string.IsNullOrEmpty(code))
			content.Children.Add(BuildFlagVisual(code, 22));
		var nameText = new TextBlock { Text = name, FontSize = 14, FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["InterFont"], VerticalAlignment = VerticalAlignment.Center };
		var latencyText = new TextBlock { FontSize = 12, FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["InterFont"], VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(8, 0, 0, 0) };
		content.Children.Add(nameText);
		content.Children.Add(latencyText);
		var button = new Button();
		button.BorderThickness = new Thickness(0);
		button.CornerRadius = new CornerRadius(12);
		button.Padding = new Thickness(14, 10, 14, 10);
		button.Margin = new Thickness(0, 2, 0, 2);
		button.HorizontalAlignment = HorizontalAlignment.Stretch;
		button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
		button.Content = content;
		// The Auto row gets the identifier DestinationCountry_Auto because its code is null.
		AutomationProperties.SetAutomationId(button, $"DestinationCountry_{code ?? "Auto"}");
		// The lambda captures the code, so a reused button keeps selecting the same destination.
		button.Click += (_, _) => OnItemSelected(code);
		return new CountryRow(button, nameText, latencyText);
	}

	private void UpdateItem(CountryRow row, string name, long latencyMs, bool isSelected, bool isAuto)
	{
		row.Button.Style = (Microsoft.UI.Xaml.Style)base.Resources[isSelected ? "SelectedCountryButtonStyle" : "CountryButtonStyle"];
		row.Name.Style = (Microsoft.UI.Xaml.Style)base.Resources[isSelected ? "SelectedCountryTextStyle" : "CountryTextStyle"];
		row.Latency.Style = (Microsoft.UI.Xaml.Style)base.Resources[isSelected ? "SelectedCountryTextStyle" : "CountrySecondaryTextStyle"];

		row.Name.Text = name;
		row.Name.FontWeight = isSelected ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal;
		// For example, 42 becomes "42ms", Probing becomes the probing text, and 0 on the Auto row
		// becomes empty. An empty text hides the latency block and leaves the automation name as
		// the bare name.
		var latencyText = latencyMs switch
		{
			Probing => Resources.GetString("HomeDestinationProbing"),
			Unreachable => Resources.GetString("HomeDestinationUnreachable"),
			NotProbed when isAuto => "",
			NotProbed => Resources.GetString("HomeDestinationNotProbed"),
			_ => $"{latencyMs}ms",
		};
		row.Latency.Text = latencyText;
		row.Latency.Visibility = latencyText.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
		AutomationProperties.SetName(row.Button, latencyText.Length == 0 ? name : $"{name}, {latencyText}");
	}

	private void OnItemSelected(string? code)
	{
		// _selectedCode is updated before ApplyExpandedVisibility so that the collapsed label it
		// redraws shows the new choice.
		_selectedCode = code;
		_isExpanded = false;
		ApplyExpandedVisibility();
		CollapsedButton.Focus(FocusState.Programmatic);
		// The event is raised last, once the picker has collapsed and focus has moved, so handlers
		// see the final state. A null argument means Auto.
		SelectionChanged?.Invoke(code);
	}
}
