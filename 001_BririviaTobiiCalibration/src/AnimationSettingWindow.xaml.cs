/*
 * Edits a set of calibration-point animations in a dialog: edits go to clones of the caller's
 * animations, and only Accept copies them back, so Cancel leaves the caller's collection
 * untouched. For the selected animation, m_keyFrames mirrors its KeyFrames for the timeline, and
 * every insert, removal and re-sort is applied to both lists so they keep the same time order.
 * Moving the time slider runs UpdateCurrentTime, which interpolates the scale and angle sliders
 * between frames. Moving those sliders runs UpdateKeyFrame, which stores the values into the frame
 * at the current time. Playback animates the time slider and blocks editing while it runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Bririvia.TobiiCalibration
{
    /// <summary>
    /// Interaction logic for AnimationSettingWindow.xaml
    /// </summary>
    public partial class AnimationSettingWindow
    {
        /// <summary>
        /// The caller's collection; it is written only in AcceptButton_Click.
        /// </summary>
        private ObservableCollection<CalibrationPointAnimationSetting> m_animations;
        /// <summary>
        /// Working copies shown in AnimationListBox; every edit in the dialog goes here.
        /// </summary>
        private ObservableCollection<CalibrationPointAnimationSetting> m_editingAnimations;
        /// <summary>
        /// Mirror of the selected animation's KeyFrames bound to the timeline list; it must hold
        /// the same frames in the same order.
        /// </summary>
        private ObservableCollection<CalibrationPointAnimationKeyFrame> m_keyFrames;
        /// <summary>
        /// True while UpdateCurrentTime sets the scale and angle sliders, so the ValueChanged
        /// handlers do not write the interpolated values back into a key frame.
        /// </summary>
        private bool m_updatingScaleAngleSlider;
        /// <summary>
        /// Non-null only while playback runs; UpdateKeyFrame and the timeline selection handler use
        /// it as the "playing" flag.
        /// </summary>
        private System.Windows.Media.Animation.Storyboard m_playStoryboard;

        public AnimationSettingWindow(ObservableCollection<CalibrationPointAnimationSetting> animations)
        {
            InitializeComponent();

            SettingPanel.IsEnabled = false;

            m_animations = animations;
            m_editingAnimations = new ObservableCollection<CalibrationPointAnimationSetting>();
            foreach (var anim in m_animations)
            {
                // Cloned so that edits to the list and its frames stay out of the caller's objects
                // until Accept.
                m_editingAnimations.Add(anim.Clone());
            }
            m_keyFrames = new ObservableCollection<CalibrationPointAnimationKeyFrame>();
            this.AnimationTimeLineListBox.ItemsSource = m_keyFrames;

            this.AnimationListBox.ItemsSource = m_editingAnimations;
            UpdateAnimationEditControlState();
        }

        private void AnimationListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            this.UpdateAnimationEditControlState();
        }

        private void AddAnimationButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var newAnimation = new CalibrationPointAnimationSetting();
            newAnimation.Name = "新規アニメーション";
            // The ID is the creation time to the millisecond, so two animations added within the
            // same millisecond get equal IDs.
            newAnimation.ID = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");
            // A new animation starts with one frame at Scale 1, so it has something to play at
            // once.
            newAnimation.KeyFrames.Add(new CalibrationPointAnimationKeyFrame() { Scale = 1 });
            m_editingAnimations.Add(newAnimation);

            // Selecting the new item raises SelectionChanged, which enables the editing controls
            // for it.
            AnimationListBox.SelectedItem = newAnimation;

            e.Handled = true;
        }

        private void RemoveAnimationButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var selectedAnimation = AnimationListBox.SelectedItem as CalibrationPointAnimationSetting;
            m_editingAnimations.Remove(selectedAnimation);

            e.Handled = true;
        }

        private void MoveUpAnimationButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            int index = m_editingAnimations.IndexOf((CalibrationPointAnimationSetting)AnimationListBox.SelectedItem);
            // Move keeps the same object selected, so SelectionChanged may not fire; the state is
            // refreshed by hand so the move buttons match the new position.
            m_editingAnimations.Move(index, index - 1);

            this.UpdateAnimationEditControlState();

            e.Handled = true;
        }

        private void MoveDownAnimationButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            int index = m_editingAnimations.IndexOf((CalibrationPointAnimationSetting)AnimationListBox.SelectedItem);
            m_editingAnimations.Move(index, index + 1);

            this.UpdateAnimationEditControlState();

            e.Handled = true;
        }

        private void UpdateAnimationEditControlState()
        {
            if (AnimationListBox.SelectedItem != null)
            {
                SettingPanel.IsEnabled = true;
                PreviewGrid.Opacity = 1;
            }
            else
            {
                SettingPanel.IsEnabled = false;
                PreviewGrid.Opacity = 0.3;
            }

            // Up is enabled only when an item is above and Down only when one is below; with three
            // animations and index 0 selected, Up is off and Down is on.
            if (AnimationListBox.SelectedItem != null)
            {
                RemoveAnimationButton.IsEnabled = true;
                SettingPanel.IsEnabled = true;
                PreviewGrid.Opacity = 1;
                var selectedAnimation = (CalibrationPointAnimationSetting)AnimationListBox.SelectedItem;
                int index = m_editingAnimations.IndexOf(selectedAnimation);
                MoveUpAnimationButton.IsEnabled = index > 0;
                MoveDownAnimationButton.IsEnabled = index < m_editingAnimations.Count - 1;
            }
            else
            {
                SettingPanel.IsEnabled = false;
                PreviewGrid.Opacity = 0.3;
                RemoveAnimationButton.IsEnabled = false;
                MoveUpAnimationButton.IsEnabled = false;
                MoveDownAnimationButton.IsEnabled = false;
            }

        }

        private void AcceptButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The caller's collection now holds the edited clones, not the objects it was built
            // with.
            m_animations.Clear();
            foreach (var anim in m_editingAnimations)
            {
                m_animations.Add(anim);
            }

            this.DialogResult = true;
            e.Handled = true;
        }

        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = false;
            e.Handled = true;
        }

        private void AddKeyFrameButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var keyFrame = new CalibrationPointAnimationKeyFrame();
            // Rounded to the 0.1 grid like UpdateKeyFrame, so scale and angle edits find this frame.
            keyFrame.TimeInSecond = Math.Round(TimeSlider.Value, 1, MidpointRounding.AwayFromZero);
            keyFrame.Scale = ScaleSlider.Value;
            keyFrame.Angle = AngleSlider.Value;

            var selectedAnimation = (AnimationListBox.SelectedItem as CalibrationPointAnimationSetting);
            int idx = 0;
            // The frame goes before the first frame with a strictly later time, so it lands after
            // any frames at the same time: with frames at 0, 1 and 2 and a new frame at 1, idx is
            // 2.
            for (; idx < selectedAnimation.KeyFrames.Count; ++idx)
            {
                if (keyFrame.TimeInSecond < selectedAnimation.KeyFrames[idx].TimeInSecond)
                {
                    break;
                }
            }
            selectedAnimation.KeyFrames.Insert(idx, keyFrame);
            // The same index is used in both lists, which keeps m_keyFrames in step with
            // KeyFrames.
            m_keyFrames.Insert(idx, keyFrame);

            e.Handled = true;
        }

        private void DeleteKeyFrameButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            // The delete button lives in the timeline item template, so its DataContext is the
            // frame of that row.
            var keyFrame = button.DataContext as CalibrationPointAnimationKeyFrame;
            if (keyFrame != null)
            {
                var selectedAnimation = (AnimationListBox.SelectedItem as CalibrationPointAnimationSetting);
                selectedAnimation.KeyFrames.Remove(keyFrame);
                m_keyFrames.Remove(keyFrame);

                // The sliders are recomputed because the removed frame may have been one of those
                // the current time was interpolated from.
                UpdateCurrentTime();
            }

            e.Handled = true;
        }

        private void AnimationTimeLineListBox_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // The timeline is rebuilt from whatever animation is now its DataContext; anything
            // that is not an animation leaves it empty.
            m_keyFrames.Clear();
            var animation = AnimationTimeLineListBox.DataContext as CalibrationPointAnimationSetting;
            if (animation != null)
            {
                foreach (var f in animation.KeyFrames)
                {
                    m_keyFrames.Add(f);
                }
            }
        }

        private void AnimationTimeLineListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // During playback, selection changes must not move the sliders that the storyboard is
            // driving.
            if (m_playStoryboard == null)
            {
                var keyFrame = AnimationTimeLineListBox.SelectedItem as CalibrationPointAnimationKeyFrame;
                if (keyFrame != null)
                {
                    // The time is set first; its ValueChanged runs UpdateCurrentTime, and scale
                    // and angle are then set to the frame's own values.
                    this.TimeSlider.Value = keyFrame.TimeInSecond;
                    this.ScaleSlider.Value = keyFrame.Scale;
                    this.AngleSlider.Value = keyFrame.Angle;
                }
                else
                {
                    // With no frame selected, the sliders go back to the values interpolated at
                    // the current time.
                    this.UpdateCurrentTime();
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// キーフレームのダブルクリックで、その値を編集するダイアログを開く。
        /// </summary>
        private void AnimationTimeLineListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var keyFrame = AnimationTimeLineListBox.SelectedItem as CalibrationPointAnimationKeyFrame;
            if (keyFrame == null)
            {
                return;
            }

            // The dialog writes straight into the frame shared by both lists, so after it returns
            // true only their order needs repair.
            var window = new AnimationKeyFrameSettingWindow(keyFrame) { Owner = this };
            if (window.ShowDialog() == true)
            {
                // The time may have changed, so both lists are put back in time order; OrderBy is
                // stable, so frames with equal times keep their order.
                var selectedAnimation = (CalibrationPointAnimationSetting)AnimationListBox.SelectedItem;
                var sorted = selectedAnimation.KeyFrames.OrderBy(f => f.TimeInSecond).ToList();
                selectedAnimation.KeyFrames.Clear();
                selectedAnimation.KeyFrames.AddRange(sorted);
                m_keyFrames.Clear();
                foreach (var f in sorted)
                {
                    m_keyFrames.Add(f);
                }
                UpdateCurrentTime();
            }

            e.Handled = true;
        }

        private void TimeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateCurrentTime();
        }

        private void UpdateCurrentTime()
        {
            var selectedAnimation = (AnimationListBox.SelectedItem as CalibrationPointAnimationSetting);
            if (selectedAnimation == null)
            {
                return;
            }

            // The try/finally clears the guard flag even if a slider assignment throws, so
            // key-frame editing is not locked afterwards.
            try
            {
                m_updatingScaleAngleSlider = true;
                double time = this.TimeSlider.Value;

                CalibrationPointAnimationKeyFrame preFrame = null;
                CalibrationPointAnimationKeyFrame nextFrame = null;
                // KeyFrames is sorted by time, so preFrame ends as the last frame at or before the
                // time and nextFrame as the first frame after it.
                foreach (var f in selectedAnimation.KeyFrames)
                {
                    if (f.TimeInSecond <= time)
                    {
                        preFrame = f;
                    }
                    if (f.TimeInSecond > time)
                    {
                        nextFrame = f;
                        break;
                    }
                }

                // With no frame at or before the time, the interpolation starts from time 0 with
                // scale 1 and angle 0.
                var preTime = preFrame != null ? preFrame.TimeInSecond : 0;
                var nextTime = nextFrame != null ? nextFrame.TimeInSecond : preTime;
                // Equal times mean there is no later frame, or both lie at 0 with nothing before;
                // the earlier frame, or the defaults, are shown as they are. This branch also
                // keeps the division below from dividing by zero.
                if (preTime == nextTime)
                {
                    // display pre
                    if (preFrame != null)
                    {
                        this.ScaleSlider.Value = preFrame.Scale;
                        this.AngleSlider.Value = preFrame.Angle;
                    }
                    else
                    {
                        this.ScaleSlider.Value = 1;
                        this.AngleSlider.Value = 0;
                    }
                }
                else
                {
                    // Linear interpolation: with frames at 1 s (scale 1) and 3 s (scale 2) and the
                    // time at 2 s, per is 0.5 and the scale is 1.5.
                    var per = (time - preTime) / (nextTime - preTime);
                    var preScale = 1.0;
                    var preAngle = 0.0;
                    if (preFrame != null)
                    {
                        preScale = preFrame.Scale;
                        preAngle = preFrame.Angle;
                    }

                    this.ScaleSlider.Value = (nextFrame.Scale - preScale) * per + preScale;
                    this.AngleSlider.Value = (nextFrame.Angle - preAngle) * per + preAngle;
                }
            }
            finally
            {
                m_updatingScaleAngleSlider = false;
            }
        }

        private void ScaleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateKeyFrame();
        }

        private void AngleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateKeyFrame();
        }

        private void UpdateKeyFrame()
        {
            // Skipped while UpdateCurrentTime sets the sliders or while playback runs, so only
            // user edits become key-frame values.
            if ((m_updatingScaleAngleSlider) ||
                (this.m_playStoryboard != null))
            {
                return;
            }

            var selectedAnimation = (AnimationListBox.SelectedItem as CalibrationPointAnimationSetting);
            if (selectedAnimation == null)
            {
                return;
            }

            // Rounded to one decimal away from zero, so a time of 1.25 becomes 1.3; frames are
            // matched on this 0.1 grid.
            double time = Math.Round(this.TimeSlider.Value, 1, MidpointRounding.AwayFromZero);

            // search selected keyframe or last frame
            var targetFrame = AnimationTimeLineListBox.SelectedItem as CalibrationPointAnimationKeyFrame;
            // The selected frame is used only if its time equals the rounded time exactly.
            // Otherwise the last frame at that time is taken, matching the frame that
            // UpdateCurrentTime displays for that time.
            if ((targetFrame == null) ||
                (targetFrame.TimeInSecond != time))
            {
                targetFrame = selectedAnimation.KeyFrames.LastOrDefault(keyFrame => keyFrame.TimeInSecond == time);
            }

            // add new key frame
            if (targetFrame == null)
            {
                // No frame at this time, so the edit creates one and inserts it in time order in
                // both lists, the same way AddKeyFrameButton_Click does.
                targetFrame = new CalibrationPointAnimationKeyFrame() { TimeInSecond = time };
                // find add position
                int idx = 0;
                for (; idx < selectedAnimation.KeyFrames.Count; ++idx)
                {
                    if (targetFrame.TimeInSecond < selectedAnimation.KeyFrames[idx].TimeInSecond)
                    {
                        break;
                    }
                }

                selectedAnimation.KeyFrames.Insert(idx, targetFrame);
                m_keyFrames.Insert(idx, targetFrame);
            }

            // update scale and angle
            targetFrame.Scale = this.ScaleSlider.Value;
            targetFrame.Angle = this.AngleSlider.Value;
        }

        private void PlayAnimationButton_Click(object sender, RoutedEventArgs e)
        {
            this.StartAnimation();

            e.Handled = true;
        }

        private void StopAnimationButton_Click(object sender, RoutedEventArgs e)
        {
            this.StopAnimation();

            e.Handled = true;
        }

        private void StartAnimation()
        {
            // With no frames there is nothing to play, so the sliders stay unlocked.
            if (m_keyFrames.Count == 0)
            {
                return;
            }

            // Hit testing and tab stops are turned off rather than IsEnabled, so the user cannot
            // drag the sliders while the storyboard still animates TimeSlider.Value.
            TimeSlider.IsHitTestVisible = false;
            TimeSlider.IsTabStop = false;
            ScaleSlider.IsHitTestVisible = false;
            ScaleSlider.IsTabStop = false;
            AngleSlider.IsHitTestVisible = false;
            AngleSlider.IsTabStop = false;
            AddKeyFrameButton.IsEnabled = false;

            this.m_playStoryboard = new System.Windows.Media.Animation.Storyboard();
            // StopAnimation runs on completion, which unlocks the controls when playback reaches
            // the end.
            m_playStoryboard.Completed += new EventHandler(PlayStoryboard_Completed);
            var animation = new System.Windows.Media.Animation.DoubleAnimation();
            animation.From = 0;
            // Plays from 0 to the last frame's time in real seconds; this uses m_keyFrames being
            // sorted.
            animation.To = m_keyFrames.Last().TimeInSecond;
            animation.Duration = new Duration(TimeSpan.FromSeconds(m_keyFrames.Last().TimeInSecond));
            // Animating TimeSlider.Value raises its ValueChanged, so UpdateCurrentTime moves the
            // scale and angle sliders through the interpolated values during playback.
            System.Windows.Media.Animation.Storyboard.SetTarget(animation, this.TimeSlider);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(animation, new PropertyPath("Value"));
            this.m_playStoryboard.Children.Add(animation);
            // Begin is called as controllable, which lets StopAnimation take the storyboard off
            // again with Remove(this).
            this.m_playStoryboard.Begin(this, true);
        }

        void PlayStoryboard_Completed(object sender, EventArgs e)
        {
            this.StopAnimation();
        }

        private void StopAnimation()
        {
            if(this.m_playStoryboard != null)
            {
                // Unsubscribing with a new delegate works because delegates compare equal by
                // target and method.
                this.m_playStoryboard.Completed -= new EventHandler(PlayStoryboard_Completed);
                this.m_playStoryboard.Remove(this);
            }
            this.m_playStoryboard = null;

            TimeSlider.IsHitTestVisible = true;
            TimeSlider.IsTabStop = true;
            ScaleSlider.IsHitTestVisible = true;
            ScaleSlider.IsTabStop = true;
            AngleSlider.IsHitTestVisible = true;
            AngleSlider.IsTabStop = true;
            AddKeyFrameButton.IsEnabled = true;

            // The time is snapped to the 0.1 grid used for key frames, so the next scale or angle
            // edit targets a frame at that time.
            TimeSlider.Value = Math.Round(TimeSlider.Value, 1, MidpointRounding.AwayFromZero);
        }


    }
}
