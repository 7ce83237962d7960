/*
 * Turns normalized gaze samples into pointer display, cursor movement and dwell clicks. Device
 * clients raise events on their own threads; the handlers marshal to the UI dispatcher, where
 * ProcessEyeData averages recent samples, draws the pointer and trail, then either moves the mouse
 * in switch mode or times how long the gaze stays inside a box. A long enough stay starts the
 * indicator's countdown, and when it elapses the click goes to the first registered clickable that
 * accepts the point, or to a synthesized mouse click. Start must precede any data; Stop clears the
 * device and indicator references.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace Bririvia.Keyboard.Common.EyeGaze
{
	/// <summary>
	/// 視線入力の処理。デバイスのクライアントから届く視線を平均してポインタを表示し、
	/// スイッチ操作ならマウスカーソルを動かし、そうでなければ注視でクリックする。
	/// </summary>
	internal class EyeGazeClient
	{
		/// <summary>
		/// 視線の軌跡を残す時間。IndicatorWindow は 400 ms で半径が 0 になる。
		/// </summary>
		private static readonly TimeSpan s_historyTime = TimeSpan.FromMilliseconds(400);

		/// <summary>
		/// Created lazily by Instance and shared by App, MainWindow and the device event handlers.
		/// </summary>
		private static EyeGazeClient s_instance;

		/// <summary>
		/// Registered windows get the first chance to handle a dwell click, asked in registration
		/// order.
		/// </summary>
		private readonly List<IEyeGazeClickable> m_clickables = new List<IEyeGazeClickable>();
		/// <summary>
		/// Sliding window of the most recent screen points used for averaging.
		/// </summary>
		private readonly Queue<Point> m_averagingPoints = new Queue<Point>();
		/// <summary>
		/// Trail of averaged points with their times, trimmed on every sample.
		/// </summary>
		private readonly List<Tuple<Point, DateTime>> m_history = new List<Tuple<Point, DateTime>>();
		private IndicatorWindow m_indicatorWindow;
		private bool m_isEyeInputEnabled;

		/// <summary>注視を判定している範囲の中心と、そこに視線が入った時刻。</summary>
		private Point? m_gazeAreaCenter;
		/// <summary>
		/// Reset whenever the gaze leaves the box; the dwell delay is measured from this time.
		/// </summary>
		private DateTime m_gazeAreaEnteredTime;

		private EyeGazeClient()
		{
		}

		public static EyeGazeClient Instance
		{
			// UI スレッドからだけ使う
			get { return s_instance ?? (s_instance = new EyeGazeClient()); }
		}

		/// <summary>平均する視線の数。</summary>
		public double AverageGazePoints { get; set; }
		/// <summary>注視してからカウントダウンを始めるまでの秒数。</summary>
		public double GazeCountDownStartDelayTime { get; set; }
		/// <summary>カウントダウンの秒数。</summary>
		public double GazeCountDownTime { get; set; }
		/// <summary>拡大率。設定として保持するだけ。</summary>
		public double ExpandRate { get; set; }
		/// <summary>注視と見なす範囲 (デバイスピクセル)。</summary>
		public Size GazeAreaSize { get; set; }
		/// <summary>視線の軌跡を表示するかどうか。</summary>
		public bool GazeDisplayMode { get; set; }
		/// <summary>スイッチでクリックするかどうか。true ならマウスカーソルを視線に動かすだけ。</summary>
		public bool ClickByMouse { get; set; }
		/// <summary>
		/// When true, turning eye input off also hides the pointer; otherwise only the countdown
		/// stops.
		/// </summary>
		public bool HideEyePointerOnEyeInputDisabled { get; set; }

		public bool IsEyeInputEnabled
		{
			get { return m_isEyeInputEnabled; }
			set
			{
				m_isEyeInputEnabled = value;
				// The indicator is null before Start and after Stop, so this setter may run at any
				// time.
				if (!value && m_indicatorWindow != null)
				{
					m_indicatorWindow.StopCountAnimation();
					if (HideEyePointerOnEyeInputDisabled)
					{
						m_indicatorWindow.HidePointer();
					}
				}
			}
		}

		/// <summary>
		/// Null until Start and again after Stop; the Calibrate methods expect it set, so check the
		/// matching Can property first.
		/// </summary>
		public EyeGazeDeviceClient CurrentClient { get; private set; }

		public void AddEyeGazeClickable(IEyeGazeClickable clickable)
		{
			m_clickables.Add(clickable);
		}

		public void RemoveEyeGazeClickable(IEyeGazeClickable clickable)
		{
			// Removing a window that was never added has no effect.
			m_clickables.Remove(clickable);
		}

		public bool CanCalibrate
		{
			get { return CurrentClient != null && CurrentClient.CanCalibrate; }
		}

		public void CalibrateEyeDevice()
		{
			TraceCalibrationResult(CurrentClient.CalibrateEyeDevice());
		}

		public bool CanCalibrateWithOnePoint
		{
			get { return CurrentClient != null && CurrentClient.CanCalibrateWithOnePoint; }
		}

		public void CalibrateEyeDeviceWithOnePoint()
		{
			TraceCalibrationResult(CurrentClient.CalibrateEyeDeviceWithOnePoint());
		}

		private static void TraceCalibrationResult(Task<bool> calibration)
		{
			// Logging happens in a continuation, so the caller is not blocked while calibration
			// runs.
			calibration.ContinueWith(t => ApplicationTraceSource.TraceEvent(t.Result ? TraceEventType.Information : TraceEventType.Warning, 0,
				t.Result ? "キャリブレーションが完了しました" : "キャリブレーションに失敗しました"));
		}

		/// <summary>
		/// インジケータを表示し、デバイスのクライアントに接続する。
		/// </summary>
		public void Start(EyeGazeDeviceClient client)
		{
			// The indicator is created before connecting because the UI-thread handlers drop
			// samples while it is null.
			m_indicatorWindow = new IndicatorWindow();
			m_indicatorWindow.CountDownColor = new SolidColorBrush(Color.FromRgb(0x1E, 0x90, 0xFF));
			m_indicatorWindow.CountDownStrokeColor = Brushes.White;
			m_indicatorWindow.CountDownOpacity = 0.6;
			m_indicatorWindow.TimeElapsed += IndicatorWindow_TimeElapsed;
			m_indicatorWindow.Show();

			CurrentClient = client;
			// Handlers are attached before Connect so the first connection result and samples are
			// not missed.
			client.ReportConnectionResult += Client_ReportConnectionResult;
			client.ReportEyeData += Client_ReportEyeData;
			client.Connect();
		}

		/// <summary>
		/// デバイスから切断する。終了時に呼ぶ (インジケータはアプリケーションと一緒に閉じる)。
		/// </summary>
		public void Stop()
		{
			if (CurrentClient != null)
			{
				CurrentClient.ReportConnectionResult -= Client_ReportConnectionResult;
				CurrentClient.ReportEyeData -= Client_ReportEyeData;
				CurrentClient.Disconnect();
				CurrentClient = null;
			}
			// Clearing the indicator makes any eye data still queued on the dispatcher be ignored
			// by the null checks.
			m_indicatorWindow = null;
		}

		private void Client_ReportConnectionResult(object sender, ReportConnectionResultEventArgs e)
		{
			ApplicationTraceSource.TraceEvent(e.ConnectionState == ConnectionStates.Connected ? TraceEventType.Information : TraceEventType.Warning, 0,
				"視線入力デバイス: " + e.ConnectionState);
			if (e.ConnectionState != ConnectionStates.Connected)
			{
				// The event arrives on a device thread, so UI work goes through the dispatcher;
				// the null check covers a Stop that ran before the queued call.
				Application.Current.Dispatcher.BeginInvoke(new Action(() =>
				{
					if (m_indicatorWindow != null)
					{
						m_indicatorWindow.StopCountAnimation();
						m_indicatorWindow.HidePointer();
						m_indicatorWindow.HideGazePointHistory();
					}
				}));
			}
		}

		private void Client_ReportEyeData(object sender, ReportEyeDataEventArgs e)
		{
			// Each sample is captured in the closure and processed later on the UI thread in
			// arrival order.
			Application.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				if (m_indicatorWindow != null)
				{
					ProcessEyeData(e.Data);
				}
			}));
		}

		private void ProcessEyeData(EyeData data)
		{
			// 正規化座標をプライマリスクリーンのデバイスピクセルにして、直近の AverageGazePoints 個を平均する
			Point screenSize = MiscHelper.TransformToDevice(new Point(SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight));
			// For example, on a 1920x1080 device-pixel screen the sample (0.5, 0.25) becomes (960,
			// 270).
			m_averagingPoints.Enqueue(new Point(data.X * screenSize.X, data.Y * screenSize.Y));
			// At least one point is kept, so a value of 0 or below means no averaging; with 3, x
			// values 900, 960 and 1020 average to 960.
			while (m_averagingPoints.Count > Math.Max(1, (int)AverageGazePoints))
			{
				m_averagingPoints.Dequeue();
			}
			Point point = new Point(m_averagingPoints.Average(p => p.X), m_averagingPoints.Average(p => p.Y));
			DateTime now = DateTime.Now;

			m_indicatorWindow.ShowPointer(point);
			m_history.Add(Tuple.Create(point, now));
			// Entries older than 400 ms relative to now are dropped, so the trail shows only
			// recent movement.
			m_history.RemoveAll(h => now - h.Item2 > s_historyTime);
			if (GazeDisplayMode)
			{
				m_indicatorWindow.ShowGazePointHistory(m_history, now, GazeAreaSize.Width, Win32Imports.HWND_TOPMOST);
			}
			else
			{
				m_indicatorWindow.HideGazePointHistory();
			}

			// Pointer and trail are still drawn while eye input is disabled; only cursor moves and
			// clicks are skipped.
			if (!IsEyeInputEnabled)
			{
				return;
			}
			if (ClickByMouse)
			{
				// スイッチでクリックするので、カーソルを視線の位置に動かすだけ
				m_indicatorWindow.StopCountAnimation();
				MiscHelper.SendMouseMove(point);
				return;
			}

			// 注視: 視線が GazeAreaSize の範囲に GazeCountDownStartDelayTime 留まるとカウントダウンを始め、範囲を出ると止める
			if (m_gazeAreaCenter == null ||
				Math.Abs(point.X - m_gazeAreaCenter.Value.X) > GazeAreaSize.Width / 2 ||
				Math.Abs(point.Y - m_gazeAreaCenter.Value.Y) > GazeAreaSize.Height / 2)
			{
				// Leaving the box re-centres it on the new point and restarts timing. With
				// GazeAreaSize 100 and center (500, 500), the box holds while the point stays
				// within 450 to 550 on both axes.
				m_indicatorWindow.StopCountAnimation();
				m_gazeAreaCenter = point;
				m_gazeAreaEnteredTime = now;
				return;
			}

			// IsCounting keeps a running countdown from being restarted on each sample. With a 0.5
			// s delay and entry at t=0, the first sample at or after t=0.5 starts it.
			if (!m_indicatorWindow.IsCounting && (now - m_gazeAreaEnteredTime).TotalSeconds >= GazeCountDownStartDelayTime)
			{
				Point center = m_gazeAreaCenter.Value;
				// 登録されたウィンドウの上では、クリックできるコントロールがあるところでだけ数える
				IEyeGazeClickable clickable = m_clickables.FirstOrDefault(c => c.CanClick(center, false));
				// If no registered window accepts the point, counting proceeds; over a registered
				// window it proceeds only on a focusable control.
				if (clickable == null || clickable.GetFocusableControl(center) != null)
				{
					m_indicatorWindow.StartCountAnimation(center, TimeSpan.FromSeconds(GazeCountDownTime), CountModes.Click);
				}
			}
		}

		private void IndicatorWindow_TimeElapsed(object sender, EventArgs e)
		{
			// The box center, not the latest averaged point, is the target, so jitter during the
			// countdown does not move the click.
			Point point = m_gazeAreaCenter.Value;
			// 次のクリックには、もう一度注視が要る
			m_indicatorWindow.StopCountAnimation();
			// Clearing the center makes the next sample start a new box, so another click needs a
			// full delay and countdown.
			m_gazeAreaCenter = null;

			IEyeGazeClickable clickable = m_clickables.FirstOrDefault(c => c.CanInvokeClick(point, false));
			if (clickable != null)
			{
				clickable.InvokeClick(MouseButtons.Left, ClickModes.Click, point);
			}
			else
			{
				// The cursor is moved first so the synthesized click lands at the gaze point.
				MiscHelper.SendMouseMove(point);
				MiscHelper.SendMouseClickEvent(true, false);
			}
		}
	}
}
