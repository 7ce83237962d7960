/*
 * Managed mirrors of native gaze-library types for P/Invoke marshaling. Structs use sequential
 * layout, so their field order and sizes must match native memory exactly. Enum values must equal
 * the native integers. Small point structs nest into eye records, and eye records nest into
 * TobiiGazeData. TobiigazeConstants supplies the fixed buffer lengths that the MarshalAs
 * attributes need.
 */
using System;
using System.Runtime.InteropServices;

namespace Bririvia.TobiiCalibration.Tobii
{
    /// <summary>
    /// Cdecl lets an instance be handed to native code as a function pointer. The delegate must
    /// stay referenced while native code can call it, or the garbage collector may collect it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void TobiiAsyncCallbackWithErrorCode(TobiiGazeErrorCodes errorCode, IntPtr userData);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct TobiiGazeCalibration
    {
        /// <summary>
        /// SizeConst makes the marshaler copy a fixed 4194304-byte inline buffer for every
        /// instance, whatever actual_size holds.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = (int)TobiigazeConstants.TOBIIGAZE_CALIBRATION_DATA_CAPACITY)]
        public byte[] data;
        public uint actual_size;
    }

    /// <summary>
    /// With C#'s default sequential layout, 8-byte float points interleave with int-sized status
    /// enums, giving 32 bytes in field order.
    /// </summary>
    public struct TobiiGazeCalibrationPointData
    {
        public TobiiGazePoint2DF true_position;
        public TobiiGazePoint2DF left_map_position;
        public CalibrationPointStatus left_status;
        public TobiiGazePoint2DF right_map_position;
        public CalibrationPointStatus right_status;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct TobiiGazeData
    {
        /// <summary>
        /// The 8-byte timestamp and the 4-byte status are followed by padding to an 8-byte
        /// boundary. Then come two 88-byte eye records, 192 bytes in all.
        /// </summary>
        public ulong timestamp;
        public TrackingStatus tracking_status;
        public TobiiGazeEyeData left;
        public TobiiGazeEyeData right;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct TobiiGazeDataExtension
    {
        /// <summary>
        /// This follows the same fixed pattern: 256 bytes inline per extension.
        /// </summary>
        public uint column_id;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = (int)TobiigazeConstants.TOBIIGAZE_MAX_GAZE_DATA_EXTENSION_LENGTH)]
        public byte[] data;
        public uint actual_size;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct TobiiGazeDataExtensions
    {
        [MarshalAs(UnmanagedType.Struct)]
        public TobiiGazeDataExtension[] extensions;
        public uint actual_size;
    }

