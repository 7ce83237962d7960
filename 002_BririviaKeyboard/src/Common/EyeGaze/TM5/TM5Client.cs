/*
 * Connects to a gaze server over TCP and exchanges newline-separated text. Connect opens the
 * socket, creates the writer under m_lock and starts a background reader that turns gaze lines
 * into eye data and calibration replies into the pending calibration's result. When reading ends,
 * that thread clears the connection state, fails any pending calibration and reports a disconnect.
 * m_lock guards the socket, writer and pending calibration shared by the calling thread and the
 * reader.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Bririvia.Keyboard.Common.EyeGaze.TM5
{
	/// <summary>
	/// TM5 アイトラッカーの視線サーバのクライアント。TCP で 1 行ずつのテキストをやりとりする。
	/// サーバは "GAZE x y" (正規化座標、インバリアントカルチャ) を送り、こちらが "CALIBRATE" か
	/// "CALIBRATE1" (1点) を送ると "CALIBRATED OK" か "CALIBRATED NG" を返す。
	/// </summary>
	internal class TM5Client : EyeGazeDeviceClient
	{
		private readonly string m_host;
		private readonly int m_port;
		private readonly object m_lock = new object();
		private TcpClient m_tcpClient;
		private StreamWriter m_writer;
		private Thread m_readThread;
		/// <summary>
		/// At most one calibration is pending; a second request while one waits shares its task.
		/// </summary>
		private TaskCompletionSource<bool> m_calibration;

		public TM5Client(string host, int port)
		{
			m_host = host;
			m_port = port;
		}

		public override void Connect()
		{
			var tcpClient = new TcpClient();
			try
			{
				// Blocks the calling thread until the server answers or the connection fails.
				tcpClient.Connect(m_host, m_port);
			}
			catch (SocketException ex)
			{
				ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, ex.ToString());
				tcpClient.Close();
				OnReportConnectionResult(ConnectionStates.Failed);
				return;
			}

			NetworkStream stream = tcpClient.GetStream();
			lock (m_lock)
			{
				m_tcpClient = tcpClient;
				// AutoFlush sends each command immediately; commands end with a bare line feed and
				// carry no byte-order mark.
				m_writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
			}
			var reader = new StreamReader(stream, Encoding.UTF8);
			m_readThread = new Thread(() => ReadLines(reader)) { IsBackground = true };
			// Connected is reported before the reader starts, so no eye data precedes the
			// connection result.
			OnReportConnectionResult(ConnectionStates.Connected);
			m_readThread.Start();
		}

		public override void Disconnect()
		{
			TcpClient tcpClient;
			lock (m_lock)
			{
				tcpClient = m_tcpClient;
			}
			if (tcpClient != null)
			{
				// 受信スレッドは読み込みが失敗して終わり、切断を知らせる
				tcpClient.Close();
				// Join waits for the reader to finish its cleanup and raise Disconnected before
				// returning.
				m_readThread.Join();
			}
		}

		private bool IsConnected
		{
			get
			{
				lock (m_lock)
				{
					return m_tcpClient != null;
				}
			}
		}

		public override bool CanCalibrate
		{
			// Calibration is offered only while a socket is held; the reader clears it on
			// disconnect.
			get { return IsConnected; }
		}

		public override Task<bool> CalibrateEyeDevice()
		{
			return Calibrate("CALIBRATE");
		}

		public override bool CanCalibrateWithOnePoint
		{
			get { return IsConnected; }
		}

		public override Task<bool> CalibrateEyeDeviceWithOnePoint()
		{
			return Calibrate("CALIBRATE1");
		}

		/// <summary>
		/// キャリブレーションの命令を送り、サーバの答えで終わるタスクを返す。接続が切れると false で終わる。
		/// </summary>
		private Task<bool> Calibrate(string command)
		{
			lock (m_lock)
			{
				if (m_writer == null)
				{
					return Task.FromResult(false);
				}
				// Reusing the pending source gives every caller the same answer from the next
				// CALIBRATED line.
				if (m_calibration == null)
				{
					m_calibration = new TaskCompletionSource<bool>();
				}
				Task<bool> result = m_calibration.Task;
				try
				{
					m_writer.WriteLine(command);
				}
				catch (IOException ex)
				{
					// 送れなかった場合は、受信スレッドが切断を知らせて false で終える
					ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, ex.ToString());
				}
				return result;
			}
		}

		private void ReadLines(StreamReader reader)
		{
			try
			{
				string line;
				// ReadLine returns null when the server closes the connection, which ends the loop
				// like a read error.
				while ((line = reader.ReadLine()) != null)
				{
					ProcessLine(line.Trim());
				}
			}
			catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
			{
				ApplicationTraceSource.TraceEvent(TraceEventType.Information, 0, ex.Message);
			}

			TaskCompletionSource<bool> calibration;
			lock (m_lock)
			{
				// The reader does the final cleanup whether the server closed the connection or
				// Disconnect closed the socket.
				m_tcpClient.Close();
				m_tcpClient = null;
				m_writer = null;
				calibration = m_calibration;
				m_calibration = null;
			}
			if (calibration != null)
			{
				// A calibration still waiting completes with false, so callers are not left
				// waiting after a disconnect.
				calibration.TrySetResult(false);
			}
			OnReportConnectionResult(ConnectionStates.Disconnected);
		}

		private void ProcessLine(string line)
		{
			// For example, "GAZE 0.25 0.5" splits into three items and reports (0.25, 0.5); runs
			// of spaces are ignored and other lines are dropped.
			string[] items = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			double x, y;
			if (items.Length == 3 && items[0] == "GAZE" &&
				double.TryParse(items[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
				double.TryParse(items[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
			{
				OnReportEyeData(new EyeData(x, y));
			}
			else if (items.Length == 2 && items[0] == "CALIBRATED")
			{
				TaskCompletionSource<bool> calibration;
				lock (m_lock)
				{
					calibration = m_calibration;
					m_calibration = null;
				}
				if (calibration != null)
				{
					// Any second word other than OK reports failure; a reply with no pending
					// request is ignored.
					calibration.TrySetResult(items[1] == "OK");
				}
			}
		}
	}
}
