using Bririvia.TobiiCalibration;
using Xunit;

namespace Bririvia.Tests
{
    public class CalibrationSettingTests
    {
        [Fact]
        public void CloneCopiesEveryValueAndSharesNoPoint()
        {
            CalibrationSetting original = CalibrationSetting.CreateNewCalibrationSetting();
            original.AutoStartEnabled = true;
            original.MooveToNexPoint = true;
            original.PointCalibrationStartMode = PointCalibrationStartModes.TimeElapsed;
            original.PointCalibrationAutoStartTime = 3.5;
            original.CalibrationPoints[0].ImageFile = "a.png";
            original.CalibrationPoints[0].AnimationID = "anim";
            original.CalibrationPoints[0].SoundFile = "a.wav";

            CalibrationSetting clone = original.Clone();

            Assert.Equal(original.ID, clone.ID);
            Assert.Equal(original.Name, clone.Name);
            Assert.True(clone.AutoStartEnabled);
            Assert.True(clone.MooveToNexPoint);
            Assert.Equal(PointCalibrationStartModes.TimeElapsed, clone.PointCalibrationStartMode);
            Assert.Equal(3.5, clone.PointCalibrationAutoStartTime);
            Assert.Equal(original.CalibrationPoints.Count, clone.CalibrationPoints.Count);
            for (int i = 0; i < original.CalibrationPoints.Count; i++)
            {
                CalibrationPoint a = original.CalibrationPoints[i];
                CalibrationPoint b = clone.CalibrationPoints[i];
                Assert.NotSame(a, b);
                Assert.Equal(new object[] { a.X, a.Y, a.ImageFile, a.ImageWidth, a.ImageHeight, a.AnimationID, a.SoundFile, a.RepeatSound },
                             new object[] { b.X, b.Y, b.ImageFile, b.ImageWidth, b.ImageHeight, b.AnimationID, b.SoundFile, b.RepeatSound });
            }

            // 複製への編集は元の設定に残らない (キャンセルで編集を捨てられる)
            clone.CalibrationPoints[0].X = 77;
            clone.CalibrationPoints.RemoveAt(1);
            Assert.Equal(10, original.CalibrationPoints[0].X);
            Assert.Equal(5, original.CalibrationPoints.Count);
        }
    }
}
