/*
 * Tests PacketWait, which lets a caller await the reply carrying a given session id.
 * CheckSetResult hands a payload to the wait whose session it names and says whether one took it,
 * and a wait nobody answers yields null at its timeout.
 */
using System;
using System.Threading.Tasks;
using ServerSample.DeviceOn;
using Xunit;

namespace ServerSample.Tests
{
    public class PacketWaitTests
    {
        [Fact]
        public async Task ReturnsThePayloadHandedInForTheSameSession()
        {
            var wait = new PacketWait();
            Task<string> result = wait.WaitForMqttMessageWithTimeout("abc", TimeSpan.FromSeconds(10));
            string payload = @"{""commCmd"":524,""content"":{""sessionID"":""abc"",""sensorInfoList"":{""e"":[]}}}";

            // Swapping "abc" changes the content's sessionID, so this reply names no pending wait.
            Assert.False(wait.CheckSetResult(payload.Replace("abc", "other")));
            Assert.True(wait.CheckSetResult(payload));
            Assert.Equal(payload, await result);
        }

        [Fact]
        public async Task ReturnsNullWhenNoAnswerComesInTime()
        {
            var wait = new PacketWait();

            Assert.Null(await wait.WaitForMqttMessageWithTimeout("abc", TimeSpan.FromMilliseconds(50)));
            Assert.False(wait.CheckSetResult(@"{""sessionID"":""abc""}"));
        }
    }
}
