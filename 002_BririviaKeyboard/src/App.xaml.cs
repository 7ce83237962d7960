/*
 * Starts the application: copies saved settings into the shared EyeGazeClient, shows the main
 * window, then connects a device client chosen by the EyeTrackerType setting. On exit it
 * disconnects the device before saving settings. It also runs the license program on a worker
 * thread, either passing its completion to a caller's continuation or blocking until its exit code
 * is known.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

using Bririvia.Keyboard.Common.EyeGaze;
using Bririvia.Keyboard.Common.EyeGaze.TM5;
using Bririvia.Keyboard.Common.EyeGaze.Tobii;
using Bririvia.Keyboard.Properties;

namespace Bririvia.Keyboard
{
	/// <summary>
	/// App.xaml の相互作用ロジック
	/// </summary>
	public partial class App : Application
	{
		/// <summary>
		/// 起動時処理。設定を視線入力の処理に渡し、メインウィンドウを表示して、設定されたアイトラッカーに接続する。
		/// </summary>
		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);

			EyeGazeClient client = EyeGazeClient.Instance;
			client.AverageGazePoints = Settings.Default.AverageGazePoints;
			client.GazeCountDownStartDelayTime = Settings.Default.GazeCountDownStartTime;
			client.GazeCountDownTime = Settings.Default.GazeTime;
			client.ExpandRate = Settings.Default.ExpandRatio;
			client.GazeAreaSize = new Size(Settings.Default.GazeAreaSize, Settings.Default.GazeAreaSize);
			client.GazeDisplayMode = Settings.Default.ShowGazeHistory;
			client.ClickByMouse = Settings.Default.ClickBySwitch;
			client.HideEyePointerOnEyeInputDisabled = Settings.Default.HideEyePointerOnEyeInputDisabled;
			client.IsEyeInputEnabled = Settings.Default.AutoEyeInputEnabled;

			// The window is built after the client is configured because its constructor reads
			// IsEyeInputEnabled and ClickByMouse to set its toggle and text.
			MainWindow window = new MainWindow();
			this.MainWindow = window;
			window.Show();

			// Only a case-insensitive match on "TM5" selects the network client; any other value
			// falls back to TobiiClient.
			if (string.Compare(Settings.Default.EyeTrackerType, "TM5", StringComparison.OrdinalIgnoreCase) == 0)
			{
				client.Start(new TM5Client(Settings.Default.TM5Host, Settings.Default.TM5Port));
			}
			else
			{
				client.Start(new TobiiClient());
			}
		}

		/// <summary>
		/// 終了時処理。
		/// </summary>
		protected override void OnExit(ExitEventArgs e)
		{
			// Stop detaches the device handlers first, so no more eye data is queued to the
			// dispatcher during shutdown.
			EyeGazeClient.Instance.Stop();
			Settings.Default.Save();

			base.OnExit(e);
		}

		/// <summary>
		/// ライセンスプログラム bririviaLicense.exe を起動し、終わったら onExit を呼ぶ。
		/// </summary>
		/// <param name="onExit">終了時に呼ぶ処理。起動できなかった場合は失敗したタスクが渡る</param>
		/// <param name="check">ライセンスの確認だけを行う (/Check) 場合、true</param>
		public static void LaunchLicenseExe(Action<Task> onExit, bool check)
		{
			// With no scheduler given, onExit may run off the UI thread; a process that fails to
			// start reaches it as a faulted task.
			RunLicenseExe(check).ContinueWith(onExit);
		}

		/// <summary>
		/// ライセンスされているかどうか。ライセンスプログラムを /Check で起動し、終了コード 0 の場合だけ true。
		/// </summary>
		public static bool CheckLicensed()
		{
			try
			{
				// Result blocks the caller until the license program exits; a failed start
				// surfaces as an AggregateException, which is logged and treated as unlicensed.
				return RunLicenseExe(true).Result == 0;
			}
			catch (AggregateException ex)
			{
				ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, ex.InnerException.ToString());
				return false;
			}
		}

		private static Task<int> RunLicenseExe(bool check)
		{
			// The program is looked up next to the entry executable and runs with that folder as
			// its working directory.
			string folder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
			return Task.Run(() =>
			{
				using (Process process = new Process())
				{
					process.StartInfo.FileName = Path.Combine(folder, "bririviaLicense.exe");
					process.StartInfo.Arguments = check ? "/Check" : string.Empty;
					process.StartInfo.WorkingDirectory = folder;
					process.Start();
					process.WaitForExit();
					return process.ExitCode;
				}
			});
		}
	}
}
