/*
 * Adapts a TobiiCalibrater to the device client base: Connect creates it, subscribes to its gaze
 * data and starts tracking, and a startup failure is logged and reported as Failed. Each gaze
 * sample is reduced to one normalized point from whichever eyes are tracked. Calibration does not
 * go through this connection; it launches a settings program whose path comes from the saved
 * settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Bririvia.Keyboard.Properties;
using Bririvia.TobiiCalibration.Tobii;

namespace Bririvia.Keyboard.Common.EyeGaze.Tobii
{
	/// <summary>
	/// Tobii アイトラッカーのクライアント。視線はキャリブレーションプログラムの TobiiCalibrater から読む。
	/// </summary>
	internal class TobiiClient : EyeGazeDeviceClient
	{
		private TobiiCalibrater m_calibrater;

		public override void Connect()
		{
			// Subscribing before Connect means no sample is missed once tracking starts.
			m_calibrater = new TobiiCalibrater();
			m_calibrater.GazeDataReceived += Calibrater_GazeDataReceived;
			try
			{
				m_calibrater.Connect();
				// 視線は接続を知らせてから届くように、知らせた後で追跡を始める
				OnReportConnectionResult(ConnectionStates.Connected);
				m_calibrater.StartEyeTracking();
			}
			catch (Exception ex) when (ex is TobiiException || ex is DllNotFoundException)
			{
				// Only these two exception types are handled; the half-created calibrater is
				// disposed and cleared so IsConnected stays false.
				ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, ex.ToString());
				m_calibrater.Dispose();
				m_calibrater = null;
				OnReportConnectionResult(ConnectionStates.Failed);
			}
		}

		public override void Disconnect()
		{
			if (m_calibrater != null)
			{
				m_calibrater.Dispose();
				m_calibrater = null;
				// Disconnected is reported only if a calibrater existed, so repeated calls raise
				// it once.
				OnReportConnectionResult(ConnectionStates.Disconnected);
			}
		}

		private bool IsConnected
		{
			get { return m_calibrater != null; }
		}

		/// <summary>
		/// Tobii の設定プログラム (TobiiSettingAppPath) があるかどうか。デバイスのキャリブレーションはそれで行う。
		/// </summary>
		public bool CanLaunchEyeTrackingSettings
		{
			get { return !string.IsNullOrEmpty(Settings.Default.TobiiSettingAppPath) && File.Exists(Settings.Default.TobiiSettingAppPath); }
		}

		/// <summary>
		/// 接続中で、bririviaCalibration.exe が実行ファイルと同じフォルダにあるかどうか。
		/// </summary>
		public bool CanCalibrateOnBririviaCalibration
		{
			// Checked on every read, so the answer follows the executable being added or removed
			// at run time.
			get { return IsConnected && File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "bririviaCalibration.exe")); }
		}

		public override bool CanCalibrate
		{
			// Either the settings program or the calibration executable makes calibration
			// available.
			get { return CanLaunchEyeTrackingSettings || CanCalibrateOnBririviaCalibration; }
		}

		public override Task<bool> CalibrateEyeDevice()
		{
			if (!CanLaunchEyeTrackingSettings)
			{
				return Task.FromResult(false);
			}
			// The task completes at once with whether the program was launched, not with a
			// calibration result.
			return Task.FromResult(MiscHelper.LaunchProcess(Settings.Default.TobiiSettingAppPath, string.Empty));
		}

		/// <summary>
		/// 追跡できている目の視線を、両目なら平均を知らせる。追跡の判定はキャリブレーションの画面と同じ。
		/// </summary>
		private void Calibrater_GazeDataReceived(object sender, GazeDataReceivedEventArgs e)
		{
			TobiiGazeData data = e.GazeData;
			// For example, with ONLY_LEFT_EYE_TRACKED left is true and right false, so only the
			// left eye's point is reported.
			bool left = data.tracking_status == TrackingStatus.BOTH_EYES_TRACKED || data.tracking_status == TrackingStatus.ONE_EYE_TRACKED_PROBABLY_LEFT ||
				data.tracking_status == TrackingStatus.ONLY_LEFT_EYE_TRACKED;
			bool right = data.tracking_status == TrackingStatus.BOTH_EYES_TRACKED || data.tracking_status == TrackingStatus.ONE_EYE_TRACKED_PROBABLY_RIGHT ||
				data.tracking_status == TrackingStatus.ONLY_RIGHT_EYE_TRACKED;
			TobiiGazePoint2D l = data.left.gaze_point_on_display_normalized;
			TobiiGazePoint2D r = data.right.gaze_point_on_display_normalized;
			if (left && right)
			{
				// Left (0.4, 0.5) and right (0.6, 0.5) report (0.5, 0.5); if neither eye is
				// tracked, nothing is reported.
				OnReportEyeData(new EyeData((l.x + r.x) / 2, (l.y + r.y) / 2));
			}
			else if (left)
			{
				OnReportEyeData(new EyeData(l.x, l.y));
			}
			else if (right)
			{
				OnReportEyeData(new EyeData(r.x, r.y));
			}
		}
	}
}
