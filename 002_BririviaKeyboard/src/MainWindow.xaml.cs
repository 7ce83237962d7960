using System;
using System.Windows;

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
		private SettingWindow m_settingWindow;

		public MainWindow()
		{
			InitializeComponent();
			this.Title = Properties.Resources.ApplicationName;
			EyeInputToggleButton.IsChecked = EyeGazeClient.Instance.IsEyeInputEnabled;
			OnSwitchSettingChanged();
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
			EyeGazeClient.Instance.IsEyeInputEnabled = EyeInputToggleButton.IsChecked == true;
			e.Handled = true;
		}

		private void SettingButton_Click(object sender, RoutedEventArgs e)
		{
			if (m_settingWindow == null)
			{
				m_settingWindow = new SettingWindow();
				m_settingWindow.Owner = this;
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
