// Stand-in for a device's agent, for running and testing the program without a device.
// It registers with the program's broker, answers DeviceOnServer's requests from the tree in
// device.json, which it keeps as its live state, and reports that tree while auto-report is on.
using MQTTnet;
using Newtonsoft.Json.Linq;

namespace DeviceAgent
{
    public class Agent
    {
        private readonly string agentId;
        private readonly IMqttClient client;
        private readonly MqttClientOptions options;
        private readonly JObject device;
        private CancellationTokenSource? report;

        public Agent(string agentId, string host = "localhost", int port = 1883)
        {
            this.agentId = agentId;
            device = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "device.json")));
            client = new MqttClientFactory().CreateMqttClient();
            client.ApplicationMessageReceivedAsync += OnMessage;
            options = new MqttClientOptionsBuilder().WithClientId(agentId).WithCredentials("admin", "<password>")
                .WithTcpServer(host, port).WithWillTopic(Topic("willmessage")).WithWillPayload(Registration(0)).Build();
        }

        public static async Task Main(string[] args)
        {
            var agent = new Agent(args.Length > 0 ? args[0] : "DeviceAgent01", args.Length > 1 ? args[1] : "localhost",
                args.Length > 2 ? int.Parse(args[2]) : 1883);
            await agent.StartAsync();
            Console.WriteLine("Device agent running; press Enter to stop.");
            Console.ReadLine();
            await agent.StopAsync();
        }

        public async Task StartAsync()
        {
            await client.ConnectAsync(options);
            await client.SubscribeAsync(Topic("agentactionreq"));
            await Publish("agentinfoack", Registration(1));
        }

        public async Task StopAsync()
        {
            lock (device) report?.Cancel();
            // A clean disconnect sends no will, so the agent says it is gone itself.
            await Publish("willmessage", Registration(0));
            await client.DisconnectAsync();
        }

        private string Topic(string target) => $"/wisepaas/device/{agentId}/{target}";

        private string Registration(int status)
        {
            var content = (JObject)device["Info"]!.DeepClone();
            content["Status"] = status;
            return Message(0, "general", content);
        }

        private string Message(int commCmd, string handlerName, JToken content) =>
            new JObject { ["agentID"] = agentId, ["handlerName"] = handlerName, ["commCmd"] = commCmd, ["content"] = content }
                .ToString(Newtonsoft.Json.Formatting.None);

        private Task Publish(string target, string payload) =>
            client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(Topic(target)).WithPayload(payload).Build());

        private async Task OnMessage(MqttApplicationMessageReceivedEventArgs arg)
        {
            JObject request = JObject.Parse(arg.ApplicationMessage.ConvertPayloadToString());
            JToken content = request["content"] ?? new JObject();
            string handler = (string?)request["handlerName"] ?? "general";
            string? answer = null;
            lock (device)
            {
                switch ((int?)request["commCmd"])
                {
                    case 2051:
                        answer = Message(2052, handler, Capability());
                        break;
                    case 523:
                        answer = Message(524, handler, Answer(content, Get));
                        break;
                    case 525:
                        answer = Message(526, handler, Answer(content, Set));
                        break;
                    case 2053:
                        StartReport((int?)content["autoUploadIntervalSec"] ?? 1);
                        break;
                    case 2056:
                        report?.Cancel();
                        break;
                }
            }
            if (answer != null) await Publish("agentactionack", answer);
        }

        private JObject Capability() => new JObject { ["SUSIControl"] = device["SUSIControl"]!.DeepClone() };

        private static bool IsValue(string name) => name is "bv" or "v" or "sv";

        // Answers each entry of sensorIDList with what value() makes of its sensor; the value
        // comes before "n", since the program reads the first value member up to a comma.
        private JObject Answer(JToken content, Func<JObject?, JToken, JObject> value)
        {
            var entries = new JArray();
            foreach (JToken entry in content["sensorIDList"]?["e"] ?? new JArray())
            {
                string path = (string?)entry["n"] ?? "";
                JObject answer = value(FindSensor(path), entry);
                answer["n"] = path;
                entries.Add(answer);
            }
            return new JObject { ["sessionID"] = content["sessionID"], ["sensorInfoList"] = new JObject { ["e"] = entries } };
        }

        private static JObject Get(JObject? sensor, JToken entry) =>
            sensor == null ? new JObject { ["sv"] = "Not Found" } : new JObject(sensor.Properties().Where(p => IsValue(p.Name)));

        private static JObject Set(JObject? sensor, JToken entry)
        {
            if (sensor == null) return new JObject { ["sv"] = "Not Found" };
            foreach (JProperty p in ((JObject)entry).Properties().Where(p => IsValue(p.Name))) sensor[p.Name] = p.Value.DeepClone();
            return new JObject { ["sv"] = "Success" };
        }

        // A path such as SUSIControl/GPIO/GPIO00/Dir: groups down the tree, then the sensor of
        // that name in the last group's "e".
        private JObject? FindSensor(string path)
        {
            string[] parts = path.Split('/');
            JToken? group = device;
            foreach (string part in parts[..^1]) group = (group as JObject)?[part];
            return ((group as JObject)?["e"] as JArray)?.OfType<JObject>().FirstOrDefault(s => (string?)s["n"] == parts[^1]);
        }

        private void StartReport(int seconds)
        {
            report?.Cancel();
            var running = report = new CancellationTokenSource();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    await Task.Delay(TimeSpan.FromSeconds(seconds));
                    string message;
                    lock (device)
                    {
                        if (running.IsCancellationRequested) return;
                        message = Message(2055, "SUSIControl", Capability());
                    }
                    await Publish("devinfoack", message);
                }
            });
        }
    }
}
