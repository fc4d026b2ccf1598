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
using System.Net.Mime;
using MQTTnet.Protocol;
using MQTTnet.Packets;
using System.Windows.Interop;
using System.Security.RightsManagement;
using System.Windows;
using ServerSample.DeviceOn;

namespace ServerSample.DeviceOn
{
    internal class Device
    {
        public Device(string agentId)
        {
            AgentId = agentId;
            Capabilities = new Dictionary<string, string>();
        }

        public string AgentId { get; set; }
        public DeviceContent Info { get; set; }
        public SUSIControl SUSIControl { get; set; }

        public bool AutoReport { get; set; }

        // PluginName, JSON code
        public Dictionary<string, string> Capabilities;

        public bool AddCapability(string capablity)
        {
            bool value = false;
            JObject cap = JObject.Parse(capablity);
            foreach (JProperty property in cap.Children<JProperty>())
            {
                if (property.Name == "SUSIControl")
                {
                    SUSIControl = new SUSIControl(capablity);
                    value = true;
                }
                if (!Capabilities.ContainsKey(property.Name))
                {
                    Capabilities.Add(property.Name, capablity);
                    value = true;
                }
            }
            return value;
        }
        public bool UpdateCapability(string capablity)
        {
            bool value = false;
            JObject cap = JObject.Parse(capablity);
            foreach (JProperty property in cap.Children<JProperty>())
            {
                if ((property.Name == "SUSIControl") && (SUSIControl != null))
                {
                    SUSIControl.Update(capablity);
                    value = true;
                }
            }
            return value;
        }
    }
}
