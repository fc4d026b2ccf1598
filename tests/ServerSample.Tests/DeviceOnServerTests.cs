using ServerSample.DeviceOn;
using Xunit;

namespace ServerSample.Tests
{
    public class DeviceOnServerTests
    {
        [Fact]
        public void ParseTopicTakesAgentIdAndTargetFromFiveParts()
        {
            var server = new DeviceOnServer();
            string agentid = "", target = "";

            Assert.True(server.ParseTopic("/wisepaas/device/agent1/agentinfoack", ref agentid, ref target));
            Assert.Equal("agent1", agentid);
            Assert.Equal("agentinfoack", target);
            Assert.False(server.ParseTopic("/wisepaas/device/agent1/agentinfoack/extra", ref agentid, ref target));
            Assert.False(server.ParseTopic("/wisepaas/agent1/agentinfoack", ref agentid, ref target));
        }
    }
}
