using ZalvoLio.App;
using Xunit;

namespace ZalvoLio.Tests;

/// <summary>
/// Job 1 and job 10: Main's choice between a command-line mode and the UI. The leak mode measures
/// the process's memory, so nothing else runs beside it.
/// </summary>
[CollectionDefinition(nameof(StartTests), DisableParallelization = true)]
[Collection(nameof(StartTests))]
public class StartTests
{
    [Theory]
    [InlineData("--wintun-create-and-exit")]
    [InlineData("--vpn-connect-test")]
    [InlineData("--route-manager-test")]
    [InlineData("--wintun-adapter-test")]
    [InlineData("--network-hardening-test")]
    [InlineData("--packet-loop-test")]
    [InlineData("--flow-bridge-leak-test")]
    public void EachSelfTestFlagSelectsItsRunner(string flag) =>
        Assert.Same(Program.Modes[flag], Program.SelectMode([flag]));

    [Fact]
    public void WithoutAModeTheUiStartsAndTheQaOptionsAreRead()
    {
        Assert.Null(Program.SelectMode([]));
        Assert.Null(Program.SelectMode(["--flow-capture"]));
        var qa = Program.ReadQaOptions(["--flow-capture", "--cdn-checksum-qa", "abc"]);
        Assert.True(qa.FlowCapture);
        Assert.Equal("abc", qa.CdnChecksumLeg);
        Assert.Null(Program.ReadQaOptions(["--cdn-checksum-qa"]).CdnChecksumLeg);
    }

    [Fact]
    public void FlowBridgeLeakModeRunsToItsResultHere() =>
        Assert.Equal(0, Program.SelectMode(["--flow-bridge-leak-test"])!());
}
