using Xunit;

public class SmokeTests
{
    [Fact]
    public void Builds() { Assert.NotNull(Common.Logging.LogFactory.GetLogger(typeof(SmokeTests))); }
}
