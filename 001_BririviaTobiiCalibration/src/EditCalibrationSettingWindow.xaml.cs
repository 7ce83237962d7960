/*
 * Edits calibration settings and point animations on cloned working copies, and writes them back
 * to CalibrationSettingManager only when Accept is clicked. The constructor clones each setting
 * and animation from the manager into local collections that the list boxes bind to. Selecting a
 * setting fills m_calibrationPoints with that setting's own point objects. Point add, remove and
 * move then change both m_calibrationPoints and the setting's CalibrationPoints in step, so their
 * indices stay equal. The animation combo box shows a leading "なし" entry followed by the working
 * animations, and a point's AnimationID is resolved through an ID dictionary; Cancel writes
 * nothing back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;

using Microsoft.Win32;

using Bririvia.TobiiCalibration.Properties;

namespace Bririvia.TobiiCalibration
{
    /// <summary>
    /// キャリブレーション設定を編集するウィンドウ
    /// </summary>
    public partial class EditCalibrationSettingWindow : Window
    {
        /// <summary>
        /// フィールドを宣言します。
        /// </summary>
        private ObservableCollection<CalibrationPoint> m_calibrationPoints;
        /// <summary>
        /// Clones of the manager's settings, bound to CalibrationSettingListBox and copied back to
        /// the manager as a whole on Accept.
        /// </summary>
        private ObservableCollection<CalibrationSetting> m_calibrationSettings;
        /// <summary>
        /// Working clones of the manager's animations; AnimationSettingWindow is given this list,
        /// and the combo source and dictionary are rebuilt from it.
        /// </summary>
        private ObservableCollection<CalibrationPointAnimationSetting> m_animations;
        /// <summary>
        /// Combo box source: a placeholder at index 0 followed by every entry of m_animations, in
        /// order.
        /// </summary>
        private ObservableCollection<CalibrationPointAnimationSetting> m_animationItemsSource;
        /// <summary>
        /// Maps an animation ID to its entry in m_animations, so a point's AnimationID can be
        /// resolved and stale IDs detected.
        /// </summary>
        private Dictionary<string, CalibrationPointAnimationSetting> m_animationDictionary;
        /// <summary>
        /// True while UpdateAnimationDataSource rebuilds the combo source, so the selection changes
        /// that the rebuild causes are not written into the selected point.
        /// </summary>
        private bool m_updatingAnimationComboBox;

        #region Methods

        /// <summary>
        /// EditCalibrationSettingWindowの新しいインスタンスを初期化します。
        /// </summary>
        public EditCalibrationSettingWindow()
        {
            // Must run first, because every later step touches named controls created by the XAML.
            InitializeComponent();

            // Clones are edited so the manager's settings stay untouched until Accept.
            m_calibrationSettings = new ObservableCollection<CalibrationSetting>();
            foreach (CalibrationSetting setting in CalibrationSettingManager.Instance.Settings)
            {
                m_calibrationSettings.Add(setting.Clone());
            }

            m_animations = new ObservableCollection<CalibrationPointAnimationSetting>();
            foreach (CalibrationPointAnimationSetting animation in CalibrationSettingManager.Instance.AnimationSettings)
            {
                m_animations.Add(animation.Clone());
            }

            CalibrationSettingListBox.ItemsSource = m_calibrationSettings;

            // The dictionary and items source must exist before UpdateAnimationDataSource fills
            // them.
            m_animationDictionary = new Dictionary<string, CalibrationPointAnimationSetting>();
            m_animationItemsSource = new ObservableCollection<CalibrationPointAnimationSetting>();
            UpdateAnimationDataSource();

            m_calibrationPoints = new ObservableCollection<CalibrationPoint>();
            PointListBox.ItemsSource = m_calibrationPoints;
            AnimationComboBox.ItemsSource = m_animationItemsSource;

            // Nothing is selected yet, so these calls disable the edit panels and buttons and set
            // the initial Accept state.
            UpdatePointEditControlState();
            UpdateCalibrationSettingEditControlState();
            UpdateAcceptButtonEnabled();
        }

        #endregion

        #region キャリブレーション設定

        private void CalibrationSettingListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Cleared first, so the point list is empty when the selection becomes null.
            m_calibrationPoints.Clear();

            var setting = CalibrationSettingListBox.SelectedItem as CalibrationSetting;
            if (setting != null)
            {
                // Shows the stored start mode; checking a radio button also raises its Checked
                // handler, which writes the mode back to this setting.
                if (setting.PointCalibrationStartMode == PointCalibrationStartModes.KeyPress)
                {
                    PointCalibrationStartOnKeyDownRadioButton.IsChecked = true;
                }
                else
                {
                    PointCalibrationStartOnTimeElapsedRadioButton.IsChecked = true;
                }

                foreach (CalibrationPoint point in setting.CalibrationPoints)
                {
                    // The same point objects are added, not copies, so edits made through the
                    // point list change the setting's points directly.
                    m_calibrationPoints.Add(point);
                }
            }
            else
            {
                // With no setting selected, neither start mode is shown.
                PointCalibrationStartOnTimeElapsedRadioButton.IsChecked = false;
                PointCalibrationStartOnKeyDownRadioButton.IsChecked = false;
            }

            if (CalibrationSettingListBox.SelectedItem != null)
            {
                SettingPanel.IsEnabled = true;
            }
            else
            {
                SettingPanel.IsEnabled = false;
            }

            UpdateCalibrationSettingEditControlState();
        }

        private void AddCalibrationSettingButton_Click(object sender, RoutedEventArgs e)
        {
            // Selecting the new setting raises CalibrationSettingListBox_SelectionChanged, which
            // loads its points and updates the edit controls.
            var setting = CalibrationSetting.CreateNewCalibrationSetting();
            m_calibrationSettings.Add(setting);
            CalibrationSettingListBox.SelectedItem = setting;
            e.Handled = true;
        }

        private void RemoveCalibrationSettingButton_Click(object sender, RoutedEventArgs e)
        {
            var setting = CalibrationSettingListBox.SelectedItem as CalibrationSetting;
            // Removing the selected item clears the list's selection, which raises
            // SelectionChanged and disables the setting controls.
            m_calibrationSettings.Remove(setting);
            // Removing the only invalid setting can make the rest valid, so the Accept state is
            // rechecked.
            UpdateAcceptButtonEnabled();
            e.Handled = true;
        }

        private void MoveUpCalibrationSettingButton_Click(object sender, RoutedEventArgs e)
        {
            // Move up is enabled only when index > 0, so index - 1 stays in range; for example,
            // index 2 moves to 1.
            int index = m_calibrationSettings.IndexOf((CalibrationSetting)CalibrationSettingListBox.SelectedItem);
            m_calibrationSettings.Move(index, index - 1);
            // The moved setting may now be first or last, so the move buttons are re-evaluated.
            UpdateCalibrationSettingEditControlState();
            e.Handled = true;
        }

        private void MoveDownCalibrationSettingButton_Click(object sender, RoutedEventArgs e)
        {
            int index = m_calibrationSettings.IndexOf((CalibrationSetting)CalibrationSettingListBox.SelectedItem);
            m_calibrationSettings.Move(index, index + 1);
            UpdateCalibrationSettingEditControlState();
            e.Handled = true;
        }

        /// <summary>
        /// Move buttons follow the position: with three settings, index 0 disables Up, index 2
        /// disables Down, and index 1 enables both.
        /// </summary>
        private void UpdateCalibrationSettingEditControlState()
        {
            if (CalibrationSettingListBox.SelectedItem != null)
            {
                SettingPanel.IsEnabled = true;
            }
            else
            {
                SettingPanel.IsEnabled = false;
            }

            if (CalibrationSettingListBox.SelectedItem != null)
            {
                RemoveCalibrationSettingButton.IsEnabled = true;
                SettingPanel.IsEnabled = true;

                var setting = (CalibrationSetting)CalibrationSettingListBox.SelectedItem;
                int index = m_calibrationSettings.IndexOf(setting);
                MoveUpCalibrationSettingButton.IsEnabled = index > 0;
                MoveDownCalibrationSettingButton.IsEnabled = index < m_calibrationSettings.Count - 1;
                return;
            }

            SettingPanel.IsEnabled = false;
            RemoveCalibrationSettingButton.IsEnabled = false;
            MoveUpCalibrationSettingButton.IsEnabled = false;
            MoveDownCalibrationSettingButton.IsEnabled = false;
        }

        private void NameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A name change can make a blank name valid or a valid name blank, so the Accept state
            // is rechecked.
            UpdateAcceptButtonEnabled();
        }

        private void PointCalibrationStartOnTimeElapsedRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // The null check covers radio Checked events raised while no setting is selected.
            var setting = CalibrationSettingListBox.SelectedItem as CalibrationSetting;
            if (setting != null)
            {
                setting.PointCalibrationStartMode = PointCalibrationStartModes.TimeElapsed;
            }
        }

        private void PointCalibrationStartOnKeyDownRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            var setting = CalibrationSettingListBox.SelectedItem as CalibrationSetting;
            if (setting != null)
            {
                setting.PointCalibrationStartMode = PointCalibrationStartModes.KeyPress;
            }
        }

        #endregion

        #region キャリブレーション点

        private void PointListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePointEditControlState();
            e.Handled = true;
        }

        /// <summary>
        /// Enables the point controls for the selected point and selects its animation in the combo
        /// box; selecting a combo item raises AnimationComboBox_SelectionChanged, which writes that
        /// item's ID to the point.
        /// </summary>
        private void UpdatePointEditControlState()
        {
            if (PointListBox.SelectedItem != null)
            {
                RemovePointButton.IsEnabled = true;
                PointEditPanel.IsEnabled = true;

                var point = (CalibrationPoint)PointListBox.SelectedItem;
                int index = m_calibrationPoints.IndexOf(point);
                MoveUpPointButton.IsEnabled = index > 0;
                MoveDownPointButton.IsEnabled = index < m_calibrationPoints.Count - 1;

                // The animation is shown only when the ID is non-blank and still present in the
                // dictionary.
                if (!string.IsNullOrWhiteSpace(point.AnimationID) && m_animationDictionary.ContainsKey(point.AnimationID))
                {
                    AnimationComboBox.SelectedItem = m_animationDictionary[point.AnimationID];
                    return;
                }

                // Index 0 is the "なし" placeholder that UpdateAnimationDataSource inserts, used
                // when the point has no known animation.
                AnimationComboBox.SelectedIndex = 0;
                return;
            }

            PointEditPanel.IsEnabled = false;
            RemovePointButton.IsEnabled = false;
            MoveUpPointButton.IsEnabled = false;
            MoveDownPointButton.IsEnabled = false;
            // With no point selected, AnimationComboBox_SelectionChanged finds no point and
            // changes nothing.
            AnimationComboBox.SelectedItem = null;
        }

        private void AddPointButton_Click(object sender, RoutedEventArgs e)
        {
            // A new point starts with a 100 x 100 image size.
            var point = new CalibrationPoint() { ImageWidth = 100, ImageHeight = 100 };
            m_calibrationPoints.Add(point);

            var setting = CalibrationSettingListBox.SelectedItem as CalibrationSetting;
            // The point is also appended to the setting, so both lists keep the same order and
            // count.
            setting.CalibrationPoints.Add(point);

            PointListBox.SelectedItem = point;
            // Adding a point can make a setting with no points valid.
            UpdateAcceptButtonEnabled();
            e.Handled = true;
        }

        private void RemovePointButton_Click(object sender, RoutedEventArgs e)
        {
            var point = (CalibrationPoint)PointListBox.SelectedItem;
            m_calibrationPoints.Remove(point);

            var setting = CalibrationSettingListBox.SelectedItem as CalibrationSetting;
            setting.CalibrationPoints.Remove(point);

            // Removing the last point of a setting makes it invalid, which disables Accept.
            UpdateAcceptButtonEnabled();
            e.Handled = true;
        }

        private void MoveUpPointButton_Click(object sender, RoutedEventArgs e)
        {
            var point = (CalibrationPoint)PointListBox.SelectedItem;
            int index = m_calibrationPoints.IndexOf(point);
            m_calibrationPoints.Move(index, index - 1);

            var setting = CalibrationSettingListBox.SelectedItem as CalibrationSetting;
            // Repeats the Move on the setting's list using the same indices, which works because
            // both lists hold the same order; for example, index 1 goes to 0 in both.
            setting.CalibrationPoints.RemoveAt(index);
            setting.CalibrationPoints.Insert(index - 1, point);

            UpdatePointEditControlState();
            e.Handled = true;
        }

        private void MoveDownPointButton_Click(object sender, RoutedEventArgs e)
        {
            var point = (CalibrationPoint)PointListBox.SelectedItem;
            int index = m_calibrationPoints.IndexOf(point);
            m_calibrationPoints.Move(index, index + 1);

            var setting = CalibrationSettingListBox.SelectedItem as CalibrationSetting;
            // Same mirroring as moving up: the point taken from index goes to index + 1 in the
            // setting's list.
            setting.CalibrationPoints.RemoveAt(index);
            setting.CalibrationPoints.Insert(index + 1, point);

            UpdatePointEditControlState();
            e.Handled = true;
        }

        private void SelectImageButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog();

            // The dialog starts in the last image folder if it still exists, otherwise in the
            // user's Pictures folder.
            if (!string.IsNullOrWhiteSpace(Settings.Default.ImageFolder) && Directory.Exists(Settings.Default.ImageFolder))
            {
                dialog.InitialDirectory = Settings.Default.ImageFolder;
            }
            else
            {
                dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            }

            dialog.Filter = Properties.Resources.ImageVideoFileFilter;
            dialog.Multiselect = false;

            // On OK, the path is stored on the point bound to ImageFileTextBox, and its folder is
            // remembered and saved at once.
            if (dialog.ShowDialog(this) == true)
            {
                ((CalibrationPoint)ImageFileTextBox.DataContext).ImageFile = dialog.FileName;
                Settings.Default.ImageFolder = Path.GetDirectoryName(dialog.FileName);
                Settings.Default.Save();
            }

            e.Handled = true;
        }

        private void SelectSoundButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog();

            // The dialog starts in the last sound folder if it still exists, otherwise in the
            // user's Music folder.
            if (!string.IsNullOrWhiteSpace(Settings.Default.SoundFolder) && Directory.Exists(Settings.Default.SoundFolder))
            {
                dialog.InitialDirectory = Settings.Default.SoundFolder;
            }
            else
            {
                dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            }

            dialog.Filter = Properties.Resources.SoundFileFilter;
            dialog.Multiselect = false;

            // On OK, the sound path is stored on the point bound to ImageFileTextBox, and its
            // folder is remembered and saved at once.
            if (dialog.ShowDialog(this) == true)
            {
                ((CalibrationPoint)ImageFileTextBox.DataContext).SoundFile = dialog.FileName;
                Settings.Default.SoundFolder = Path.GetDirectoryName(dialog.FileName);
                Settings.Default.Save();
            }

            e.Handled = true;
        }

        #endregion

        #region アニメーション

        private void UpdateAnimationDataSource()
        {
            // Clearing the items source resets the combo selection, which would otherwise clear
            // the selected point's AnimationID; the finally block resets the flag even if the
            // rebuild throws.
            m_updatingAnimationComboBox = true;
            try
            {
                m_animationItemsSource.Clear();
                m_animationDictionary.Clear();

                // The placeholder always sits at index 0, where UpdatePointEditControlState looks
                // for it.
                m_animationItemsSource.Add(new CalibrationPointAnimationSetting() { Name = "なし" });
                foreach (CalibrationPointAnimationSetting animation in m_animations)
                {
                    m_animationItemsSource.Add(animation);
                    // The indexer overwrites instead of throwing, so for a duplicate ID the later
                    // animation wins.
                    m_animationDictionary[animation.ID] = animation;
                }
            }
            finally
            {
                m_updatingAnimationComboBox = false;
            }
        }

        private void RegisterAnimationButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new AnimationSettingWindow(m_animations) { Owner = this };
            if (window.ShowDialog() == true)
            {
                // The combo source and dictionary are rebuilt only when the animation window
                // returns true.
                UpdateAnimationDataSource();

                //削除されたアニメーションを参照している点の設定を解除する
                foreach (CalibrationSetting setting in m_calibrationSettings)
                {
                    foreach (CalibrationPoint point in setting.CalibrationPoints)
                    {
                        // Every setting is checked, not just the selected one, so no point keeps
                        // an ID that is no longer in the dictionary.
                        if (!string.IsNullOrEmpty(point.AnimationID) && !m_animationDictionary.ContainsKey(point.AnimationID))
                        {
                            point.AnimationID = null;
                        }
                    }
                }

                // The rebuild reset the combo selection, so it is set again for the current point.
                UpdatePointEditControlState();
            }
        }

        private void AnimationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_updatingAnimationComboBox)
            {
                return;
            }

            var animation = AnimationComboBox.SelectedItem as CalibrationPointAnimationSetting;
            var point = PointListBox.SelectedItem as CalibrationPoint;
            if (point != null)
            {
                // A null selection clears the point's animation; any item, including the
                // placeholder, stores that item's ID.
                if (animation != null)
                {
                    point.AnimationID = animation.ID;
                    return;
                }

                point.AnimationID = null;
            }
        }

        #endregion

        #region OK/キャンセル

        /// <summary>
        /// Accept is enabled only when every setting has a non-blank name and at least one point;
        /// with no settings at all it is enabled. Example: two settings where the second has zero
        /// points disables it.
        /// </summary>
        private void UpdateAcceptButtonEnabled()
        {
            foreach (CalibrationSetting setting in m_calibrationSettings)
            {
                if (string.IsNullOrWhiteSpace(setting.Name) || setting.CalibrationPoints.Count <= 0)
                {
                    AcceptButton.IsEnabled = false;
                    return;
                }
            }

            AcceptButton.IsEnabled = true;
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            // Replaces the manager's lists with the working copies, rebuilds its animation lookup,
            // and then saves.
            CalibrationSettingManager.Instance.Settings.Clear();
            CalibrationSettingManager.Instance.Settings.AddRange(m_calibrationSettings);
            CalibrationSettingManager.Instance.AnimationSettings.Clear();
            CalibrationSettingManager.Instance.AnimationSettings.AddRange(m_animations);
            CalibrationSettingManager.Instance.UpdateAnimationDictionary();
            CalibrationSettingManager.Instance.Save();

            // Setting DialogResult closes the dialog and returns true to the caller of ShowDialog.
            DialogResult = true;
            e.Handled = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes without writing anything back, so the manager keeps its previous settings and
            // animations.
            DialogResult = false;
            e.Handled = true;
        }

        #endregion
    }
}
