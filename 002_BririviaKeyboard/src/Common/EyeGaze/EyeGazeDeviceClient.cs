/*
 * Base for eye tracker connections: subclasses implement connecting and calibration and report
 * through the two protected raise methods, whose events EyeGazeClient subscribes to.
 */
using System;
using System.Threading.Tasks;

namespace Bririvia.Keyboard.Common.EyeGaze
{
	/// <summary>
	/// 視線入力デバイスのクライアントの基底。イベントはデバイス側のスレッドで発生する。
	/// </summary>
	internal abstract class EyeGazeDeviceClient
	{
		/// <summary>
		/// 接続、切断、接続失敗を知らせる。
		/// </summary>
		public event EventHandler<ReportConnectionResultEventArgs> ReportConnectionResult;

		/// <summary>
		/// 視線の位置を知らせる。
		/// </summary>
		public event EventHandler<ReportEyeDataEventArgs> ReportEyeData;

		public abstract void Connect();

		public abstract void Disconnect();

		/// <summary>
		/// EyeGazeClient checks this before calling CalibrateEyeDevice.
		/// </summary>
		public abstract bool CanCalibrate { get; }

		/// <summary>
		/// デバイスのキャリブレーションを行う。結果は成功した場合 true。
		/// </summary>
		public abstract Task<bool> CalibrateEyeDevice();

		/// <summary>
		/// One-point calibration is off by default, and the default method completes at once with
		/// false.
		/// </summary>
		public virtual bool CanCalibrateWithOnePoint
		{
			get { return false; }
		}

		/// <summary>
		/// 1点キャリブレーションを行う。結果は成功した場合 true。
		/// </summary>
		public virtual Task<bool> CalibrateEyeDeviceWithOnePoint()
		{
			return Task.FromResult(false);
		}

		protected void OnReportConnectionResult(ConnectionStates state)
		{
			// Copying the delegate to a local keeps the null check and the call consistent if a
			// handler is removed on another thread in between.
			var handler = ReportConnectionResult;
			if (handler != null)
			{
				handler(this, new ReportConnectionResultEventArgs(state));
			}
		}

		protected void OnReportEyeData(EyeData data)
		{
			var handler = ReportEyeData;
			if (handler != null)
			{
				handler(this, new ReportEyeDataEventArgs(data));
			}
		}
	}
}
