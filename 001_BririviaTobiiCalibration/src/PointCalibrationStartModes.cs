/*
 * Two start options, key press (0) or elapsed time (1), with fixed integer values.
 */
namespace Bririvia.TobiiCalibration
{
    public enum PointCalibrationStartModes
    {
        KeyPress = 0,
        TimeElapsed = 1
    }
}
