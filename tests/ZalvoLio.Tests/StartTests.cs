using ZalvoLio.App;
using Xunit;

namespace ZalvoLio.Tests;

/// <summary>
/// Job 10: a self-test mode of the app's exe run through Main's table. The leak mode measures the
/// process's memory, so nothing else runs beside it.
/// </summary>
[CollectionDefinition(nameof(StartTests), DisableParallelization = true)]
[Collection(nameof(StartTests))]
public class StartTests
{
    [Fact]
    public void FlowBridgeLeakModeRunsToItsResultHere() =>
        Assert.Equal(0, Program.SelectMode(["--flow-bridge-leak-test"])!());
}
