using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Bririvia.TobiiCalibration.Tobii
{
    /// <summary>
    /// TobiiのAPI。
    /// </summary>
    internal class TobiiSDK {
        /// <summary>
        /// 接続されているTobiiデバイスのURLを取得する。
        /// </summary>
        /// <param name="url">URLを受け取る文字列が収まっているバッファ</param>
        /// <param name="urlSize">バッファのサイズ</param>
        /// <param name="errorCode">エラーコード</param>
        [DllImport("TobiiGazeCore32.dll", EntryPoint = "tobiigaze_get_connected_eye_tracker", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tobiigaze_get_connected_eye_tracker(StringBuilder url, int urlSize, ref TobiiGazeErrorCodes errorCode);

        /// <summary>
        /// TobiiのURLに対応したインスタンスを作成する。
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="errorCode">エラーコード</param>
        /// <returns>インスタンスへのポインタ</returns>
        [DllImport("TobiiGazeCore32.dll", EntryPoint = "tobiigaze_create", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr tobiigaze_create(string url, ref TobiiGazeErrorCodes errorCode);

        /// <summary>
        /// インスタンスを破棄する。
        /// </summary>
        /// <param name="instance">インスタンスへのポインタ</param>
        [DllImport("TobiiGazeCore32.dll", EntryPoint = "tobiigaze_destroy", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tobiigaze_destroy(IntPtr instance);

        /// <summary>
        /// TobiiのEyeXへの接続を行う。
        /// </summary>
        /// <param name="instance">インスタンスへのポインタ</param>
        /// <param name="errorCode">エラーコード</param>
        [DllImport("TobiiGazeCore32.dll", EntryPoint = "tobiigaze_connect", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tobiigaze_connect(IntPtr instance, ref TobiiGazeErrorCodes errorCode);

        /// <summary>
        /// EyeXとの接続を切断する。
        /// </summary>
        /// <param name="instance">インスタンスへのポインタ</param>
        [DllImport("TobiiGazeCore32.dll", EntryPoint = "tobiigaze_disconnect", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tobiigaze_disconnect(IntPtr instance);

        /// <summary>
        /// EyeXのイベントループを処理する。
        /// </summary>
        /// <param name="instance">インスタンスへのポインタ</param>
        /// <param name="errorCode">エラーコード</param>
        [DllImport("TobiiGazeCore32.dll", EntryPoint = "tobiigaze_run_event_loop", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tobiigaze_run_event_loop(IntPtr instance, ref TobiiGazeErrorCodes errorCode);

        /// <summary>
        /// EyeXのイベントループの処理を停止する。
        /// </summary>
        /// <param name="instance">インスタンスへのポインタ</param>
        [DllImport("TobiiGazeCore32.dll", EntryPoint = "tobiigaze_break_event_loop", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tobiigaze_break_event_loop(IntPtr instance);

        /// <summary>
        /// EyeXに視線データの送信を要求する。
        /// </summary>
        /// <param name="instance">インスタンスへのポインタ</param>
        /// <param name="callback">視点データ送信時に呼ばれるコールバック</param>
        /// <param name="errorCode">エラーコード</param>
        /// <param name="userData">ユーザ定義のデータ</param>
        [DllImport("TobiiGazeCore32.dll", EntryPoint = "tobiigaze_start_tracking", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tobiigaze_start_tracking(IntPtr instance, TrackingGazeDataCallback callback, ref TobiiGazeErrorCodes errorCode, IntPtr userData);

        /// <summary>
        /// EyeXへの視線データの送信を要求を停止する。
        /// </summary>
        /// <param name="instance">インスタンスへのポインタ</param>
        /// <param name="errorCode">エラーコード</param>
        [DllImport("TobiiGazeCore32.dll", EntryPoint = "tobiigaze_stop_tracking", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tobiigaze_stop_tracking(IntPtr instance, ref TobiiGazeErrorCodes errorCode);

        /// <summary>
        /// Tobii拡張の視線取得可能領域を取得する。
        /// </summary>
        /// <param name="instance">インスタンスへのポインタ</param>
        /// <param name="trackBox">視線取得可能領域</param>
        /// <param name="errorCode">エラーコード</param>
        [DllImport("TobiiGazeCore32.dll", EntryPoint = "tobiigaze_get_track_box", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tobiigaze_get_track_box(IntPtr instance, out TobiiGazeTrackBox trackBox, ref TobiiGazeErrorCodes errorCode);

        /// <summary>
        /// キャリブレーションを開始する。
        /// </summary>
        /// <param name="instance">インスタンスへのポインタ</param>
        /// <param name="callback">キャリブレーション開始時に呼ばれるコールバック</param>
        /// <param name="userData">ユーザ定義のデータ</param>
        [DllImport("TobiiGazeCore32.dll", EntryPoint = "tobiigaze_calibration_start_async", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tobiigaze_calibration_start_async(IntPtr instance, TobiiAsyncCallbackWithErrorCode callback, IntPtr userData);

        /// <summary>
        /// キャリブレーションを中断する。
        /// </summary>
        /// <param name="instance">インスタンスへのポインタ</param>
        /// <param name="callback">キャリブレーション中断時に呼ばれるコールバック</param>
        /// <param name="userData">ユーザ定義のデータ</param>
        [DllImport("TobiiGazeCore32.dll", EntryPoint = "tobiigaze_calibration_stop_async", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tobiigaze_calibration_stop_async(IntPtr instance, TobiiAsyncCallbackWithErrorCode callback, IntPtr userData);

        /// <summary>
        /// ポイントキャリブレーションを開始する。
        /// </summary>
        /// <param name="instance">インスタンスへのポインタ</param>
        /// <param name="point">ポイントキャリブレーション位置</param>
        /// <param name="callback">ポイントキャリブレーション開始時に呼ばれるコールバック</param>
        /// <param name="userData">ユーザ定義のデータ</param>
        [DllImport("TobiiGazeCore32.dll", EntryPoint = "tobiigaze_calibration_add_point_async", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tobiigaze_calibration_add_point_async(IntPtr instance, [In] ref TobiiGazePoint2D point, TobiiAsyncCallbackWithErrorCode callback, IntPtr userData);

        /// <summary>
        /// キャリブレーションを完了する。
        /// </summary>
        /// <param name="instance">インスタンスへのポインタ</param>
        /// <param name="callback">キャリブレーション完了時に呼ばれるコールバック</param>
        /// <param name="userData">ユーザ定義のデータ</param>
        [DllImport("TobiiGazeCore32.dll", EntryPoint = "tobiigaze_calibration_compute_and_set_async", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tobiigaze_calibration_compute_and_set_async(IntPtr instance, TobiiAsyncCallbackWithErrorCode callback, IntPtr userData);

        /// <summary>
        /// ポイントキャリブレーションの結果を取得する。
        /// </summary>
        /// <param name="instance">インスタンスへのポインタ</param>
        /// <param name="calibration">キャリブレーション結果を受け取るバッファ</param>
        /// <param name="errorCode">エラーコード</param>
        [DllImport("TobiiGazeCore32.dll", EntryPoint = "tobiigaze_get_calibration", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tobiigaze_get_calibration(IntPtr instance, IntPtr calibration, ref TobiiGazeErrorCodes errorCode);

        /// <summary>
        /// tobiigaze_get_calibrationの出力から生の結果を抜き出す。
        /// </summary>
        /// <param name="calibration">未加工なキャリブレーションデータ</param>
        /// <param name="point_data_items">ポイントキャリブレーションの完了結果を受け取るバッファ</param>
        /// <param name="point_data_items_capacity">バッファのサイズ</param>
        /// <param name="point_data_items_size">出力されたポイントデータアイテムエントリの数</param>
        /// <param name="errorCode">エラーコード</param>
        [DllImport("TobiiGazeCore32.dll", EntryPoint = "tobiigaze_get_calibration_point_data_items", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tobiigaze_get_calibration_point_data_items(IntPtr calibration, IntPtr point_data_items, UInt32 point_data_items_capacity, ref UInt32 point_data_items_size, ref TobiiGazeErrorCodes errorCode);
    }
}
