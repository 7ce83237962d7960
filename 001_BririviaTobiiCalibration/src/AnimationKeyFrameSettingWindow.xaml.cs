using System;

namespace Bririvia.TobiiCalibration
{
    /// <summary>
    /// Interaction logic for AnimationKeyFrameSettingWindow.xaml
    /// </summary>
    public partial class AnimationKeyFrameSettingWindow
    {
        private CalibrationPointAnimationKeyFrame m_keyframe;

        public AnimationKeyFrameSettingWindow(CalibrationPointAnimationKeyFrame keyframe)
        {
            InitializeComponent();

            m_keyframe = keyframe;

            this.TimeTextBox.Text = m_keyframe.TimeInSecond.ToString();
            // The dialog shows scale as a percentage; Scale 0.25 is shown as 25 and converted back
            // on accept.
            this.RatioTextBox.Text = (m_keyframe.Scale * 100).ToString();
            this.AngleTextBox.Text = m_keyframe.Angle.ToString();
        }

        private void AcceptButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // All three fields are parsed before any is stored or DialogResult is set, so text that
            // does not parse leaves the dialog open and the keyframe unchanged.
            double time, ratio, angle;
            if (!Double.TryParse(TimeTextBox.Text, out time) || !Double.TryParse(RatioTextBox.Text, out ratio) || !Double.TryParse(AngleTextBox.Text, out angle))
            {
                return;
            }
            m_keyframe.TimeInSecond = time;
            // Entered percent back to a factor: 150 becomes 1.5.
            m_keyframe.Scale = ratio / 100;
            m_keyframe.Angle = angle;

            this.DialogResult = true;
            e.Handled = true;
        }

        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = false;
            e.Handled = true;
        }
    }
}
