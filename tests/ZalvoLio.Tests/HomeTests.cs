using ZalvoLio.App.Interop;
using ZalvoLio.App.Interop.Dto;
using ZalvoLio.App.Services;
using ZalvoLio.App.Util;
using Xunit;

namespace ZalvoLio.Tests;

/// <summary>Job 4: destinations on Home, probing, the balance line, and the interop they use.</summary>
public class HomeTests
{
    [Fact]
    public void PickingACountryIsSavedAndProbingMeasuresEachDestinationThroughThePlatform()
    {
        using var core = new CoreHarness();
        using var home = core.CreateHome();
        Assert.Equal(["DE", "NL", "US", "JP"], home.GetHomeState().DestinationCountries);

        home.SetDestinationCountry("US");
        home.ProbeAllDestinations();

        var state = home.GetHomeState();
        Assert.Equal("US", state.SelectedDestination);
        Assert.Equal("US", core.Settings["selected_destination"]);
        Assert.Equal(4, core.ProbedOutbounds.Count);
        Assert.All(state.DestinationLatencies.Values, latency => Assert.Equal(42, latency));
        Assert.True(home.SupportsDestinationProbing);
        Assert.Equal("United States", CountryUtil.GetCountryName(state.SelectedDestination));

        // No country is the automatic route: the connection carries every destination.
        home.SetDestinationCountry(null);
        Assert.Null(home.GetHomeState().SelectedDestination);
        var config = NativeString.ReadAndFree(SharedNative.shared_generate_windows_vpn_config(home.Handle))!;
        Assert.Equal(4, FerriteConfigHelper.ExtractUserHealthTags(config).Split(',').Length);
    }

    [Fact]
    public void AFailedCallThrowsWithTheCoresLastError()
    {
        using var core = new CoreHarness();
        using var home = core.CreateHome();
        var error = Assert.Throws<NativeInteropException>(() => home.SetDestinationCountry("XX"));
        Assert.Equal("Unknown destination.", error.Message);
        Assert.Throws<NativeInteropException>(() => home.ConfirmDeviceRegistrationConflict(new DeviceRegistrationConflict()));
    }

    [Fact]
    public void ObservingDeliversTheCurrentStateAndEachChangeUntilCancelled()
    {
        using var core = new CoreHarness();
        using var home = core.CreateHome();
        var seen = new List<string>();
        JsonStringCallback callback = json => seen.Add(NativeString.ReadAndFree(json)!);
        var job = SharedNative.shared_observe_home_state(home.Handle, callback);
        home.SetDestinationCountry("JP");
        SharedNative.shared_cancel_observation(job);
        home.SetDestinationCountry("DE");
        GC.KeepAlive(callback);

        Assert.Equal(2, seen.Count);
        Assert.Contains("\"selectedDestination\":\"JP\"", seen[1]);
    }

    [Fact]
    public void DisposedHandlesAreRejectedBeforeReachingTheCore()
    {
        using var core = new CoreHarness();
        var home = core.CreateHome();
        home.Dispose();
        Assert.Throws<ObjectDisposedException>(() => home.Handle);
        Assert.Throws<NativeInteropException>(() => new HomeViewModelHandle(0));
    }

    [Fact]
    public void RedactionRemovesAddressesAndTokensAndNeverLeaksOnFailure()
    {
        Assert.Equal("user [email] sent Bearer [redacted] ok",
            SharedModule.RedactLogForUpload("user alice@example.com sent Bearer abc.def ok"));
        Assert.Throws<InvalidOperationException>(() => SharedModule.RedactLogForUpload("a\0b"));
        Assert.Equal("windows", SharedModule.GetPlatform());
        Assert.StartsWith("{", SharedModule.CreateWindowsApiBootstrapConfig());
    }

    [Fact]
    public void StrictReadsRejectALengthThatDisagreesWithTheBuffer()
    {
        var text = SharedNative.shared_get_platform();
        Assert.Throws<InvalidOperationException>(() => NativeString.ReadAndFreeStrictUtf8(text, 3));
        Assert.Null(NativeString.ReadAndFree(0));
    }

    [Theory]
    [InlineData("12", "$12.00")]
    [InlineData("-3.5", "-$3.50")]
    [InlineData("abc", "abc")]
    [InlineData(" ", "n/a")]
    public void BalanceIsShownInDollarsWhenItParses(string amount, string expected) =>
        Assert.Equal(expected, BalanceDisplay.GetText(amount, "n/a"));

    [Fact]
    public void HomeStatusFollowsThePlatformStateAndReachability()
    {
        var connected = new HomeState { Reachability = "UNREACHABLE" };
        Assert.Equal("HomeStatusNoServerResponse", connected.GetStatusResource(WindowsVpnState.Connected));
        Assert.Equal("HomeStatusBalanceRestricted", (connected with { BalanceDepleted = true }).GetStatusResource(WindowsVpnState.Connected));
        Assert.Equal("HomeStatusDisconnected", connected.GetStatusResource(WindowsVpnState.Disconnected));
        Assert.Null(connected.GetVisibleError(WindowsVpnState.Connecting, "x"));
        Assert.Equal("x", connected.GetVisibleError(WindowsVpnState.Error, "x"));
    }

    [Fact]
    public void FlagsFallBackToEmojiWithoutPackagedImages()
    {
        Assert.Equal("🇩🇪", CountryUtil.GetFlagEmoji("de"));
        Assert.Null(CountryUtil.GetFlagAssetUri("de"));
        Assert.Equal("ZZ", CountryUtil.GetCountryName("zz"));
    }

    [Fact]
    public void EngineConversionsAreChecked()
    {
        Assert.Throws<OverflowException>(() => FerriteNative.StartProxyJson("{}", 70000, ""));
        Assert.Throws<OverflowException>(() => FerriteNative.Stop(long.MaxValue));
        Assert.Equal(-1, FerriteNative.GetOutboundLatency("outbound-de"));
        Assert.Equal(FerriteNative.SetRouteNonVless, FerriteNative.SetRoute("direct", "de", 1));
    }
}
