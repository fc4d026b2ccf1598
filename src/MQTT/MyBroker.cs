/*
 * Runs an in-process MQTT broker on the default endpoint. Connections are accepted only with one
 * fixed user name and password, each connection is logged, and every published message is traced
 * with its client, topic, payload, QoS and retain flag without being altered.
 */
using MQTTnet.Protocol;
using MQTTnet.Server;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace ServerSample.MQTT
{
    internal class MyBroker
    {
        MqttServer server;

        public MyBroker()
        {

            var mqttServerOptions = new MqttServerOptionsBuilder().WithDefaultEndpoint().Build();
            server = new MqttServerFactory().CreateMqttServer(mqttServerOptions);
            server.InterceptingPublishAsync += Server_InterceptingPublishAsync;
            server.ClientConnectedAsync += Server_ClientConnectedAsync;
            server.ValidatingConnectionAsync += Server_ValidatingConnectionAsync;
        }

        public Task StartServer()
        {
            return server.StartAsync();
        }
        /// <summary>
        /// Being async void, the caller cannot await the stop, and exceptions from StopAsync are
        /// not returned to it.
        /// </summary>
        public async void StopServer()
        {
            await server.StopAsync();
        }
        /// <summary>
        /// Any other user name or password sets BadUserNameOrPassword, which refuses the
        /// connection; the matching pair sets Success.
        /// </summary>
        Task Server_ValidatingConnectionAsync(ValidatingConnectionEventArgs arg)
        {
            if (arg.UserName != "admin" || arg.Password != "<password>")
            {
                arg.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
            }
            else
            {
                arg.ReasonCode = MqttConnectReasonCode.Success;
            }

            return Task.CompletedTask;
        }
        Task Server_ClientConnectedAsync(ClientConnectedEventArgs arg)
        {
            Trace.WriteLine($"Client {arg.ClientId} connected");
            return Task.CompletedTask;
        }

        Task Server_InterceptingPublishAsync(InterceptingPublishEventArgs arg)
        {

            // A null payload is logged as empty text; the handler only reads the message, so
            // delivery continues unchanged.
            var payload = arg.ApplicationMessage?.Payload == null ? null : Encoding.UTF8.GetString(arg.ApplicationMessage.Payload);
            Trace.WriteLine($" TimeStamp: {DateTime.Now} -- Message: ClientId = {arg.ClientId}, Topic = {arg.ApplicationMessage?.Topic}, Payload = {payload}, QoS = {arg.ApplicationMessage?.QualityOfServiceLevel}, Retain-Flag = {arg.ApplicationMessage?.Retain}");
            return Task.CompletedTask;
        }
    }
}
