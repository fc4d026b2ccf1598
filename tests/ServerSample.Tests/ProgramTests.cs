using DeviceAgent;
using MQTTnet;
using ServerSample.DeviceOn;
using ServerSample.MQTT;
using System;
using System.Threading.Tasks;
using Xunit;

namespace ServerSample.Tests
{
    /// <summary>
    /// The program's broker started as App starts it, a DeviceOnServer created as MainWindow creates
    /// it, and the stand-in agent as the device. One broker holds port 1883 and DeviceOnServer has a
    /// fixed client id, so every test that needs them shares this one fixture.
    /// </summary>
    public class ProgramFixture : IAsyncLifetime
    {
        public const string AgentId = "agent-1";
        internal MyBroker Broker = null!;
        internal DeviceOnServer Server = null!;
        public Agent Agent = null!;
        /// <summary>
        /// Looked up afresh on each read, so it stays null until the server has listed agent-1.
        /// </summary>
        internal Device? Device => Server.Devices.Find(x => x.AgentId == AgentId);

        public async Task InitializeAsync()
        {
            Broker = new MyBroker();
            await Broker.StartServer();
            using IMqttClient probe = new MqttClientFactory().CreateMqttClient();
            // Fails the fixture at once if the broker refuses the program's credentials; the probe
            // then pings the server below.
            await probe.ConnectAsync(Options("<password>"));

            Server = new DeviceOnServer();
            // DeviceOnServer subscribes in the background: it is ready once a message reaches it.
            bool subscribed = false;
            EventHandler<EventArgs> onRegister = (s, e) => subscribed = true;
            Server.DeviceRegisterEventOccurred += onRegister;
            // Every 100 ms, for up to 10 s, a willmessage from a made-up agent is sent until the
            // server raises its register event; if none comes by the deadline, the loop just ends
            // and setup goes on.
            for (DateTime deadline = DateTime.Now.AddSeconds(10); !subscribed && DateTime.Now < deadline; await Task.Delay(100))
            {
                await probe.PublishStringAsync("/wisepaas/device/probe/willmessage", @"{""content"":{""Status"":0}}");
            }
            Server.DeviceRegisterEventOccurred -= onRegister;

            Agent = new Agent(AgentId);
            await Agent.StartAsync();
            // InitializeAsync returns only once the server has listed agent-1 and filled its
            // SUSIControl from the agent's answers, so each test starts with a full device.
            Assert.True(await Until(() => Device?.SUSIControl != null));
        }

        public async Task DisposeAsync()
        {
            // The agent goes first so that its closing willmessage still has a broker to pass
            // through.
            await Agent.StopAsync();
            Broker.StopServer();
        }

        /// <summary>
        /// The user name is fixed and only the password is a parameter, which lets a test log in
        /// with a wrong one.
        /// </summary>
        public static MqttClientOptions Options(string password) =>
            new MqttClientOptionsBuilder().WithCredentials("admin", password).WithTcpServer("localhost").Build();

        /// <summary>
        /// Polls every 50 ms for up to 10 s and checks once more after the deadline, so a condition
        /// met during the last delay still counts. It returns false instead of throwing, leaving
        /// the report to the caller's Assert.True.
        /// </summary>
        public static async Task<bool> Until(Func<bool> condition)
        {
            for (DateTime deadline = DateTime.Now.AddSeconds(10); DateTime.Now < deadline; await Task.Delay(50))
            {
                if (condition()) return true;
            }
            return condition();
        }
    }

    /// <summary>
    /// Classes marked [Collection("Program")] share one ProgramFixture, and xunit runs them one
    /// after another.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture> { }

    [Collection("Program")]
    public class ProgramTests
    {
        const string AgentId = ProgramFixture.AgentId;
        readonly ProgramFixture fixture;
        internal DeviceOnServer Server => fixture.Server;

        public ProgramTests(ProgramFixture fixture) => this.fixture = fixture;

        [Fact]
        public async Task BrokerAcceptsOnlyTheProgramsPassword()
        {
            using IMqttClient client = new MqttClientFactory().CreateMqttClient();
            Assert.Equal(MqttClientConnectResultCode.Success, (await client.ConnectAsync(ProgramFixture.Options("<password>"))).ResultCode);

            using IMqttClient intruder = new MqttClientFactory().CreateMqttClient();
            Assert.Equal(MqttClientConnectResultCode.BadUserNameOrPassword, (await intruder.ConnectAsync(ProgramFixture.Options("wrong"))).ResultCode);
            Assert.False(intruder.IsConnected);
        }

        [Fact]
        public async Task BrokerStartFailsToItsCallerWhenThePortIsTaken()
        {
            // The fixture's broker already holds the port, so starting a second one must throw to
            // this caller.
            await Assert.ThrowsAnyAsync<Exception>(() => new MyBroker().StartServer());
        }

        [Fact]
        public async Task DeviceIsListedWhileItsAgentRuns()
        {
            bool raised = false;
            EventHandler<EventArgs> onRegister = (s, e) => raised = true;
            Server.DeviceRegisterEventOccurred += onRegister;
            try
            {
                var agent = new Agent("agent-2");
                await agent.StartAsync();
                Assert.True(await ProgramFixture.Until(() => raised && Server.Devices.Exists(x => x.AgentId == "agent-2")));
                // Hostname, SN and Status 1 come from the Info section of the agent's device.json,
                // which the agent sends when it registers.
                DeviceContent info = Server.Devices.Find(x => x.AgentId == "agent-2")!.Info;
                Assert.Equal("stand-in-device", info.Hostname);
                Assert.Equal("SN0001", info.SN);
                Assert.Equal(1, info.Status);

                // StopAsync publishes a willmessage with Status 0, which must take the device off
                // the list.
                await agent.StopAsync();
                Assert.True(await ProgramFixture.Until(() => !Server.Devices.Exists(x => x.AgentId == "agent-2")));
            }
            finally
            {
                Server.DeviceRegisterEventOccurred -= onRegister;
            }
        }

