/*
 * Shows the main window, lets the user switch eye input on and off and open a single settings
 * window, and accepts settings from other processes. Messages are hooked once the window handle
 * exists; a WM_COPYDATA string of name=value pairs is parsed, saved to settings, converted to the
 * values EyeGazeClient uses and pushed to it, then the click-mode text and any open settings
 * window are refreshed.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

using Bririvia.Keyboard.Common;
using Bririvia.Keyboard.Common.EyeGaze;
using Bririvia.Keyboard.Properties;

namespace Bririvia.Keyboard
{
	/// <summary>
	/// メインウィンドウ。視線入力の切り替えと設定画面を開く。
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Non-null only while the settings window is open; its Closed handler clears it.
		/// </summary>
		private SettingWindow m_settingWindow;

		public MainWindow()
		{
			InitializeComponent();
			this.Title = Properties.Resources.ApplicationName;
			EyeInputToggleButton.IsChecked = EyeGazeClient.Instance.IsEyeInputEnabled;
			// Reads EyeGazeClient, so the client must be configured before this window is built.
			OnSwitchSettingChanged();
		}

		protected override void OnSourceInitialized(EventArgs e)
		{
			// The hook is added here because the window handle does not exist until the source is
			// initialized.
			base.OnSourceInitialized(e);
			// 他のプログラムから WM_COPYDATA で設定を受け取る
			HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WndProc);
		}

		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			if (msg == Win32Imports.WM_COPYDATA)
			{
				// データは UTF-16 の文字列 (例: "AverageLevel=0;GazeTimeLevel=2;ClickBySwitch=True")
				var data = (Win32Imports.COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(Win32Imports.COPYDATASTRUCT));
				// cbData is in bytes, so it is halved for UTF-16 characters and trailing nulls are
				// trimmed; 22 bytes give 11 characters.
				ApplyIpcSettings(Marshal.PtrToStringUni(data.lpData, data.cbData / 2).TrimEnd('\0'));
				handled = true;
				// Setting handled and returning 1 tells the sender the message was processed;
				// other messages return zero.
				return new IntPtr(1);
			}
			return IntPtr.Zero;
		}

		/// <summary>
		/// IPC で受け取った設定 (AverageLevel と GazeTimeLevel は S・M・L の番号) を保存して視線入力の処理に渡し、
		/// 開いている設定画面に知らせる。
		/// </summary>
		private void ApplyIpcSettings(string text)
		{
			foreach (string item in text.Split(';'))
			{
				// Limit 2 keeps any further = in the value; items without =, unknown names and
				// unparsable values such as "GazeTimeLevel=x" leave settings unchanged.
				string[] pair = item.Split(new[] { '=' }, 2);
				string name = pair[0].Trim();
				int level;
				bool flag;
				if (pair.Length != 2)
				{
					continue;
				}
				if (name == "AverageLevel" && int.TryParse(pair[1], out level))
				{
					Settings.Default.AverageLevel = level;
				}
				else if (name == "GazeTimeLevel" && int.TryParse(pair[1], out level))
				{
					Settings.Default.GazeTimeLevel = level;
				}
				else if (name == "ClickBySwitch" && bool.TryParse(pair[1], out flag))
				{
					Settings.Default.ClickBySwitch = flag;
				}
			}

			// Derived values are recomputed even when a message changes neither level, so they
			// always match the stored levels.
			Settings.Default.AverageGazePoints = SettingWindow.GetAverageGazePointsFromAverageLevelValue(Settings.Default.AverageLevel);
			Settings.Default.GazeTime = SettingWindow.GetGazeTimeLevelValue(Settings.Default.GazeTimeLevel);
			EyeGazeClient.Instance.AverageGazePoints = Settings.Default.AverageGazePoints;
			EyeGazeClient.Instance.GazeCountDownTime = Settings.Default.GazeTime;
			EyeGazeClient.Instance.ClickByMouse = Settings.Default.ClickBySwitch;
			OnSwitchSettingChanged();
			// The open settings window is told last, after settings and client hold the new
			// values.
			if (m_settingWindow != null)
			{
				m_settingWindow.OnIpcSettingChanged();
			}
		}

		/// <summary>
		/// スイッチでクリックするか注視でクリックするかの表示を更新する。
		/// </summary>
		public void OnSwitchSettingChanged()
		{
			ClickModeText.Text = EyeGazeClient.Instance.ClickByMouse ? "スイッチでクリックします" : "注視でクリックします";
		}

		/// <summary>
		/// Tobii の設定プログラムを起動する。
		/// </summary>
		public void LaunchTobiiSettingApp()
		{
			MiscHelper.LaunchProcess(Settings.Default.TobiiSettingAppPath, string.Empty);
		}

		private void EyeInputToggleButton_Click(object sender, RoutedEventArgs e)
		{
			// IsChecked is a nullable bool; only true enables eye input.
			EyeGazeClient.Instance.IsEyeInputEnabled = EyeInputToggleButton.IsChecked == true;
			e.Handled = true;
		}

		private void SettingButton_Click(object sender, RoutedEventArgs e)
		{
			if (m_settingWindow == null)
			{
				m_settingWindow = new SettingWindow();
				m_settingWindow.Owner = this;
				// Clearing on close makes the next click create a new window instead of activating
				// a closed one.
				m_settingWindow.Closed += (s, args) => m_settingWindow = null;
				m_settingWindow.Show();
			}
			else
			{
				m_settingWindow.Activate();
			}
			e.Handled = true;
		}
	}
}
