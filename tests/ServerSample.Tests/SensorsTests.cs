/*
 * Checks how Sensors reads an "e" array of named entries into Sensor objects. The member v, sv or
 * bv sets the value type, the other members fill Max, Min, Unit and ASM, and Update changes only
 * the sensors it already has.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using ServerSample.DeviceOn;
using Xunit;

namespace ServerSample.Tests
{
    public class SensorsTests
    {
        [Fact]
        public void ReadsEachValueKindAndItsAttributes()
        {
            var sensors = new Sensors(JToken.Parse(
                @"{""e"":[{""n"":""Temp"",""v"":41.5,""max"":100,""min"":-20,""u"":""Cel"",""asm"":""r""},
                          {""n"":""Name"",""sv"":""Board""},
                          {""n"":""Dir"",""bv"":1}]}"));

            Sensor temp = sensors.FindSensor("Temp");
            Assert.Equal(Valuetype.Numerical, temp.type);
            Assert.Equal(41.5, temp.v);
            // Value gives the reading as text whatever its type: 41.5 becomes "41.5", and a string
            // reading comes back as it is.
            Assert.Equal("41.5", temp.Value);
            Assert.Equal(100, temp.Max);
            Assert.Equal(-20, temp.Min);
            Assert.Equal("Cel", temp.Unit);
            Assert.Equal("r", temp.ASM);

            Sensor name = sensors.FindSensor("Name");
            Assert.Equal(Valuetype.String, name.type);
            Assert.Equal("Board", name.sv);
            Assert.Equal("Board", name.Value);

            Sensor dir = sensors.FindSensor("Dir");
            Assert.Equal(Valuetype.Boolean, dir.type);
            Assert.True(dir.bv);
        }

        [Fact]
        public void BooleanIsTrueOnlyForOneOrTrue()
        {
            var sensors = new Sensors(JToken.Parse(
                @"{""e"":[{""n"":""a"",""bv"":1},{""n"":""b"",""bv"":true},{""n"":""c"",""bv"":""True""},
                          {""n"":""d"",""bv"":0},{""n"":""e"",""bv"":false},{""n"":""f"",""bv"":""yes""},{""n"":""g"",""bv"":""""}]}"));

            // The number 1, JSON true and the text "True" count as true; 0, false, "yes" and an
            // empty string do not.
            Assert.Equal(new[] { true, true, true, false, false, false, false },
                new[] { "a", "b", "c", "d", "e", "f", "g" }.Select(n => sensors.FindSensor(n).bv));
        }

        [Fact]
        public void UpdateChangesKnownSensorsAndIgnoresOthers()
        {
            var sensors = new Sensors(JToken.Parse(@"{""e"":[{""n"":""Temp"",""v"":40},{""n"":""Level"",""bv"":0}]}"));

            // Level held bv 0 and takes JSON true. "New" was not there at construction, so it is
            // dropped and the count stays at 2.
            sensors.Update(JToken.Parse(@"{""e"":[{""n"":""Temp"",""v"":55},{""n"":""Level"",""bv"":true},{""n"":""New"",""v"":1}]}"));

            Assert.Equal(55, sensors.FindSensor("Temp").v);
            Assert.True(sensors.FindSensor("Level").bv);
            Assert.Null(sensors.FindSensor("New"));
            Assert.Equal(2, sensors.sensors.Count);
        }
    }
}
