using ZalvoLio.App.Services;
using Xunit;

namespace ZalvoLio.Tests;

public class SmokeTests
{
    [Fact]
    public void Loads() => Assert.Equal("[]", FerriteConfigHelper.ExtractUserHealthTags("{}"));
}
