using TaskbarDock.AppIntegration;
using Xunit;

namespace TaskbarDock.Tests
{
    public class HookInterfaceTests
    {
        [Fact]
        public void StartThenStopReportSuccess()
        {
            Assert.True(HookInterface.Start(false));
            Assert.True(HookInterface.Stop());
            // The library answers that nothing is left to stop, so it was loaded, not skipped.
            Assert.False(HookInterface.Stop());
        }
    }
}
