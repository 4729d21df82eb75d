using Xunit;

namespace PeltaLix.Tests
{
    public class SystemInfoTests
    {
        [Fact]
        public void EveryAdapterGuardsItsCallsBeforeInit()
        {
            foreach (ISystemInfo info in new ISystemInfo[] { new SystemInfo1(), new SystemInfo2(), new SystemInfo3() })
            {
                Assert.Throws<SystemInfoException>(() => info.Collect());
                Assert.Throws<SystemInfoException>(() => info.GetCPUName());
                Assert.Equal("<SystemInfo></SystemInfo>", info.GetXML());
                Assert.Equal("0", info.GetXMLVersion());
            }
            Assert.Throws<SystemInfoException>(() => new SystemInfo3().BeginMonitoring(1000));
        }
    }
}