        [Fact]
        public async Task CapabilityFillsTheDevicesSections()
        {
            Device device = fixture.Device!;
            // Clearing it means the non-null check below can only pass once a new capability
            // answer has filled it.
            device.SUSIControl = null!;
            bool added = false;
            EventHandler<EventArgs> onAdded = (s, e) => added = true;
            Server.PluginAddedEventOccurred += onAdded;
            try
            {
                Assert.True(Server.GetCapability(AgentId));
                Assert.True(await ProgramFixture.Until(() => added && device.SUSIControl != null));
            }
            finally
            {
                Server.PluginAddedEventOccurred -= onAdded;
            }

            SUSIControl susi = device.SUSIControl;
            Assert.Equal(new[] { "SDRAM0", "SDRAM1" }, susi.SDRAM.sdrams.Keys);
            Assert.Equal(new[] { "GPU0", "GPU1" }, susi.GPUInfo.gpus.Keys);
            Assert.Equal(new[] { "GPIO00", "GPIO01", "GPIO02" }, susi.GPIO.gpios.Keys);
            Assert.NotNull(susi.HardwareMonitor.Voltage);
            Assert.NotNull(susi.HardwareMonitor.Temperature);
            Assert.NotNull(susi.HardwareMonitor.FanSpeed);
            Assert.Equal("SB-100", susi.PlatformInformation.FindSensor("Board name").sv);
            Assert.False(Server.GetCapability("nobody"));
        }

        [Fact]
        public async Task AutoReportCarriesChangesUntilStopped()
        {
            Sensor Cpu() => fixture.Device!.SUSIControl.HardwareMonitor.Temperature.FindSensor("CPU");

            // The agent answers a set with only a status, and the final check shows the local
            // model keeps its old value while no reports run. So 70 arriving here proves that a 1
            // s auto-report carried it.
            Assert.True(Server.StartAutoReport(AgentId, "SUSIControl", 1));
            Assert.True(await Server.SetSensorData(AgentId, "SUSIControl", "Hardware Monitor/Temperature/CPU", Valuetype.Numerical, "70"));
            Assert.True(await ProgramFixture.Until(() => Cpu().v == 70));

            Assert.True(Server.StopAutoReport(AgentId, "SUSIControl"));
            Assert.True(await Server.SetSensorData(AgentId, "SUSIControl", "Hardware Monitor/Temperature/CPU", Valuetype.Numerical, "80"));
            // 2.5 s covers two 1 s intervals, so a report still running would have brought in 80.
            await Task.Delay(2500);
            Assert.Equal(70, Cpu().v);
        }

        [Fact]
        public async Task GetReadsAPinsDirectionAndLevel()
        {
            Assert.Equal("true", await Server.GetSensorData(AgentId, "SUSIControl", "GPIO/GPIO00/Dir"));
            Assert.Equal("false", await Server.GetSensorData(AgentId, "SUSIControl", "GPIO/GPIO00/Level"));

            // Two reads in flight at once each get their own answer.
            string?[] both = await Task.WhenAll(Server.GetSensorData(AgentId, "SUSIControl", "GPIO/GPIO00/Dir"), Server.GetSensorData(AgentId, "SUSIControl", "GPIO/GPIO00/Level"));
            Assert.Equal(new[] { "true", "false" }, both);
        }

        [Fact]
        public async Task SetChangesAPinsDirectionAndLevel()
        {
            Assert.True(await Server.SetSensorData(AgentId, "SUSIControl", "GPIO/GPIO02/Dir", Valuetype.Boolean, "true"));
            Assert.Equal("true", await Server.GetSensorData(AgentId, "SUSIControl", "GPIO/GPIO02/Dir"));
            Assert.True(await Server.SetSensorData(AgentId, "SUSIControl", "GPIO/GPIO02/Level", Valuetype.Boolean, "true"));
            Assert.Equal("true", await Server.GetSensorData(AgentId, "SUSIControl", "GPIO/GPIO02/Level"));

            // The agent answers "Not Found" for a pin it does not have, and the set must then
            // report false.
            Assert.False(await Server.SetSensorData(AgentId, "SUSIControl", "GPIO/GPIO99/Level", Valuetype.Boolean, "true"));
        }

        [Fact]
        public void ParseTopicTakesAgentIdAndTargetFromFiveParts()
        {
            string agentid = "", target = "";

            // Split on '/', this topic gives five parts, the first one empty. An extra level makes
            // six parts and a missing "device" makes four, and both are refused.
            Assert.True(Server.ParseTopic("/wisepaas/device/agent1/agentinfoack", ref agentid, ref target));
            Assert.Equal("agent1", agentid);
            Assert.Equal("agentinfoack", target);
            Assert.False(Server.ParseTopic("/wisepaas/device/agent1/agentinfoack/extra", ref agentid, ref target));
            Assert.False(Server.ParseTopic("/wisepaas/agent1/agentinfoack", ref agentid, ref target));
        }
    }
}
