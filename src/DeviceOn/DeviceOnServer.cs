/*
 * Acts as the server side of an agent protocol over MQTT. It connects as a client to a local
 * broker, subscribes to acknowledgement and will topics from any agent, and keeps a list of
 * registered devices. Incoming messages are split by topic into agent id and message kind, then
 * routed to registration, capability handling or result matching. Requests are built as
 * SecureHeader JSON and published to the agent's action request topic without awaiting the
 * publish. Get and set sensor calls tag each request with a fresh session id and await the
 * matching reply through PacketWait, which the receive path completes when a 524 or 526
 * acknowledgement arrives.
 */
using MQTTnet.Internal;
using MQTTnet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Windows.Media;
using static System.Net.Mime.MediaTypeNames;
using Color = System.Windows.Media.Color;
using MQTTnet.Adapter;
using MQTTnet.Formatter;
using System.Text;
using System;
using System.Net.Mime;
using MQTTnet.Protocol;
using MQTTnet.Packets;
using System.Windows.Interop;
using System.Security.RightsManagement;
using System.Windows;
using System.Diagnostics;
using System.Text.RegularExpressions;
using ServerSample.DeviceOn;
using System.Threading.Tasks;

namespace ServerSample.DeviceOn
{
    internal class DeviceOnServer
    {
        /// <summary>
        /// {0} is filled with the agent id, e.g. agent abc gives
        /// /wisepaas/device/abc/agentactionreq.
        /// </summary>
        private String AgentActionReqTopic = "/wisepaas/device/{0}/agentactionreq";

        public event EventHandler<EventArgs> DeviceRegisterEventOccurred;
        private IMqttClient client;
        /// <summary>
        /// Shared by the sensor request methods, which register a session id and wait, and by
        /// ParseAgentActionAck, which completes that wait when the reply carrying the id arrives.
        /// </summary>
        private PacketWait packetWait;

        public event EventHandler<EventArgs> PluginAddedEventOccurred;

        /// <summary>
        /// Entries are added and removed only by DeviceRegister; the request methods look devices
        /// up here and return early when the agent id is absent.
        /// </summary>
        public List<Device> Devices { get; set; }

        public DeviceOnServer()
        {
            Devices = new List<Device>();
            var factory = new MqttClientFactory();
            this.client = factory.CreateMqttClient();
            string clientId = "deviceonServer";
            string server = "localhost";
            string user = "admin";
            string pass = "<password>";

            // Only the host is given, so the library's default port applies.
            var options = new MqttClientOptionsBuilder().WithClientId(clientId).WithCredentials(user, pass).WithTcpServer(server).Build();

            // Handlers are attached before connecting so the connected event, which sets up the
            // subscriptions, is not missed.
            client.ConnectedAsync += Client_ConnectedAsync;
            client.DisconnectedAsync += Client_DisconnectedAsync;
            client.ApplicationMessageReceivedAsync += Client_ApplicationMessageReceivedAsync;
            packetWait = new PacketWait();
            // The connect task is not awaited, so the constructor returns before a connection
            // exists; until it does, Client_PublishMessage returns false without sending.
            client.ConnectAsync(options);
        }
        ~DeviceOnServer()
        {
            client.Dispose();
        }
        private Task Client_ConnectedAsync(MqttClientConnectedEventArgs e)
        {
            Trace.WriteLine($" TimeStamp: {DateTime.Now} -- Message: Client Connected");
            // The two + wildcards match the middle topic levels, so acknowledgements from any
            // agent arrive, e.g. /wisepaas/device/abc/agentinfoack.
            var mqttSubscribeOptions = new MqttClientFactory().CreateSubscribeOptionsBuilder()
            .WithTopicFilter(new MqttTopicFilter { Topic = "/wisepaas/+/+/agentinfoack" })
            .WithTopicFilter(new MqttTopicFilter { Topic = "/wisepaas/+/+/willmessage" })
            .WithTopicFilter(new MqttTopicFilter { Topic = "/wisepaas/+/+/agentactionack" })
            .WithTopicFilter(new MqttTopicFilter { Topic = "/wisepaas/+/+/devinfoack" })
            .WithTopicFilter(new MqttTopicFilter { Topic = "/wisepaas/+/+/notifyack" })
            .Build();

            // Because subscribing happens in the connected handler, it runs each time a connection
            // is made; the subscribe task is not awaited.
            this.client.SubscribeAsync(mqttSubscribeOptions);
            return Task.CompletedTask;
        }


        private Task Client_DisconnectedAsync(MqttClientDisconnectedEventArgs e)
        {
            Trace.WriteLine($" TimeStamp: {DateTime.Now} -- Message: Client Disconnected");
            return Task.CompletedTask;
        }

