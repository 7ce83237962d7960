/*
 * Per-eye status codes: -1 failed or invalid, 0 valid but unused, 1 used.
 */
namespace Bririvia.TobiiCalibration.Tobii
{
    public enum CalibrationPointStatus
    {
        FAILED_OR_INVALID = -1,
        VALID_BUT_NOT_USED_IN_CALIBRATION = 0,
        VALID_AND_USED_IN_CALIBRATION = 1
    }
}
