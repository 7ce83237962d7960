// スタンドイン: TM5 アイトラッカーの視線サーバの代わり (装置がここに無いため)。
// Stand-in for the TM5 tracker's gaze server. It listens on the loopback address only and speaks
// the keyboard's TM5Client line protocol: it sends "GAZE x y" (normalized, invariant culture)
// about every 33 ms, cycling through the points of its file, and answers "CALIBRATE" and
// "CALIBRATE1" with "CALIBRATED OK" when the gaze it is sending lies on the screen (0..1),
// otherwise "CALIBRATED NG".
//
//   mono tm5standin.exe PORT FILE      (FILE: one "x y" line a point)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Bririvia.Stubs.TM5
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: tm5standin PORT FILE");
                return 2;
            }
            var points = File.ReadAllLines(args[1])
                .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(items => items.Length == 2)
                .Select(items => new[] { double.Parse(items[0], CultureInfo.InvariantCulture), double.Parse(items[1], CultureInfo.InvariantCulture) })
                .ToList();
            var server = new Tm5GazeServer(int.Parse(args[0], CultureInfo.InvariantCulture), points);
            server.Start();
            Console.WriteLine("TM5 stand-in: 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }

    /// <summary>
    /// The stand-in server itself; the tests run it in their own process.
    /// </summary>
    public sealed class Tm5GazeServer : IDisposable
    {
        private readonly TcpListener m_listener;
        private readonly IList<double[]> m_points;
        private readonly List<TcpClient> m_clients = new List<TcpClient>();

        /// <param name="port">port on 127.0.0.1; 0 takes a free one (see Port)</param>
        /// <param name="points">gaze points, x and y</param>
        public Tm5GazeServer(int port, IList<double[]> points)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_points = points;
        }

        public int Port
        {
            get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            m_listener.Start();
            new Thread(AcceptClients) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops listening and closes every connection.
        /// </summary>
        public void Dispose()
        {
            m_listener.Stop();
            lock (m_clients)
            {
                foreach (TcpClient client in m_clients)
                {
                    client.Close();
                }
                m_clients.Clear();
            }
        }

        private void AcceptClients()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_listener.AcceptTcpClient();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }
                lock (m_clients)
                {
                    m_clients.Add(client);
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            var reader = new StreamReader(stream, Encoding.UTF8);
            int current = 0;
            new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line == "CALIBRATE" || line == "CALIBRATE1")
                        {
                            double[] point = m_points[Volatile.Read(ref current)];
                            bool onScreen = point[0] >= 0 && point[0] <= 1 && point[1] >= 0 && point[1] <= 1;
                            lock (writer)
                            {
                                writer.WriteLine(onScreen ? "CALIBRATED OK" : "CALIBRATED NG");
                            }
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                }
            }) { IsBackground = true }.Start();

            try
            {
                for (int i = 0; ; i = (i + 1) % m_points.Count)
                {
                    Volatile.Write(ref current, i);
                    lock (writer)
                    {
                        writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "GAZE {0} {1}", m_points[i][0], m_points[i][1]));
                    }
                    Thread.Sleep(33);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
            }
            client.Close();
        }
    }
}