        private Task Client_ApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs arg)
        {
            // A message without a payload yields null, which is still passed on to ParseMQTTMsg.
            string payload = arg.ApplicationMessage?.Payload == null ? null : Encoding.UTF8.GetString(arg.ApplicationMessage.Payload);
            Trace.WriteLine($" TimeStamp: {DateTime.Now} -- Message: ClientId = {arg.ClientId}, Topic = {arg.ApplicationMessage?.Topic}, Payload = {payload}, QoS = {arg.ApplicationMessage?.QualityOfServiceLevel}, Retain-Flag = {arg.ApplicationMessage?.Retain}");
            ParseMQTTMsg(arg.ApplicationMessage?.Topic, payload);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns false without sending when the client is not connected; otherwise it returns the
        /// IsSuccess flag of the publish result.
        /// </summary>
        private async Task<bool> Client_PublishMessage(String topic, String message)
        {
            bool published = false;
            var message2Send = new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(message).Build();

            if (this.client.IsConnected)
            {
                published = (await this.client.PublishAsync(message2Send)).IsSuccess;
            }
            return published;
        }

        /// <summary>
        /// Splits on '/' and needs exactly five parts; because the topics start with '/', the first
        /// part is empty. For /wisepaas/device/abc/agentinfoack the parts are empty, wisepaas,
        /// device, abc and agentinfoack, so agentid is abc and target is agentinfoack.
        /// </summary>
        public bool ParseTopic(string input, ref string agentid, ref string target)
        {
            string[] parts = input.Split('/');

            if (parts.Length != 5)
            {
                return false;
            }

            agentid = parts[3];
            target = parts[4];

            Trace.WriteLine("ID: " + agentid);
            Trace.WriteLine("Topic: " + target);
            return true;
        }

        /// <summary>
        /// Topics of the wrong shape and unknown targets are dropped without further handling.
        /// </summary>
        private void ParseMQTTMsg(string topic, string msg)
        {
            string agentid = "", target = "";
            Trace.WriteLine("DeviceOn: " + topic + " " + msg);
            if (ParseTopic(topic, ref agentid, ref target))
            {
                switch (target)
                {
                    case "agentinfoack":
                        DeviceRegister(agentid, msg);
                        break;
                    // A will message takes the same registration path; its Status decides whether
                    // the device is kept or removed.
                    case "willmessage":
                        Trace.WriteLine("Agent lost connection: " + agentid);
                        DeviceRegister(agentid, msg);
                        break;
                    case "agentactionack":
                        ParseAgentActionAck(agentid, msg);
                        break;
                    case "devinfoack":
                        ParseDevInfoAck(agentid, msg);
                        break;
                    // notifyack is subscribed to but has no handling.
                    case "notifyack":
                        break;
                }
            }
        }

        protected virtual void OnDeviceRegisterEventOccurred()
        {
            DeviceRegisterEventOccurred?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnPluginAddedEventOccurred()
        {
            PluginAddedEventOccurred?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Compares ids with ordinal string equality and stops at the first match.
        /// </summary>
        private bool DoesDeviceExist(string agentid)
        {
            foreach (Device device in Devices)
            {
                if (device.AgentId == agentid)
                {
                    return true;
                }
            }
            return false;
        }
        private void ParseAgentActionAck(string agentid, string msg)
        {
            Header header = JsonConvert.DeserializeObject<Header>(msg);
            switch (header.commCmd)
            {
                // Data Report
                case 524:
                    // PacketWait completes only a wait whose session id appears in the payload, so
                    // replies with an unknown or timed-out session change nothing.
                    packetWait.CheckSetResult(msg);
                    break;
                // Set  Get
                case 526:
                    packetWait.CheckSetResult(msg);
                    break;
                // Get capability
                case 2052:
                    {
                        // Capability replies for agents not in Devices are dropped. The event
                        // fires only when AddCapability reports a new plugin name or a SUSIControl
                        // entry.
                        Device device = Devices.Find(x => x.AgentId == agentid);
                        if (device == null) return;
                        // header.content is serialized back to JSON text because Device parses
                        // capabilities with JObject.
                        if (device.AddCapability(JsonConvert.SerializeObject(header.content)))
                        {
                            OnPluginAddedEventOccurred();
                        }
                    }
                    break;
            }
        }

        private void ParseDevInfoAck(string agentid, string msg)
        {
            Header header = JsonConvert.DeserializeObject<Header>(msg);
            switch (header.commCmd)
            {
                // Get capability
                case 2055:
                    {
                        // Only devices already known are updated; the result of UpdateCapability
                        // is not used and no event is raised.
                        Device device = Devices.Find(x => x.AgentId == agentid);
                        if (device == null) return;
                        device.UpdateCapability(JsonConvert.SerializeObject(header.content));
                    }
                    break;
            }
        }

        private void DeviceRegister(string agentid, string msg)
        {
            // A content Status of 1 adds the device; any other Status, including a missing content
            // object, removes it. An id already in the list is not added again, so its stored Info
            // stays the first one reported.
            DeviceInfo deviceinfo = JsonConvert.DeserializeObject<DeviceInfo>(msg);
            // Add device if not exist
            if (deviceinfo.content?.Status == 1)
            {
                if (!DoesDeviceExist(agentid))
                {
                    Device device = new Device(agentid)
                    {
                        Info = deviceinfo.content

                    };
                    // Added before GetCapability, which looks the device up and would otherwise
                    // return false without sending.
                    Devices.Add(device);
                    // Get Plugin
                    this.GetCapability(agentid);
                }
            }
            else
            {
                // When the id is unknown, Find returns null and Remove finds nothing, leaving the
                // list unchanged.
                Device device = Devices.Find(x => x.AgentId == agentid);
                Devices.Remove(device);
            }
            // Raised after additions, removals and repeat registrations alike.
            OnDeviceRegisterEventOccurred();
            Trace.WriteLine("Device Registered: " + agentid + " " + deviceinfo.content?.Status);
        }
        /// <summary>
        /// Sends command 2051 through the general handler; ParseAgentActionAck treats command 2052
        /// replies as capability lists. Returns true once the publish is started, not when it
        /// succeeds.
        /// </summary>
        public bool GetCapability(string agentid)
        {
            Device device = Devices.Find(x => x.AgentId == agentid);
            if (device == null) return false;
            var topic = String.Format(AgentActionReqTopic, agentid);

            var msg = new SecureHeader()
            {
                agentID = agentid,
                handlerName = "general",
                commCmd = 2051
            };
            _ = this.Client_PublishMessage(topic, JsonConvert.SerializeObject(msg));
            return true;
        }
        /// <summary>
        /// Only plugins already recorded in Capabilities are accepted. For plugin P and interval 5
        /// the content is {"autoUploadIntervalSec":5,"requestItems":{"P":{"e":[{"n":"P"}]}}}.
        /// </summary>
        public bool StartAutoReport(string agentid, string pluginname, int interval)
        {
            Device dev = Devices.Find(x => x.AgentId == agentid);
            if (dev == null) return false;
            if (!dev.Capabilities.ContainsKey(pluginname)) return false;
            var topic = String.Format(AgentActionReqTopic, agentid);
            var msg = new SecureHeader()
            {
                agentID = agentid,
                handlerName = "general",
                commCmd = 2053,

            };
            string json_content = "{\"autoUploadIntervalSec\":" + interval.ToString() + ",\"requestItems\":{\"" + pluginname + "\":{\"e\":[{\"n\":\"" + pluginname + "\"}]}}}";
            // Parsed back into an object so it serializes as nested JSON inside the header rather
            // than as a quoted string.
            msg.content = JsonConvert.DeserializeObject(json_content);

            _ = this.Client_PublishMessage(topic, JsonConvert.SerializeObject(msg));
            return true;
        }
        /// <summary>
        /// Same request shape as StartAutoReport but with command 2056 and no interval field.
        /// </summary>
        public bool StopAutoReport(string agentid, string pluginname)
        {
            Device dev = Devices.Find(x => x.AgentId == agentid);
            if (dev == null) return false;
            if (!dev.Capabilities.ContainsKey(pluginname)) return false;
            var topic = String.Format(AgentActionReqTopic, agentid);
            var msg = new SecureHeader()
            {
                agentID = agentid,
                handlerName = "general",
                commCmd = 2056,

            };
            string json_content = "{\"requestItems\":{\"" + pluginname + "\":{\"e\":[{\"n\":\"" + pluginname + "\"}]}}}";
            msg.content = JsonConvert.DeserializeObject(json_content);

            _ = this.Client_PublishMessage(topic, JsonConvert.SerializeObject(msg));
            return true;
        }

        /// <summary>
        /// Returns true only when a reply with the same session id arrives within 10 seconds and
        /// its extracted value is exactly Success; unknown device or plugin, timeout and any other
        /// status give false.
        /// </summary>
        public async Task<bool> SetSensorData(string agentid, string pluginname, string sensorpath, Valuetype type, string value)
        {
            Device dev = Devices.Find(x => x.AgentId == agentid);
            if (dev == null) return false;
            if (!dev.Capabilities.ContainsKey(pluginname)) return false;
            // Format N gives 32 hex digits without hyphens; PacketWait matches replies by the
            // sessionID field in their payload.
            string uuidString = Guid.NewGuid().ToString("N");

            var topic = String.Format(AgentActionReqTopic, agentid);
            var msg = new SecureHeader()
            {
                agentID = agentid,
                handlerName = pluginname,
                commCmd = 525,

            };

            string sensorfullpath = pluginname + "/" + sensorpath;
            // Setup value according type
            string json_content;
            // Strings are quoted into sv, while booleans and numbers go unquoted into bv or v, so
            // value must already be valid JSON text for those types. For plugin P, path a/b, type
            // Numerical and value 3 the content becomes {"sessionID":"...","sensorIDList":{"e":
            // [{"n":"P/a/b","v":3}]}}.
            switch (type)
            {
                case Valuetype.String:
                    json_content = "\"sv\":\"" + value + "\"";
                    break;
                case Valuetype.Boolean:
                    json_content = "\"bv\":" + value;
                    break;
                default:
                    json_content = "\"v\":" + value;
                    break;
            }
            json_content = "{\"sessionID\":\""
                + uuidString
                + "\",\"sensorIDList\":{\"e\": [{\"n\":\""
                + sensorfullpath
                + "\","
                + json_content
                + "}]}}";
            msg.content = JsonConvert.DeserializeObject(json_content);

            _ = this.Client_PublishMessage(topic, JsonConvert.SerializeObject(msg));
            // On timeout PacketWait drops the registration and returns null.
            string result = await packetWait.WaitForMqttMessageWithTimeout(uuidString, TimeSpan.FromSeconds(10));
            if (result != null)
            {
                string status = ExtractValue(result);
                if (status != null)
                {
                    if (status == "Success") return true;
                    else
                        Trace.WriteLine("Set Sensor" + sensorfullpath + " result: " + status);
                }
            }
            return false;
        }
        /// <summary>
        /// Returns the first value found in the reply as text, or null when the device or plugin is
        /// unknown, no reply arrives within 10 seconds, or no value pattern matches.
        /// </summary>
        public async Task<string?> GetSensorData(string agentid, string pluginname, string sensorpath)
        {
            string? value = null;
            Device dev = Devices.Find(x => x.AgentId == agentid);
            if (dev == null) return value;
            if (!dev.Capabilities.ContainsKey(pluginname)) return value;
            string uuidString = Guid.NewGuid().ToString("N");

            var topic = String.Format(AgentActionReqTopic, agentid);
            var msg = new SecureHeader()
            {
                agentID = agentid,
                handlerName = pluginname,
                commCmd = 523
            };

            string sensorfullpath = pluginname + "/" + sensorpath;
            string json_content;

            json_content = "{\"sessionID\":\""
                + uuidString
                + "\",\"sensorIDList\":{\"e\": [{\"n\":\""
                + sensorfullpath
                + "\"}]}}";
            msg.content = JsonConvert.DeserializeObject(json_content);

            _ = this.Client_PublishMessage(topic, JsonConvert.SerializeObject(msg));

            string result = await packetWait.WaitForMqttMessageWithTimeout(uuidString, TimeSpan.FromSeconds(10));
            if (result != null)
            {
                value = ExtractValue(result);
                if (value != null)
                {
                    Trace.WriteLine("Get Sensor" + sensorfullpath + " result: " + value);
                }
                return value;
            }
            return value;
        }
        /// <summary>
        /// Tries bv, then v, then sv; the first non-null result wins, so an sv value is read only
        /// when neither other pattern matches.
        /// </summary>
        private static string? ExtractValue(string input)
        {
            string? result = ExtractBoolValue(input);
            result ??= ExtractNumericalValue(input);
            result ??= ExtractStringValue(input);
            return result;
        }
        private static string? ExtractBoolValue(string input)
        {
            // Captures the text after "bv": up to the next comma, e.g. "bv":true,"n" yields true;
            // with no comma after it, nothing matches.
            string pattern = @"""bv"":\s*([^,]+),";

            Match match = Regex.Match(input, pattern);
            if (match.Success)
            {
                // The captured value is in the first capturing group (index 1)
                return match.Groups[1].Value;
            }

            // Return null if the pattern doesn't match
            return null;
        }
        private static string? ExtractNumericalValue(string input)
        {
            // The leading quote keeps "sv": from matching, since there the character before v is
            // s.
            string pattern = @"""v"":\s*([^,]+),";

            Match match = Regex.Match(input, pattern);
            if (match.Success)
            {
                // The captured value is in the first capturing group (index 1)
                return match.Groups[1].Value;
            }

            // Return null if the pattern doesn't match
            return null;
        }
        private static string? ExtractStringValue(string input)
        {
            // Captures the quoted text after "sv": up to the next quote; an empty string does not
            // match because at least one character is required.
            string pattern = @"""sv"":\s*""([^""]+)""";

            Match match = Regex.Match(input, pattern);
            if (match.Success)
            {
                // The captured value is in the first capturing group (index 1)
                return match.Groups[1].Value;
            }

            // Return null if the pattern doesn't match
            return null;

        }
    }
}
