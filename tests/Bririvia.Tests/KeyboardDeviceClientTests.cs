using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Bririvia.Keyboard.Common.EyeGaze;
using Bririvia.Keyboard.Common.EyeGaze.TM5;
using Bririvia.Keyboard.Common.EyeGaze.Tobii;
using Bririvia.Stubs.TM5;
using Xunit;

namespace Bririvia.Tests
{
    public class KeyboardDeviceClientTests
    {
        [Fact]
        public void TobiiClientReportsTheGazeOfTheTrackedEyes()
        {
            // 左目だけ、どちらも追跡できない、両目、右目だけ
            using (new GazeSamples("2 0.2 0.4 0.5 0.5 0.5 0.9 0.9 0.5 0.5 0.5",
                                   "0 0.3 0.3 0.5 0.5 0.5 0.3 0.3 0.5 0.5 0.5",
                                   "1 0.2 0.4 0.5 0.5 0.5 0.6 0.8 0.5 0.5 0.5",
                                   "6 0.9 0.9 0.5 0.5 0.5 0.7 0.1 0.5 0.5 0.5"))
            {
                var client = new TobiiClient();
                var events = new DeviceClientEvents(client);
                client.Connect();
                try
                {
                    Assert.Equal(ConnectionStates.Connected, events.Next<ConnectionStates>());
                    EyeData left = events.Next<EyeData>();
                    EyeData both = events.Next<EyeData>();
                    EyeData right = events.Next<EyeData>();
                    Assert.Equal(new[] { 0.2, 0.4 }, new[] { left.X, left.Y });
                    Assert.Equal(0.4, both.X, 10);
                    Assert.Equal(0.6, both.Y, 10);
                    Assert.Equal(new[] { 0.7, 0.1 }, new[] { right.X, right.Y });
                    // 設定プログラムがなければ何も起動せず失敗を返す
                    Assert.False(client.CalibrateEyeDevice().Result);
                }
                finally
                {
                    client.Disconnect();
                }
                Assert.Equal(ConnectionStates.Disconnected, events.NextState());
            }
        }

        [Fact]
        public void TobiiClientReportsFailureWithoutTracker()
        {
            var client = new TobiiClient();
            var events = new DeviceClientEvents(client);
            client.Connect();
            Assert.Equal(ConnectionStates.Failed, events.Next<ConnectionStates>());
            Assert.False(client.CanCalibrateOnBririviaCalibration);
        }

        [Fact]
        public async Task TM5ClientReadsGazeCalibratesAndSeesTheServerClose()
        {
            using (var server = new Tm5GazeServer(0, new[] { new[] { 0.25, 0.75 }, new[] { 0.5, 0.125 } }))
            {
                server.Start();
                var client = new TM5Client(IPAddress.Loopback.ToString(), server.Port);
                var events = new DeviceClientEvents(client);
                client.Connect();
                Assert.Equal(ConnectionStates.Connected, events.Next<ConnectionStates>());
                EyeData first = events.Next<EyeData>();
                EyeData second = events.Next<EyeData>();
                Assert.Equal(new[] { 0.25, 0.75 }, new[] { first.X, first.Y });
                Assert.Equal(new[] { 0.5, 0.125 }, new[] { second.X, second.Y });

                Assert.True(client.CanCalibrateWithOnePoint);
                Task<bool> calibration = client.CalibrateEyeDeviceWithOnePoint();
                Assert.Same(calibration, await Task.WhenAny(calibration, Task.Delay(TimeSpan.FromSeconds(5))));
                Assert.True(await calibration);

                server.Dispose();
                Assert.Equal(ConnectionStates.Disconnected, events.NextState());
                Assert.False(client.CanCalibrate);
            }
        }

        [Fact]
        public void TM5ClientReportsFailureWithoutServer()
        {
            // 空いているポートを探して閉じる: そこには誰も待っていない
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var client = new TM5Client(IPAddress.Loopback.ToString(), port);
            var events = new DeviceClientEvents(client);
            client.Connect();
            Assert.Equal(ConnectionStates.Failed, events.Next<ConnectionStates>());
            Assert.False(client.CanCalibrateWithOnePoint);
        }
    }
}
