/*
 * Checks that SUSIControl, built from a capability reply, finds each section below the SUSIControl
 * key, and that Update refreshes the readings it already holds.
 */
using ServerSample.DeviceOn;
using Xunit;

namespace ServerSample.Tests
{
    public class SUSIControlTests
    {
        /// <summary>
        /// SDRAM and GPIO are groups keyed by name, each with a "bn". The GPUs sit under "x86-0"
        /// and "x86-1" keys, with bn GPU0 and GPU1.
        /// </summary>
        const string Capability = @"{""SUSIControl"":{
            ""Platform Information"":{""e"":[{""n"":""Board name"",""sv"":""B1""}]},
            ""SDRAM"":{""SDRAM0"":{""bn"":""DIMM-A"",""e"":[{""n"":""Size"",""v"":8}]},
                      ""SDRAM1"":{""bn"":""DIMM-B"",""e"":[{""n"":""Size"",""v"":4}]}},
            ""Hardware Monitor"":{""Voltage"":{""e"":[{""n"":""Vcore"",""v"":1.2}]},
                                  ""Temperature"":{""e"":[{""n"":""CPU"",""v"":45}]},
                                  ""Fan Speed"":{""e"":[{""n"":""CPU Fan"",""v"":3000}]}},
            ""GPIO"":{""GPIO00"":{""bn"":""GPIO00"",""e"":[{""n"":""Dir"",""bv"":1}]},
                      ""GPIO01"":{""bn"":""GPIO01"",""e"":[{""n"":""Dir"",""bv"":0}]}},
            ""x86-0"":{""bn"":""GPU0"",""Information"":{""e"":[{""n"":""Load"",""v"":10}]}},
            ""x86-1"":{""bn"":""GPU1"",""Information"":{""e"":[{""n"":""Load"",""v"":20}]}}}}";

        [Fact]
        public void FindsTheSectionsBelowThePluginKey()
        {
            var susi = new SUSIControl(Capability);

            Assert.Equal("B1", susi.PlatformInformation.FindSensor("Board name").sv);
            // SDRAM groups are keyed by bn, so the key is DIMM-A rather than SDRAM0. GPIO keys
            // match the JSON only because bn equals the key, and GPUs too are keyed by bn.
            Assert.Equal(new[] { "DIMM-A", "DIMM-B" }, susi.SDRAM.sdrams.Keys);
            Assert.Equal(4, susi.SDRAM.sdrams["DIMM-B"].FindSensor("Size").v);
            Assert.Equal(new[] { "GPIO00", "GPIO01" }, susi.GPIO.gpios.Keys);
            // A bv of 0 reads as false.
            Assert.False(susi.GPIO.gpios["GPIO01"].FindSensor("Dir").bv);
            Assert.Equal(new[] { "GPU0", "GPU1" }, susi.GPUInfo.gpus.Keys);
            Assert.Equal(20, susi.GPUInfo.gpus["GPU1"].FindSensor("Load").v);
            Assert.Equal(1.2, susi.HardwareMonitor.Voltage.FindSensor("Vcore").v);
            Assert.Equal(45, susi.HardwareMonitor.Temperature.FindSensor("CPU").v);
            Assert.Equal(3000, susi.HardwareMonitor.FanSpeed.FindSensor("CPU Fan").v);
        }

        [Fact]
        public void UpdateRefreshesStoredReadingsAndLeavesAbsentSectionsNull()
        {
            var susi = new SUSIControl(Capability);

            // Changes CPU 45 to 60, GPU1 load 20 to 70, GPIO00 Dir 1 to 0 and DIMM-B size 4 to 16,
            // and adds a DiskInfo section that was not there before.
            susi.Update(Capability.Replace(@"""v"":45", @"""v"":60").Replace(@"""v"":20", @"""v"":70")
                .Replace(@"""Dir"",""bv"":1", @"""Dir"",""bv"":0").Replace(@"""v"":4}", @"""v"":16}")
                .Replace(@"""Platform Information""", @"""DiskInfo"":{""e"":[{""n"":""Total"",""v"":1}]},""Platform Information"""));

            Assert.Equal(60, susi.HardwareMonitor.Temperature.FindSensor("CPU").v);
            Assert.Equal(70, susi.GPUInfo.gpus["GPU1"].FindSensor("Load").v);
            Assert.False(susi.GPIO.gpios["GPIO00"].FindSensor("Dir").bv);
            Assert.Equal(16, susi.SDRAM.sdrams["DIMM-B"].FindSensor("Size").v);
            // DiskInfo was absent at construction, so Update leaves it null even though the new
            // reply has it.
            Assert.Null(susi.DiskInfo);
            Assert.Null(susi.SUSIIoTInformation);
        }
    }
}
