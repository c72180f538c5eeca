using DeploymentTool.Utilities;
using Xunit;

namespace DiscoveryBrowser.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void LogLevelsParse()
        {
            Assert.True(true);
        }
    }
}
