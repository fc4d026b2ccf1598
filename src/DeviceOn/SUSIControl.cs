/*
 * Builds an in-memory model of a device capability report given as JSON text, then refreshes that
 * model from later reports. The SUSIControl constructor parses the text and walks it with
 * WalkNode. The walk stops at the fixed section names, or at any property whose name starts with
 * "x86", and passes that property to a callback. The callback creates a Sensors, SDRAMInfo,
 * HardwareMonitor, GPIO or GPUInfo object for the section. Update runs the same walk but only
 * forwards each section to the existing object's Update, so the constructor must run first and
 * sections absent then stay null and are skipped.
 */
using MQTTnet.Packets;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace ServerSample.DeviceOn
{
    public enum Valuetype
    {
        Numerical = 0,
        String = 1,
        Boolean = 2
    }
    /// <summary>
    /// Holds one Sensors per property whose name starts with "SDRAM", keyed by that property's "bn"
    /// value rather than by the property name.
    /// </summary>
    public class SDRAMInfo
    {
        public Dictionary<string, Sensors> sdrams { get; set; }
        public SDRAMInfo(JToken node)
        {
            // Created before the loop, so the map is empty rather than null when the node has no
            // SDRAM properties, and Update can always read it.
            sdrams = new Dictionary<string, Sensors>();
            foreach (JProperty childprop in node.Children<JProperty>())
            {
                if (childprop.Name.StartsWith("SDRAM"))
                {
                    JToken child = childprop.Value;
                    // A child without a "bn" member makes the indexer return null, and ToString
                    // then throws, which aborts the whole constructor.
                    string bn = child["bn"].ToString();
                    // Both branches build a fresh Sensors, so the last duplicate wins: if "SDRAM1"
                    // and "SDRAM2" both carry the same bn value, the map ends with one entry built
                    // from "SDRAM2".
                    if (!sdrams.ContainsKey(bn))
                    {
                        Sensors sensor = new Sensors(child);
                        sdrams.Add(bn, sensor);
                    }
                    else
                    {
                        Sensors sensor = new Sensors(child);
                        sdrams[bn] = sensor;
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes only entries whose bn already exists; an SDRAM with a new bn is ignored, and
        /// entries missing from this node keep their old data.
        /// </summary>
        public void Update(JToken node)
        {
            foreach (JProperty childprop in node.Children<JProperty>())
            {
                if (childprop.Name.StartsWith("SDRAM"))
                {
                    JToken child = childprop.Value;
                    string bn = child["bn"].ToString();
                    if (sdrams.ContainsKey(bn))
                    {
                        sdrams[bn].Update(child);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Maps three exactly named child sections to Sensors objects; a section absent from the
    /// construction node leaves its property null.
    /// </summary>
    public class HardwareMonitor
    {
        public Sensors Voltage { get; set; }
        public Sensors Temperature { get; set; }
        public Sensors FanSpeed { get; set; }

        public HardwareMonitor(JToken node)
        {
            foreach (JProperty childprop in node.Children<JProperty>())
            {
                switch (childprop.Name)
                {
                    case ("Voltage"):
                        Voltage = new Sensors(childprop.Value);
                        break;
                    case ("Temperature"):
                        Temperature = new Sensors(childprop.Value);
                        break;
                    // The JSON key contains a space, unlike the property it fills.
                    case ("Fan Speed"):
                        FanSpeed = new Sensors(childprop.Value);
                        break;
                }
            }
        }

        /// <summary>
        /// The null checks match the constructor's rule that missing sections stay null; a section
        /// appearing only in a later update is dropped rather than created.
        /// </summary>
        public void Update(JToken node)
        {
            foreach (JProperty childprop in node.Children<JProperty>())
            {
                switch (childprop.Name)
                {
                    case ("Voltage"):
                        if (Voltage == null)
                        {
                            break;
                        }
                        Voltage.Update(childprop.Value);
                        break;
                    case ("Temperature"):
                        if (Temperature == null)
                        {
                            break;
                        }
                        Temperature.Update(childprop.Value);
                        break;
                    case ("Fan Speed"):
                        {
                            if (FanSpeed != null)
                                FanSpeed.Update(childprop.Value);
                        }
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Same keyed pattern as SDRAMInfo, for properties whose names start with "GPIO", with the same
    /// last-wins rule for duplicate bn values.
    /// </summary>
    public class GPIO
    {
        public Dictionary<string, Sensors> gpios { get; set; }
        public GPIO(JToken node)
        {
            gpios = new Dictionary<string, Sensors>();
            foreach (JProperty childprop in node.Children<JProperty>())
            {
                if (childprop.Name.StartsWith("GPIO"))
                {
                    JToken child = childprop.Value;
                    string bn = child["bn"].ToString();
                    if (!gpios.ContainsKey(bn))
                    {
                        Sensors sensor = new Sensors(child);
                        gpios.Add(bn, sensor);
                    }
                    else
                    {
                        Sensors sensor = new Sensors(child);
                        gpios[bn] = sensor;
                    }
                }
            }
        }

        public void Update(JToken node)
        {
            foreach (JProperty childprop in node.Children<JProperty>())
            {
                if (childprop.Name.StartsWith("GPIO"))
                {
                    JToken child = childprop.Value;
                    string bn = child["bn"].ToString();
                    if (gpios.ContainsKey(bn))
                    {
                        gpios[bn].Update(child);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Keyed by each "x86"-prefixed child's "bn", but each Sensors is built from that child's
    /// nested "Information" member instead of the child itself.
    /// </summary>
    public class GPUInfo
    {
        public Dictionary<string, Sensors> gpus { get; set; }
        public GPUInfo(JToken node)
        {
            gpus = new Dictionary<string, Sensors>();
            foreach (JProperty childprop in node.Children<JProperty>())
            {
                if (childprop.Name.StartsWith("x86"))
                {
                    JToken child = childprop.Value;
                    string bn = child["bn"].ToString();
                    JToken value = child["Information"].Value<JToken>();
                    if (!gpus.ContainsKey(bn))
                    {
                        Sensors sensor = new Sensors(value);
                        gpus.Add(bn, sensor);
                    }
                    else
                    {
                        Sensors sensor = new Sensors(value);
                        gpus[bn] = sensor;
                    }
                }
            }
        }

        public void Update(JToken node)
        {
            foreach (JProperty childprop in node.Children<JProperty>())
            {
                if (childprop.Name.StartsWith("x86"))
                {
                    JToken child = childprop.Value;
                    string bn = child["bn"].ToString();
                    if (gpus.ContainsKey(bn))
                    {
                        // "Information" is read only after the bn is known, so children with
                        // unknown bn values are skipped without touching that member.
                        JToken value = child["Information"].Value<JToken>();
                        gpus[bn].Update(value);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Root of the model; each property holds one section of the capability report, or null if the
    /// report lacked that section.
    /// </summary>
    class SUSIControl
    {
        public Sensors DiskInfo { get; set; }
        public SDRAMInfo SDRAM { get; set; }
        public Sensors PlatformInformation { get; set; }
        public HardwareMonitor HardwareMonitor { get; set; }
        public GPIO GPIO { get; set; }
        public Sensors SUSIIoTInformation { get; set; }
        public GPUInfo GPUInfo { get; set; }
        public SUSIControl(string capability)
        {
            JObject json = JObject.Parse(capability);
            // The callback runs for each section WalkNode finds at any depth, so a section name
            // that occurs twice overwrites the earlier object with the later one.
            WalkNode(json, (n) =>
            {
                switch (n.Name)
                {
                    case ("DiskInfo"):
                        DiskInfo = new Sensors(n.Value);
                        break;
                    case ("SDRAM"):
                        SDRAM = new SDRAMInfo(n.Value);
                        break;
                    case ("Platform Information"):
                        PlatformInformation = new Sensors(n.Value);
                        break;
                    case ("Hardware Monitor"):
                        HardwareMonitor = new HardwareMonitor(n.Value);
                        break;
                    case ("GPIO"):
                        GPIO = new GPIO(n.Value);
                        break;
                    case ("SUSIIoT Information"):
                        SUSIIoTInformation = new Sensors(n.Value);
                        break;
                    default:
                        // Passes the containing object, not the property, so GPUInfo scans every
                        // "x86" sibling itself. With siblings "x86-0" and "x86-1", this runs
                        // twice; each run rebuilds from the same parent and ends with both keys.
                        if (n.Name.StartsWith("x86"))
                        {
                            GPUInfo = new GPUInfo(n.Parent);
                        }
                        break;
                }
            });
        }

        /// <summary>
        /// Parses the text again; malformed JSON makes JObject.Parse throw before any section is
        /// touched.
        /// </summary>
        public void Update(string capability)
        {
            JObject json = JObject.Parse(capability);
            WalkNode(json, (n) =>
            {
                switch (n.Name)
                {
                    case ("DiskInfo"):
                        {
                            // This break leaves the switch, skipping the Update call for a section
                            // the constructor never saw.
                            if (DiskInfo == null)
                            {
                                break;
                            }
                            DiskInfo.Update(n.Value);
                        }
                        break;
                    case ("SDRAM"):
                        {
                            if (SDRAM == null)
                            {
                                break;
                            }
                            SDRAM.Update(n.Value);
                        }
                        break;
                    case ("Platform Information"):
                        {
                            if (PlatformInformation == null)
                            {
                                break;
                            }
                            PlatformInformation.Update(n.Value);
                        }
                        break;
                    case ("Hardware Monitor"):
                        {
                            if (HardwareMonitor == null)
                            {
                                break;
                            }
                            HardwareMonitor.Update(n.Value);
                        }
                        break;
                    case ("GPIO"):
                        {
                            if (GPIO == null)
                            {
                                break;
                            }
                            GPIO.Update(n.Value);
                        }
                        break;
                    case ("SUSIIoT Information"):
                        {
                            if (SUSIIoTInformation == null)
                            {
                                break;
                            }
                            SUSIIoTInformation.Update(n.Value);
                        }
                        break;
                    default:
                        if (n.Name.StartsWith("x86"))
                        {
                            // Runs once per "x86" sibling, and each run updates every known GPU in
                            // the parent, so two siblings cause each GPU's Sensors to be updated
                            // twice.
                            if (GPUInfo != null)
                                GPUInfo.Update(n.Parent);
                        }
                        break;
                }
            });
        }

        /// <summary>
        /// Depth-first search: in an object, recognised sections go to the action and are not
        /// descended into, while other properties are recursed into; array elements are each
        /// recursed into; primitive tokens end the search.
        /// </summary>
        private void WalkNode(JToken node, Action<JProperty> action)
        {
            if (node.Type == JTokenType.Object)
            {
                foreach (JProperty child in node.Children<JProperty>())
                {
                    switch (child.Name)
                    {
                        case "DiskInfo":
                        case "SDRAM":
                        case "Platform Information":
                        case "Hardware Monitor":
                        case "GPIO":
                        case "SUSIIoT Information":
                            action(child);
                            break;
                        default:
                            // The "x86" prefix must match the callbacks' default case, or those
                            // properties would be recursed into instead of reported.
                            if (child.Name.StartsWith("x86"))
                            {
                                action(child);
                            }
                            else
                            {
                                // Descends into an unrecognised property's value, so sections
                                // nested under wrapper objects or arrays are still found.
                                WalkNode(child.Value, action);
                            }
                            break;
                    }
                }
            }
            else if (node.Type == JTokenType.Array)
            {
                foreach (JToken child in node.Children())
                {
                    WalkNode(child, action);
                }
            }
        }
    }
}
