using System;
using System.Collections.Concurrent;
using Bririvia.Keyboard.Common.EyeGaze;
using Xunit;

namespace Bririvia.Tests
{
    /// <summary>
    /// キーボードのデバイスクライアントが知らせたこと (ConnectionStates か EyeData) を順に受け取る。
    /// </summary>
    internal sealed class DeviceClientEvents
    {
        private readonly BlockingCollection<object> m_events = new BlockingCollection<object>();

        public DeviceClientEvents(EyeGazeDeviceClient client)
        {
            client.ReportConnectionResult += (s, e) => m_events.Add(e.ConnectionState);
            client.ReportEyeData += (s, e) => m_events.Add(e.Data);
        }

        public T Next<T>()
        {
            object item;
            Assert.True(m_events.TryTake(out item, TimeSpan.FromSeconds(5)), "no report from the client");
            Assert.IsType<T>(item);
            return (T)item;
        }

        /// <summary>
        /// 視線を読み飛ばして、次の接続状態を返す。
        /// </summary>
        public ConnectionStates NextState()
        {
            object item;
            do
            {
                Assert.True(m_events.TryTake(out item, TimeSpan.FromSeconds(5)), "no connection report from the client");
            } while (item is EyeData);
            return (ConnectionStates)item;
        }
    }
}