    /// <summary>
    /// Values fall in bands (0–5, 100s, 200s, 300s, FW_). A new member needs its exact native
    /// number, not the next free one.
    /// </summary>
    internal enum TobiiGazeErrorCodes
    {
        SUCCESS = 0,
        UNKNOWN = 1,
        OUT_OF_MEMORY = 2,
        BUFFER_TOO_SMALL = 3,
        INVALID_PARAMETER = 4,
        INVALID_OPERATION = 5,
        TIMEOUT = 100,
        OPERATION_ABORTED = 101,
        INVALID_URL = 200,
        ENDPOINT_NAME_LOOKUP_FAILED = 201,
        ENDPOINT_CONNECT_FAILED = 202,
        DEVICE_COMMUNICATION_ERROR = 203,
        ALREADY_CONNECTED = 204,
        NOT_CONNECTED = 205,
        TIMESYNC_COMMUNICATION_ERROR = 206,
        PROTOCOL_DECODING_ERROR = 300,
        PROTOCOL_VERSION_ERROR = 301,
        FW_UNKNOWN_OPERATION = 536872192,
        FW_UNSUPPORTED_OPERATION = 536872193,
        FW_OPERATION_FAILED = 536872194,
        FW_INVALID_PAYLOAD = 536872195,
        FW_UNKNOWN_ID = 536872196,
        FW_UNAUTHORIZED = 536872197,
        FW_EXTENSION_REQUIRED = 536872198,
        FW_INTERNAL_ERROR = 536872199,
        FW_STATE_ERROR = 536872200,
        FW_INVALID_PARAMETER = 536872201,
        FW_OPERATION_ABORTED = 536872202
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct TobiiGazeEyeData
    {
        /// <summary>
        /// Three 24-byte points and one 16-byte point give 88 bytes per eye. Switching any of them
        /// to float would shift every later field.
        /// </summary>
        public TobiiGazePoint3D eye_position_from_eye_tracker_mm;
        public TobiiGazePoint3D eye_position_in_track_box_normalized;
        public TobiiGazePoint3D gaze_point_from_eye_tracker_mm;
        public TobiiGazePoint2D gaze_point_on_display_normalized;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct TobiiGazePoint2D
    {
        /// <summary>
        /// Uses doubles (16 bytes), so it is not interchangeable with the 8-byte float
        /// TobiiGazePoint2DF.
        /// </summary>
        public double x;
        public double y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct TobiiGazePoint2DF
    {
        public float x;
        public float y;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct TobiiGazePoint3D
    {
        public double x;
        public double y;
        public double z;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct TobiiGazeTrackBox
    {
        /// <summary>
        /// Eight 24-byte corners make 192 bytes, and their order must follow the native
        /// declaration.
        /// </summary>
        public TobiiGazePoint3D front_upper_right_point;
        public TobiiGazePoint3D front_upper_left_point;
        public TobiiGazePoint3D front_lower_left_point;
        public TobiiGazePoint3D front_lower_right_point;
        public TobiiGazePoint3D back_upper_right_point;
        public TobiiGazePoint3D back_upper_left_point;
        public TobiiGazePoint3D back_lower_left_point;
        public TobiiGazePoint3D back_lower_right_point;
    }

    /// <summary>
    /// Used only as integer constants, cast with (int) where SizeConst needs a compile-time int.
    /// </summary>
    internal enum TobiigazeConstants
    {
        TOBIIGAZE_DEVICE_INFO_MAX_SERIAL_NUMBER_LENGTH = 128,
        TOBIIGAZE_DEVICE_INFO_MAX_MODEL_LENGTH = 64,
        TOBIIGAZE_DEVICE_INFO_MAX_GENERATION_LENGTH = 64,
        TOBIIGAZE_DEVICE_INFO_MAX_FIRMWARE_LENGTH = 128,
        TOBIIGAZE_CALIBRATION_DATA_CAPACITY = 4194304,
        TOBIIGAZE_KEY_SIZE = 32,
        TOBIIGAZE_MAX_CALIBRATION_POINT_DATA_ITEMS = 512,
        TOBII_USB_DEVICE_INFO_MAX_SIZE = 128,
        TOBII_USB_DEVICE_ADDRESS_MAX_SIZE = 138,
        TOBII_USB_MAX_DEVICES = 9,
        TOBIIGAZE_FRAMERATES_MAX_SIZE = 32,
        TOBIIGAZE_ILLUMINATION_MODE_STRING_MAX_SIZE = 64,
        TOBIIGAZE_ILLUMINATION_MODES_MAX_SIZE = 16,
        TOBIIGAZE_UNIT_NAME_MAX_SIZE = 64,
        TOBIIGAZE_STREAM_TYPE_NAME_MAX_SIZE = 64,
        TOBIIGAZE_EXTENSION_NAME_MAX_SIZE = 16,
        TOBIIGAZE_EXTENSIONS_MAX_SIZE = 16,
        TOBIIGAZE_STREAM_TYPES_MAX_SIZE = 16,
        TOBIIGAZE_MAX_WAKE_ON_GAZE_REGIONS = 4,
        TOBIIGAZE_AUTHORIZE_CHALLENGE_MAX_LEN = 512,
        TOBIIGAZE_MAX_GAZE_DATA_EXTENSIONS = 32,
        TOBIIGAZE_MAX_GAZE_DATA_EXTENSION_LENGTH = 256,
        TOBIIGAZE_MAX_CONFIG_KEY_LENGTH = 128
    }

    /// <summary>
    /// Pointers arrive unmarshaled, so the handler must convert them explicitly, for example with
    /// Marshal.PtrToStructure. The keep-alive rule above also applies.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void TrackingGazeDataCallback(IntPtr gazeData, IntPtr gazeDataExtensions, IntPtr userData);

    internal enum TrackingStatus
    {
        /// <summary>
        /// Zero means no eye. The other values separate certain, probable and unknown single-eye
        /// cases.
        /// </summary>
        NO_EYES_TRACKED = 0,
        BOTH_EYES_TRACKED = 1,
        ONLY_LEFT_EYE_TRACKED = 2,
        ONE_EYE_TRACKED_PROBABLY_LEFT = 3,
        ONE_EYE_TRACKED_UNKNOWN_WHICH = 4,
        ONE_EYE_TRACKED_PROBABLY_RIGHT = 5,
        ONLY_RIGHT_EYE_TRACKED = 6
    }
}
