/*
 * Builds and refreshes a list of sensors from a JSON node whose "e" array holds one object per
 * sensor, named by "n". Each entry's value is read from "v" (numeric), "sv" (string) or "bv"
 * (boolean), checked in that order, with optional max, min, u and asm fields. The constructor
 * creates entries for new names and overwrites fields of existing ones, while Update changes only
 * sensors already listed and skips unknown names. Each Sensor keeps the raw text in Value and a
 * typed copy in v, sv or bv.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System;

namespace ServerSample.DeviceOn
{
    public class Sensors
    {
        public List<Sensor> sensors { get; set; }

        public Sensors(JToken node)
        {
            sensors = new List<Sensor>();
            // A missing "e" leads to an exception at a.Count, and a non-array "e" fails at the
            // cast.
            JArray a = (JArray)node["e"]!;
            int count = a.Count;
            for (int i = 0; i < count; i++)
            {
                string sensorName = a[i]["n"].ToString();
                // Duplicate names within one array reach the same Sensor, so later entries
                // overwrite the fields they carry.
                Sensor s = FindSensor(sensorName);
                if (s is null)
                {
                    s = new Sensor();
                    s.Name = sensorName;
                    // FindSensor has just returned null for this name, so AddSensor appends it.
                    AddSensor(s);
                }
                if (a[i]["v"] != null)
                {
                    s.type = Valuetype.Numerical;
                    s.Value = a[i]["v"].ToString();
                    // An empty string maps to 0; other text goes through double.Parse with the
                    // current culture and throws if it is not a number.
                    s.v = a[i]["v"].ToString() == "" ? 0 : double.Parse(a[i]["v"].ToString());
                }
                else if (a[i]["sv"] != null)
                {
                    s.type = Valuetype.String;
                    s.Value = a[i]["sv"].ToString();
                    s.sv = a[i]["sv"].ToString();
                }
                else if (a[i]["bv"] != null)
                {
                    s.type = Valuetype.Boolean;
                    s.Value = a[i]["bv"].ToString();
                    // Only "1" or any casing of "true" gives true; empty, "0", "false" and
                    // everything else give false. A JSON true becomes "True" through ToString,
                    // which passes the lowercase test.
                    if (a[i]["bv"].ToString() == "")
                    {
                        s.bv = false;
                    }
                    else if (a[i]["bv"].ToString() == "1" || a[i]["bv"].ToString().ToLower() == "true")
                    {
                        s.bv = true;
                    }
                    else
                    {
                        s.bv = false;
                    }
                }
                // Limits, unit and asm are set only when present, so earlier values survive
                // entries that omit them.
                if (a[i]["max"] != null)
                {
                    s.Max = a[i]["max"].ToString() == "" ? 0 : double.Parse(a[i]["max"].ToString());
                }
                if (a[i]["min"] != null)
                {
                    s.Min = a[i]["min"].ToString() == "" ? 0 : double.Parse(a[i]["min"].ToString());
                }
                if (a[i]["u"] != null)
                {
                    s.Unit = a[i]["u"].ToString();
                }
                if (a[i]["asm"] != null)
                {
                    s.ASM = a[i]["asm"].ToString();
                }
            }
        }
        /// <summary>
        /// Same field rules as the constructor, but an unknown name is skipped instead of added.
        /// </summary>
        public void Update(JToken node)
        {
            JArray a = (JArray)node["e"]!;
            int count = a.Count;
            for (int i = 0; i < count; i++)
            {
                string sensorName = a[i]["n"].ToString();
                Sensor s = FindSensor(sensorName);
                if (s is not null)
                {
                    if (a[i]["v"] != null)
                    {
                        s.type = Valuetype.Numerical;
                        s.Value = a[i]["v"].ToString();
                        s.v = a[i]["v"].ToString() == "" ? 0 : double.Parse(a[i]["v"].ToString());
                    }
                    else if (a[i]["sv"] != null)
                    {
                        s.type = Valuetype.String;
                        s.Value = a[i]["sv"].ToString();
                        s.sv = a[i]["sv"].ToString();
                    }
                    else if (a[i]["bv"] != null)
                    {
                        s.type = Valuetype.Boolean;
                        s.Value = a[i]["bv"].ToString();
                        if (a[i]["bv"].ToString() == "")
                        {
                            s.bv = false;
                        }
                        else if (a[i]["bv"].ToString() == "1" || a[i]["bv"].ToString().ToLower() == "true")
                        {
                            s.bv = true;
                        }
                        else
                        {
                            s.bv = false;
                        }
                    }
                    if (a[i]["max"] != null)
                    {
                        s.Max = a[i]["max"].ToString() == "" ? 0 : double.Parse(a[i]["max"].ToString());
                    }
                    if (a[i]["min"] != null)
                    {
                        s.Min = a[i]["min"].ToString() == "" ? 0 : double.Parse(a[i]["min"].ToString());
                    }
                    if (a[i]["u"] != null)
                    {
                        s.Unit = a[i]["u"].ToString();
                    }
                    if (a[i]["asm"] != null)
                    {
                        s.ASM = a[i]["asm"].ToString();
                    }
                }
            }
        }
        /// <summary>
        /// A sensor with the same name has its fields replaced through Assign instead of a second
        /// entry being added, which keeps names unique in the list.
        /// </summary>
        private void AddSensor(Sensor sensor)
        {
            Sensor s = FindSensor(sensor.Name);
            if (s is null)
            {
                sensors.Add(sensor);
            }
            else
            {
                s.Assign(sensor);
            }
        }

        private void RemoveSensor(String name)
        {
            Sensor sensor = FindSensor(name);
            if (sensor != null)
            {
                sensors.Remove(sensor);
            }
        }
        /// <summary>
        /// Linear search returning the first sensor whose name matches exactly, or null.
        /// </summary>
        public Sensor FindSensor(String name)
        {
            foreach (var sensor in sensors)
            {
                if (sensor.Name == name)
                {
                    return sensor;
                }
            }
            return null;
        }
    }

    public class Sensor
    {
        public String Name { get; set; }
        public Valuetype type { get; set; }
        public String sv { get; set; }
        public Double v { get; set; }
        public Boolean bv { get; set; }
        public Double Max { get; set; }
        public Double Min { get; set; }
        public String Unit { get; set; }
        public String ASM { get; set; }
        public string Value { get; set; }


        public string FriendlyName
        {
            // Every '-' becomes '/', e.g. cpu-temp gives cpu/temp; throws if Name is null.
            get { return this.Name.Replace('-', '/'); }
        }
        public Sensor()
        {
        }
        public Sensor(Sensor sensor)
        {
            Name = sensor.Name;
            type = sensor.type;
            v = sensor.v;
            sv = sensor.sv;
            bv = sensor.bv;
            Max = sensor.Max;
            Min = sensor.Min;
            Unit = sensor.Unit;
            ASM = sensor.ASM;
            Value = sensor.Value;
        }
        /// <summary>
        /// Copies every field, Name included, so this sensor takes on the source's identity.
        /// </summary>
        public void Assign(Sensor sensor)
        {
            Name = sensor.Name;
            type = sensor.type;
            v = sensor.v;
            sv = sensor.sv;
            bv = sensor.bv;
            Max = sensor.Max;
            Min = sensor.Min;
            Unit = sensor.Unit;
            ASM = sensor.ASM;
            Value = sensor.Value;
        }
    }
}
