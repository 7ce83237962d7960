/*
 * Wraps the native Tobii gaze library for calibration. TobiiCalibrater owns one native instance:
 * Connect creates it, starts a thread that runs the library's event loop, connects, and reads the
 * track box, after which eye tracking and calibration can begin. Calibration calls are
 * asynchronous, and the library reports each result through a stored callback. That callback
 * updates the Calibrating flag where it applies and raises a matching .NET event carrying the
 * error code. Dispose or the finalizer stops calibration and tracking, disconnects, ends the loop
 * thread and destroys the instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Bririvia.TobiiCalibration.Tobii
{
    /// <summary>
    /// 非同期メソッドの結果発生イベントの引数。
    /// </summary>
    internal class TobiiAsyncResultEventArgs : EventArgs {

        /// <summary>
        /// インスタンスを初期化する。
        /// </summary>
        /// <param name="result">Tobii APIから返される結果</param>
        public TobiiAsyncResultEventArgs(TobiiGazeErrorCodes result) {
            this.Result = result;
        }

        /// <summary>
        /// 発生元のTobii APIから返された結果。
        /// </summary>
        public TobiiGazeErrorCodes Result {
            get;
            private set;
        }
    }

    /// <summary>
    /// 視線データ取得時の引数。
    /// </summary>
    internal class GazeDataReceivedEventArgs : EventArgs {

        /// <summary>
        /// インスタンスを初期化する。
        /// </summary>
        /// <param name="gazeData">視線データ</param>
        public GazeDataReceivedEventArgs(TobiiGazeData gazeData) {
            this.GazeData = gazeData;
        }

        /// <summary>
        /// 視線データ。
        /// </summary>
        public TobiiGazeData GazeData {
            get;
            private set;
        }
    }

    /// <summary>
    /// Tobiiのキャリブレーションを行うためのヘルパクラス。
    /// </summary>
    internal class TobiiCalibrater : IDisposable {

        /// <summary>
        /// The only two values ever written to m_calibrating.
        /// </summary>
        private const byte BOOL_TRUE = 1;
        private const byte BOOL_FALSE = 0;

        /// <summary>
        /// Each callback delegate is kept in a field for the object's lifetime. This stops the
        /// garbage collector from collecting it while the native library still holds its function
        /// pointer.
        /// </summary>
        private TrackingGazeDataCallback m_gazeDataCallback;
        private TobiiAsyncCallbackWithErrorCode m_calibrationStartedCallback;
        private TobiiAsyncCallbackWithErrorCode m_calibrationStoppedCallback;
        private TobiiAsyncCallbackWithErrorCode m_pointCalibrationResultCallback;
        private TobiiAsyncCallbackWithErrorCode m_calibrationResultCallback;

        /// <summary>
        /// Native handle; IntPtr.Zero means there is no instance, and DisposeCore then skips all
        /// cleanup.
        /// </summary>
        private IntPtr m_eyeXInstance;

        /// <summary>
        /// Set only after tobiigaze_connect succeeds. While it is false, StartEyeTracking,
        /// StopEyeTracking, StartCalibration and StopCalibration throw NOT_CONNECTED.
        /// </summary>
        private bool m_connected;
        /// <summary>
        /// True from a successful tobiigaze_start_tracking until the matching stop; DisposeCore
        /// stops tracking only when it is set.
        /// </summary>
        private bool m_trackingEye;
        private byte m_calibrating; // bool値をスレッド同期をとる関係でbyteにし、volatileで読み書きする。

        /// <summary>
        /// Runs EventLoopThreadProc; it is non-null from Connect until DisposeCore has joined it.
        /// </summary>
        private Thread m_eventLoopThread;

        /// <summary>
        /// インスタンスを初期化する。
        /// </summary>
        public TobiiCalibrater() {
            this.m_gazeDataCallback = new TrackingGazeDataCallback(this.ProcessTrackingGazeData);
            this.m_calibrationStartedCallback = new TobiiAsyncCallbackWithErrorCode(this.CalibrationStartedCallback);
            this.m_calibrationStoppedCallback = new TobiiAsyncCallbackWithErrorCode(this.CalibrationStoppedCallback);
            this.m_pointCalibrationResultCallback = new TobiiAsyncCallbackWithErrorCode(this.PointCalibrationResultCallback);
            this.m_calibrationResultCallback = new TobiiAsyncCallbackWithErrorCode(this.CalibrationResultCallback);
        }

        /// <summary>
        /// ファイナライザ。
        /// </summary>
        ~TobiiCalibrater() {
            // Runs only when Dispose was never called, releasing the native instance on the
            // finalizer thread.
            this.DisposeCore();
        }

        #region IDisposable メンバ

        /// <summary>
        /// インスタンスのリソースを開放する。
        /// </summary>
        public void Dispose() {
            // Suppressing finalization first keeps the finalizer from running DisposeCore again
            // later.
            GC.SuppressFinalize(this);
            this.DisposeCore();
        }

        #endregion

        /// <summary>
        /// ディスプレイ後方からカメラへの視線ベクトルを表わす視線可能位置。
        /// </summary>
        public TobiiGazeTrackBox TrackBox {
            get;
            private set;
        }

        /// <summary>
        /// キャリブレーション中かどうかを示す値を取得する。
        /// </summary>
        /// <value>キャリブレーション中の場合、true。</value>
        public Boolean Calibrating {
            // Reads the flag that the native callbacks write, using a volatile read so that a
            // caller on another thread sees the latest value.
            get { return (Thread.VolatileRead(ref this.m_calibrating) == BOOL_TRUE); }
        }

        /// <summary>
        /// リソースの開放を行う。
        /// </summary>
        protected void DisposeCore() {
            // Each step checks its own flag, so this cleans up after a half-finished Connect and
            // does nothing on a second call.
            if (this.m_eyeXInstance != IntPtr.Zero) {
                if (this.Calibrating) {
                    // The stop is only requested here and is not awaited.
                    TobiiSDK.tobiigaze_calibration_stop_async(this.m_eyeXInstance, m_calibrationStoppedCallback, IntPtr.Zero);
                }
                if (this.m_trackingEye) {
                    TobiiGazeErrorCodes errorCode = TobiiGazeErrorCodes.SUCCESS;
                    TobiiSDK.tobiigaze_stop_tracking(this.m_eyeXInstance, ref errorCode);
                    this.m_trackingEye = false;
                }
                if (this.m_connected) {
                    TobiiSDK.tobiigaze_disconnect(this.m_eyeXInstance);
                    this.m_connected = false;
                }
                if (this.m_eventLoopThread != null) {
                    // Breaking the loop lets tobiigaze_run_event_loop return so that Join can
                    // finish. Joining first means the loop is no longer running on the handle when
                    // tobiigaze_destroy frees it.
                    TobiiSDK.tobiigaze_break_event_loop(this.m_eyeXInstance);
                    this.m_eventLoopThread.Join();
                    this.m_eventLoopThread = null;
                }
                TobiiSDK.tobiigaze_destroy(this.m_eyeXInstance);
                this.m_eyeXInstance = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Tobiiデバイスへ接続を行う。
        /// </summary>
        public void Connect() {
            // A retry after a failed connect first ends the previous instance and its loop thread,
            // which would otherwise keep the process running.
            this.DisposeCore();
            // Holds up to 256 characters; its capacity is passed along so the library knows the
            // buffer size.
            StringBuilder url = new StringBuilder(256);
            TobiiGazeErrorCodes errorCode = TobiiGazeErrorCodes.SUCCESS;
            TobiiSDK.tobiigaze_get_connected_eye_tracker(url, url.Capacity, ref errorCode);
            this.CheckErrorCode(errorCode);
            // If creation fails, CheckErrorCode throws before any thread is started.
            this.m_eyeXInstance = TobiiSDK.tobiigaze_create(url.ToString(), ref errorCode);
            this.CheckErrorCode(errorCode);

            this.m_eventLoopThread = new Thread(EventLoopThreadProc);
            // The thread gets the handle as its parameter instead of reading the field, so it
            // keeps its own copy after DisposeCore resets the field to Zero.
            this.m_eventLoopThread.Start(this.m_eyeXInstance);

            TobiiSDK.tobiigaze_connect(this.m_eyeXInstance, ref errorCode);
            this.CheckErrorCode(errorCode);
            this.m_connected = true;

            TobiiGazeTrackBox trackBox;
            // The track box is read once per connection and kept in TrackBox.
            TobiiSDK.tobiigaze_get_track_box(this.m_eyeXInstance, out trackBox, ref errorCode);
            this.CheckErrorCode(errorCode);
            this.TrackBox = trackBox;
        }

        /// <summary>
        /// イベントループを処理するスレッドのメソッド。
        /// </summary>
        /// <remarks>ライブラリからの呼び出しに使われる。</remarks>
        private void EventLoopThreadProc(object param) {
            IntPtr eyeXInstance = (IntPtr)param;
            TobiiGazeErrorCodes errorCode = TobiiGazeErrorCodes.SUCCESS;
            // Blocks for the life of the instance and returns after tobiigaze_break_event_loop is
            // called or with an error code.
            TobiiSDK.tobiigaze_run_event_loop(eyeXInstance, ref errorCode);
            // No handler sits above this thread, so an error of the loop is traced instead of
            // ending the process.
            try {
                this.CheckErrorCode(errorCode);
            } catch (TobiiException ex) {
                ApplicationTraceSource.TraceEvent(TraceEventType.Error, 0, ex.ToString());
            }
        }

        /// <summary>
        /// 視線データの取得動作を開始する。
        /// </summary>
        public void StartEyeTracking() {
            if (!this.m_connected) {
                throw new TobiiException(TobiiGazeErrorCodes.NOT_CONNECTED);
            }
            TobiiGazeErrorCodes errorCode = TobiiGazeErrorCodes.SUCCESS;
            // Gaze samples arrive through m_gazeDataCallback, and each one raises
            // GazeDataReceived.
            TobiiSDK.tobiigaze_start_tracking(this.m_eyeXInstance, this.m_gazeDataCallback, ref errorCode, IntPtr.Zero);
            this.CheckErrorCode(errorCode);
            this.m_trackingEye = true;
        }

        /// <summary>
        /// 視線データの取得動作を停止する。
        /// </summary>
        public void StopEyeTracking() {
            if (!this.m_connected) {
                throw new TobiiException(TobiiGazeErrorCodes.NOT_CONNECTED);
            }
            // When not tracking this is a no-op, but not being connected still throws above.
            if (this.m_trackingEye) {
                TobiiGazeErrorCodes errorCode = TobiiGazeErrorCodes.SUCCESS;
                TobiiSDK.tobiigaze_stop_tracking(this.m_eyeXInstance, ref errorCode);
                this.CheckErrorCode(errorCode);
                this.m_trackingEye = false;
            }
        }

        /// <summary>
        /// 視線データ取得時の処理を行う。
        /// </summary>
        /// <param name="gazeDataPtr">TobiiGazeData</param>
        /// <param name="gazeDataExtensionsPtr">TobiiGazeDataExtensions</param>
        /// <param name="userData">ユーザデータ。StartEyeTracking()メソッドで渡したもの</param>
        private void ProcessTrackingGazeData(IntPtr gazeDataPtr, IntPtr gazeDataExtensionsPtr, IntPtr userData) {
            // Copies the native struct into a managed TobiiGazeData value; the extensions pointer
            // and userData are not used.
            TobiiGazeData gazeData = (TobiiGazeData)Marshal.PtrToStructure(gazeDataPtr, typeof(TobiiGazeData));
            // Handlers run synchronously on the thread that the library invokes the callback on,
            // which need not be the UI thread.
            this.OnGazeDataReceived(new GazeDataReceivedEventArgs(gazeData));
        }

        /// <summary>
        /// ポイントキャリブレーションの完了結果を取得する。
        /// </summary>
        /// <returns>ポイントキャリブレーションの完了結果</returns>
        public TobiiGazeCalibrationPointData[] GetCalibrationPointResults(int pointCount) {
            // Both buffers start at Zero so the finally block frees only what was actually
            // allocated.
            IntPtr calibrationTempBuffer = IntPtr.Zero;
            IntPtr pointCalibrationBuffer = IntPtr.Zero;
            List<TobiiGazeCalibrationPointData> points = new List<TobiiGazeCalibrationPointData>();
            try {
                TobiiGazeErrorCodes errorCode = TobiiGazeErrorCodes.SUCCESS;
                // Room for the library's maximum calibration data size plus one UInt32 (4 bytes).
                calibrationTempBuffer = Marshal.AllocHGlobal((int)TobiigazeConstants.TOBIIGAZE_CALIBRATION_DATA_CAPACITY + Marshal.SizeOf(typeof(UInt32)));
                TobiiSDK.tobiigaze_get_calibration(this.m_eyeXInstance, calibrationTempBuffer, ref errorCode);
                // Without a calibration the buffer holds nothing to read, so no entries are returned.
                if (errorCode != TobiiGazeErrorCodes.SUCCESS) {
                    // The finally block still frees the first buffer on this early return.
                    return points.ToArray();
                }
                // Space for pointCount × 4 entries. For example, pointCount 9 gives room for 36
                // structs, and the same 36 is passed below as the capacity.
                pointCalibrationBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TobiiGazeCalibrationPointData)) * pointCount * 4);
                UInt32 pointDataItemsSize = 0;
                // The library writes the number of entries it filled into pointDataItemsSize, and
                // only that many are read.
                TobiiSDK.tobiigaze_get_calibration_point_data_items(calibrationTempBuffer, pointCalibrationBuffer, (UInt32)(pointCount * 4), ref pointDataItemsSize, ref errorCode);

                // A failure here also yields an empty array.
                if (errorCode == TobiiGazeErrorCodes.SUCCESS) {
                    int pointDataSize = Marshal.SizeOf(typeof(TobiiGazeCalibrationPointData));
                    // Walks the unmanaged buffer by address, advancing by the marshaled struct
                    // size per entry. With 36 entries of size s, the last read starts at base +
                    // 35·s.
                    Int64 offset = pointCalibrationBuffer.ToInt64();
                    for (UInt32 i = 0; i < pointDataItemsSize; i++) {
                        TobiiGazeCalibrationPointData data = (TobiiGazeCalibrationPointData)Marshal.PtrToStructure(new IntPtr(offset), typeof(TobiiGazeCalibrationPointData));
                        points.Add(data);
                        offset += pointDataSize;
                    }
                }
            }
            finally {
                if (calibrationTempBuffer != IntPtr.Zero) {
                    Marshal.FreeHGlobal(calibrationTempBuffer);
                    calibrationTempBuffer = IntPtr.Zero;
                }
                if (pointCalibrationBuffer != IntPtr.Zero) {
                    Marshal.FreeHGlobal(pointCalibrationBuffer);
                    pointCalibrationBuffer = IntPtr.Zero;
                }
            }

            return points.ToArray();
        }


        /// <summary>
        /// キャリブレーションを開始する。
        /// </summary>
        /// <remarks>キャリブレーションの開始は非同期で行われる。</remarks>
        public void StartCalibration() {
            if (!this.m_connected) {
                throw new TobiiException(TobiiGazeErrorCodes.NOT_CONNECTED);
            }
            // Returns at once. Calibrating becomes true only when CalibrationStartedCallback
            // reports SUCCESS, so StartPointCalibration and FinishCalibration called before then
            // do nothing.
            TobiiSDK.tobiigaze_calibration_start_async(this.m_eyeXInstance, this.m_calibrationStartedCallback, IntPtr.Zero);
        }

        /// <summary>
        /// キャリブレーションを中断する。
        /// </summary>
        /// <remarks>キャリブレーションの中断は非同期で行われる。</remarks>
        public void StopCalibration() {
            if (!this.m_connected) {
                throw new TobiiException(TobiiGazeErrorCodes.NOT_CONNECTED);
            }
            // No-op when no calibration is active.
            if (this.Calibrating) {
                TobiiSDK.tobiigaze_calibration_stop_async(this.m_eyeXInstance, this.m_calibrationStoppedCallback, IntPtr.Zero);
            }
        }

        /// <summary>
        /// ポイントキャリブレーションを開始する。
        /// </summary>
        /// <param name="point">ポイントキャリブレーション位置</param>
        public void StartPointCalibration(TobiiGazePoint2D point) {
            // Ignored unless calibration has started, and there is no connection check here. The
            // result arrives through PointCalibrationCompleted.
            if (this.Calibrating) {
                TobiiSDK.tobiigaze_calibration_add_point_async(this.m_eyeXInstance, ref point, this.m_pointCalibrationResultCallback, IntPtr.Zero);
            }
        }

        /// <summary>
        /// キャリブレーションを完了する。
        /// </summary>
        public void FinishCalibration() {
            if (this.Calibrating) {
                // Computes and applies the calibration from the points added so far, with the
                // result arriving through CalibrationCompleted. Calibrating stays true afterwards,
                // since only CalibrationStoppedCallback clears it.
                TobiiSDK.tobiigaze_calibration_compute_and_set_async(this.m_eyeXInstance, this.m_calibrationResultCallback, IntPtr.Zero);
            }
        }

        /// <summary>
        /// キャリブレーション開始時の処理を行う。
        /// </summary>
        /// <param name="errorCode">エラーコード</param>
        /// <param name="userData">ユーザ定義のデータ。StartCalibration()に指定したもの</param>
        private void CalibrationStartedCallback(TobiiGazeErrorCodes errorCode, IntPtr userData) {
            // On failure a stop is requested right away, so CalibrationStopped follows this
            // CalibrationStarted event. CalibrationStarted carries the error code in either case.
            if (errorCode == TobiiGazeErrorCodes.SUCCESS) {
                Thread.VolatileWrite(ref this.m_calibrating, BOOL_TRUE);
            } else {
                TobiiSDK.tobiigaze_calibration_stop_async(this.m_eyeXInstance, this.m_calibrationStoppedCallback, IntPtr.Zero);
            }
            this.OnCalibrationStarted(new TobiiAsyncResultEventArgs(errorCode));
        }

        /// <summary>
        /// キャリブレーション停止時の処理を行う。
        /// </summary>
        /// <param name="errorCode">エラーコード</param>
        /// <param name="userData">ユーザ定義のデータ。停止要求時に指定したもの</param>
        private void CalibrationStoppedCallback(TobiiGazeErrorCodes errorCode, IntPtr userData) {
            // The flag is cleared whatever errorCode says.
            Thread.VolatileWrite(ref this.m_calibrating, BOOL_FALSE);
            this.OnCalibrationStopped(EventArgs.Empty);
        }

        /// <summary>
        /// ポイントキャリブレーション完了時の処理を行う。
        /// </summary>
        /// <param name="errorCode">エラーコード</param>
        /// <param name="userData">ユーザ定義のデータ。StartPointCalibration()に指定したもの</param>
        private void PointCalibrationResultCallback(TobiiGazeErrorCodes errorCode, IntPtr userData) {
            this.OnPointCalibrationCompleted(new TobiiAsyncResultEventArgs(errorCode));
        }

        /// <summary>
        /// キャリブレーション完了時の処理を行う。
        /// </summary>
        /// <param name="errorCode">エラーコード</param>
        /// <param name="userData">ユーザ定義のデータ。FinishCalibration()に指定したもの</param>
        private void CalibrationResultCallback(TobiiGazeErrorCodes errorCode, IntPtr userData) {
            this.OnCalibrationCompleted(new TobiiAsyncResultEventArgs(errorCode));
        }

        /// <summary>
        /// Tobii APIから返されるエラーコードのチェック。
        /// </summary>
        /// <param name="errorCode">Tobii APIから返されたエラーコード</param>
        /// <exception cref="TobiiException">エラーコードがSUCCESSを示していない場合にスローする</exception>
        private void CheckErrorCode(TobiiGazeErrorCodes errorCode) {
            // Any code other than SUCCESS becomes a TobiiException that carries that code.
            if (errorCode != TobiiGazeErrorCodes.SUCCESS) {
                throw new TobiiException(errorCode);
            }
        }

        #region イベント

        /// <summary>
        /// 視線データ取得時に発生するイベント。
        /// </summary>
        public event EventHandler<GazeDataReceivedEventArgs> GazeDataReceived;

        /// <summary>
        /// 視線データ取得時に発生するイベントを発生させる。
        /// </summary>
        /// <param name="arg">視線データに関する引数</param>
        private void OnGazeDataReceived(GazeDataReceivedEventArgs arg) {
            // Copying the delegate first means a handler removed on another thread between the
            // null check and the call cannot leave a null to invoke; the other raisers below
            // follow the same pattern.
            EventHandler<GazeDataReceivedEventArgs> d = this.GazeDataReceived;
            if (d != null)
                d(this, arg);
        }

        /// <summary>
        /// キャリブレーション開始時に発生するイベント。
        /// </summary>
        public event EventHandler<TobiiAsyncResultEventArgs> CalibrationStarted;

        /// <summary>
        /// キャリブレーション開始時に発生するイベントを発生させる。
        /// </summary>
        /// <param name="arg">キャリブレーション開始に関する引数</param>
        private void OnCalibrationStarted(TobiiAsyncResultEventArgs arg) {
            EventHandler<TobiiAsyncResultEventArgs> h = this.CalibrationStarted;
            if (h != null)
                h(this, arg);
        }

        /// <summary>
        /// ポイントキャリブレーション完了時に発生するイベント。
        /// </summary>
        public event EventHandler<TobiiAsyncResultEventArgs> PointCalibrationCompleted;

        /// <summary>
        /// ポイントキャリブレーション完了時に発生するイベントを発生させる。
        /// </summary>
        /// <param name="arg">ポイントキャリブレーション完了に関する引数</param>
        private void OnPointCalibrationCompleted(TobiiAsyncResultEventArgs arg) {
            EventHandler<TobiiAsyncResultEventArgs> h = this.PointCalibrationCompleted;
            if (h != null)
                h(this, arg);
        }

        /// <summary>
        /// キャリブレーション完了時に発生するイベント。
        /// </summary>
        public event EventHandler<TobiiAsyncResultEventArgs> CalibrationCompleted;

        /// <summary>
        /// キャリブレーション完了時に発生するイベントを発生させる。
        /// </summary>
        /// <param name="arg">キャリブレーション完了に関する引数</param>
        private void OnCalibrationCompleted(TobiiAsyncResultEventArgs arg) {
            EventHandler<TobiiAsyncResultEventArgs> h = this.CalibrationCompleted;
            if (h != null)
                h(this, arg);
        }

        /// <summary>
        /// キャリブレーション停止時に発生するイベント。
        /// </summary>
        public event EventHandler CalibrationStopped;

        /// <summary>
        /// キャリブレーション停止時に発生するイベントを発生させる。
        /// </summary>
        private void OnCalibrationStopped(EventArgs arg) {
            EventHandler h = this.CalibrationStopped;
            if (h != null)
                h(this, arg);
        }

        #endregion
    }
}
