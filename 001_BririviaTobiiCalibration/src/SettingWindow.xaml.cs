/*
 * Lets the user pick the active calibration setting from a combo box filled from
 * CalibrationSettingManager and register new settings through EditCalibrationSettingWindow. On
 * accept, it stores the chosen ID in the application settings and closes as a confirmed dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Bririvia.TobiiCalibration.Tobii;

namespace Bririvia.TobiiCalibration
{
    /// <summary>
    /// SettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class SettingWindow : Window
    {
        /// <summary>
        /// The combo box's ItemsSource, which ResetSettingComboBoxItems clears and refills from the
        /// manager each time it runs.
        /// </summary>
        private ObservableCollection<CalibrationSetting> m_calibrationSettings;

        /// <summary>
        /// インスタンスを初期化する。
        /// </summary>
        public SettingWindow()
        {
            InitializeComponent();

            this.m_calibrationSettings = new ObservableCollection<CalibrationSetting>();
            this.ResetSettingComboBoxItems();
        }

        /// <summary>
        /// キャリブレーション設定コンボボックスの値を更新する。
        /// </summary>
        private void ResetSettingComboBoxItems()
        {
            this.m_calibrationSettings.Clear();
            CalibrationSetting selectedSetting = null;
            foreach (CalibrationSetting setting in CalibrationSettingManager.Instance.Settings)
            {
                this.m_calibrationSettings.Add(setting);
                // The comparison against the saved ID is culture-sensitive. If several settings
                // share the ID, the last one wins, and a null saved ID matches no setting with a
                // non-null ID.
                if (string.Compare(setting.ID, Properties.Settings.Default.SelectedCalibrationID, StringComparison.CurrentCulture) == 0)
                {
                    selectedSetting = setting;
                }
            }

            // 選択行が指定されていなければ、先頭を選択状態にしておく
            if (selectedSetting == null && this.m_calibrationSettings.Count > 0)
            {
                selectedSetting = this.m_calibrationSettings[0];
            }

            // With no settings at all, selectedSetting stays null and the combo box shows no
            // selection.
            this.SettingComboBox.ItemsSource = this.m_calibrationSettings;
            this.SettingComboBox.SelectedItem = selectedSetting;
        }

        /// <summary>
        /// キャリブレーション設定登録ボタンがクリックされた時のイベントハンドラ。
        /// </summary>
        private void RegisterCalibrationSettingButton_Click(object sender, RoutedEventArgs e)
        {
            EditCalibrationSettingWindow wnd = new EditCalibrationSettingWindow();
            wnd.Owner = this;
            bool? result = wnd.ShowDialog();
            // ShowDialog returns false or null when the editor is cancelled; only true reloads the
            // list so the new setting appears.
            if (result.GetValueOrDefault() == true)
            {
                this.ResetSettingComboBoxItems();
            }
        }

        /// <summary>
        /// 設定ウィンドウの承認ボタンがクリックされた時のイベントハンドラ。
        /// </summary>
        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            // A null selection, for example from an empty list, clears the saved ID rather than
            // keeping the old one.
            CalibrationSetting setting = this.SettingComboBox.SelectedItem as CalibrationSetting;
            if (setting != null)
            {
                Properties.Settings.Default.SelectedCalibrationID = setting.ID;
            }
            else
            {
                Properties.Settings.Default.SelectedCalibrationID = null;
            }
            // Save persists the choice at once, before the window closes.
            Properties.Settings.Default.Save();

            // Setting DialogResult on a window shown with ShowDialog closes it and makes
            // ShowDialog return true to the caller.
            this.DialogResult = true;
            e.Handled = true;
        }
    }
}
