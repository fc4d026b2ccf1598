/*
 * Holds one remote agent known to the server: its id, the registration content it reported, and
 * the capability JSON it has announced, keyed by each top-level property name. AddCapability
 * records new plugin names and builds a SUSIControl object when that name appears.
 * UpdateCapability only refreshes an existing SUSIControl, so it has effect only after
 * AddCapability has created one.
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

        /// <summary>
        /// Returns true if at least one top-level property was newly recorded or was SUSIControl.
        /// The whole capability string, not just that property, is stored as each name's value. A
        /// name already present keeps its first JSON, but SUSIControl is rebuilt every time it
        /// appears. JObject.Parse throws on text that is not a JSON object.
        /// </summary>
        public bool AddCapability(string capability)
        {
            bool value = false;
            JObject cap = JObject.Parse(capability);
            foreach (JProperty property in cap.Children<JProperty>())
            {
                if (property.Name == "SUSIControl")
                {
                    SUSIControl = new SUSIControl(capability);
                    value = true;
                }
                if (!Capabilities.ContainsKey(property.Name))
                {
                    Capabilities.Add(property.Name, capability);
                    value = true;
                }
            }
            return value;
        }
        /// <summary>
        /// Ignores every property except SUSIControl and returns false when no SUSIControl object
        /// exists yet. Capabilities is never changed here.
        /// </summary>
        public bool UpdateCapability(string capability)
        {
            bool value = false;
            JObject cap = JObject.Parse(capability);
            foreach (JProperty property in cap.Children<JProperty>())
            {
                if ((property.Name == "SUSIControl") && (SUSIControl != null))
                {
                    SUSIControl.Update(capability);
                    value = true;
                }
            }
            return value;
        }
    }
}
