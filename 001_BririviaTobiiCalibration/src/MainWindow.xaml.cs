/*
 * Drives a full-screen eye-tracker calibration run in WPF. It first shows where the user's eyes
 * sit in the tracking box, then presents each configured calibration point, and finally shows the
 * outcome. Each calibrater event handler posts its work to the window's dispatcher, so view
 * switches and the shared fields (point index, result code, storyboards, auto-start timestamps)
 * are changed on the UI thread. Control runs from StartCalibration through CalibrationStarted to
 * gaze updates, until a key press or five seconds of steady detection calls ChangeCalibrationView.
 * ShowCalibrationPoint and StartPointCalibration then run once per point, and FinishCalibration,
 * CalibrationCompleted and CalibrationStopped lead to OnCalibrationCompleted. Storyboards are kept
 * in fields so StopAnimationStoryboard can detach and remove them between steps, and a SendInput
 * wrapper posts one synthetic mouse click once the window has its handle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Threading;
using Bririvia.TobiiCalibration.Properties;
using Bririvia.TobiiCalibration.Tobii;

namespace Bririvia.TobiiCalibration
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        #region プラグアンドプレイ検出

        /// <summary>
        /// Windows message sent to top-level windows when devices are added or removed; WndProc
        /// uses it only as a trigger to retry connecting while the connection error panel is
        /// visible.
        /// </summary>
        private const uint WM_DEVICECHANGE = 0x00000219;

        #endregion

        #region SendKeyEventのためのDLLインポート

        /// <summary>
        /// Win32 SendInput inserts the given INPUT records into the input stream as one
        /// uninterrupted sequence. cbSize must equal the marshalled size of INPUT or the call
        /// fails, which is why SendMouseClickEvent passes Marshal.SizeOf(typeof(INPUT)).
        /// </summary>
        [DllImport("User32.dll")]
        public static extern UInt32 SendInput(int nInputs, INPUT[] pInputs, int cbSize);

        /// <summary>
        /// Returns the extra-information value of the calling thread's last input message;
        /// SendMouseClickEvent copies it into dwExtraInfo of each synthetic mouse record.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetMessageExtraInfo();

        /// <summary>
        /// Values of the Win32 INPUT.type tag, which selects the member of INPUT_UNION the system
        /// reads; only INPUT_MOUSE is used here.
        /// </summary>
        public enum INPUTTYPE : int
        {
            INPUT_MOUSE = 0x00,
            INPUT_KEYBOARD = 0x01,
            INPUT_HARDWARE = 0x02
        }

        /// <summary>
        /// Win32 mouse event flags for MOUSEINPUT.dwFlags, combinable by OR. Only the button down
        /// and up values are used here. Without MOVE or ABSOLUTE, the click lands at the current
        /// cursor position and dx and dy are ignored.
        /// </summary>
        public enum MOUSEEVENTF : int
        {
            MOUSEEVENTF_ABSOLUTE = 0x8000,
            MOUSEEVENTF_HWHEEL = 0x01000,
            MOUSEEVENTF_MOVE = 0x0001,
            MOUSEEVENTF_MOVE_NOCOALESCE = 0x2000,
            MOUSEEVENTF_LEFTDOWN = 0x0002,
            MOUSEEVENTF_LEFTUP = 0x0004,
            MOUSEEVENTF_RIGHTDOWN = 0x0008,
            MOUSEEVENTF_RIGHTUP = 0x0010,
            MOUSEEVENTF_MIDDLEDOWN = 0x0020,
            MOUSEEVENTF_MIDDLEUP = 0x0040,
            MOUSEEVENTF_VIRTUALDESK = 0x4000,
            MOUSEEVENTF_WHEEL = 0x0800,
            MOUSEEVENTF_XDOWN = 0x0080,
            MOUSEEVENTF_XUP = 0x0100,
        }

        /// <summary>
        /// Keyboard member of the native INPUT union. It is declared so the union, and with it
        /// Marshal.SizeOf(INPUT), keeps the native layout, even though no keyboard input is sent.
        /// </summary>
        public struct KEYBDINPUT
        {
            public ushort wVk;
            public ushort wScan;
            public uint dwFlags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        /// <summary>
        /// Hardware member of the native INPUT union, declared for the same layout reason as
        /// KEYBDINPUT.
        /// </summary>
        public struct HARDWAREINPUT
        {
            public uint uMsg;
            public ushort wParamL;
            public ushort wParamH;
        }

        /// <summary>
        /// Mouse member of the native INPUT union, with Win32 field order and widths. dwFlags is
        /// typed as the int-based MOUSEEVENTF enum, so it marshals as a 32-bit value like the
        /// native DWORD.
        /// </summary>
        public struct MOUSEINPUT
        {
            public int dx;
            public int dy;
            public uint mouseData;
            public MOUSEEVENTF dwFlags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        /// <summary>
        /// All three members start at offset 0, reproducing the C union. The struct is as large as
        /// its largest member, MOUSEINPUT, and writing mi fills the same bytes that ki and hi would
        /// read.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct INPUT_UNION
        {
            [FieldOffset(0)]
            public MOUSEINPUT mi;
            [FieldOffset(0)]
            public KEYBDINPUT ki;
            [FieldOffset(0)]
            public HARDWAREINPUT hi;
        }

        /// <summary>
        /// Managed image of the Win32 INPUT record: a type tag followed by the union. It uses
        /// default sequential layout, so the alignment padding before the union matches the native
        /// structure.
        /// </summary>
        public struct INPUT
        {
            public INPUTTYPE type;
            public INPUT_UNION input;
        }

        #endregion

        #region フィールド

        /// <summary>
        /// Per-eye auto-start state held as gaze timestamps, with null meaning not set. DetectStart
        /// marks the start of the eye's current accepted stretch in range, LastDetectStart the
        /// start of its latest unbroken in-range run, and LostStart when it most recently dropped
        /// out. TobiiCalibrater_GazeDataReceived advances them, and ResetAutoStartTime clears all
        /// six.
        /// </summary>
        private ulong? m_eyeDetectStartTimeL;
        private ulong? m_eyeDetectStartTimeR;
        private ulong? m_eyeLastDetectStartTimeL;
        private ulong? m_eyeLastDetectStartTimeR;
        private ulong? m_eyeLostStartTimeL;
        private ulong? m_eyeLostStartTimeR;
        /// <summary>
        /// Gate for the five-second auto-start. It is set true at the end of the constructor,
        /// cleared while the F1 settings dialog is open, and set again after that dialog returns.
        /// </summary>
        private bool m_canAutoStartCalibration;
        /// <summary>
        /// A non-null storyboard field means that storyboard is running or holding its end values;
        /// StopAnimationStoryboard removes each one and nulls its field. OnPreviewKeyUp tests the
        /// move and result-display fields to tell whether a point move or the result reveal is
        /// still in progress.
        /// </summary>
        private Storyboard m_calibrationPointAnimation;
        private Storyboard m_calibrationPointMoveAnimation;
        private Storyboard m_calibrationPointReduceAnimation;
        private Storyboard m_calibrationPointReduceRotationAnimation;
        private Storyboard m_calibrationResultDisplayAnimation;
        private TobiiCalibrater m_calibrater;
        /// <summary>
        /// Set by OnClosing when a close request arrives mid-calibration;
        /// TobiiCalibrater_CalibrationStopped then closes the window instead of showing results.
        /// </summary>
        private bool m_closeOnCalibrationStopped;
        /// <summary>
        /// Active setting, chosen by the saved ID or else the first loaded setting. It is null when
        /// no settings exist, and then neither key presses nor auto-start leave the eye position
        /// view.
        /// </summary>
        private CalibrationSetting m_calibrationSetting;
        /// <summary>
        /// Index into m_calibrationSetting.CalibrationPoints of the point being shown. After the
        /// last point succeeds it equals Count, which the media-ended handlers use to stop looping.
        /// </summary>
        private int m_calibrationPointIndex;
        /// <summary>
        /// Outcome code of the run, null at construction. It is set from a failed
        /// CalibrationStarted or from CalibrationCompleted, and CalibrationStopped uses HasValue to
        /// choose between showing results and closing.
        /// </summary>
        private TobiiGazeErrorCodes? m_calibrationResult;
        /// <summary>
        /// Single player reused for every point's sound; SoundPlayer_MediaEnded restarts it when
        /// the current point asks for repetition.
        /// </summary>
        private MediaPlayer m_soundPlayer;
        /// <summary>
        /// One-shot timer that starts detection of the current point in TimeElapsed mode. Its Tick
        /// handler stops it before starting detection, and a failed point starts it again for a
        /// retry.
        /// </summary>
        private DispatcherTimer m_pointCalibrationStartTimer;

        #endregion

        #region コンストラクタ
        /// <summary>
        /// Wires the calibrater's five events before calling Connect and StartCalibration, so no
        /// event raised by those calls goes unhandled.
        /// </summary>
        internal MainWindow(TobiiCalibrater calibrator)
        {
            InitializeComponent();

            // The result screen carries one message for each close mode; only the one matching the
            // command-line AutoClose option is left visible.
            if (App.CommandLine.AutoClose)
            {
                this.UserCloseModeResultMessege.Visibility = Visibility.Hidden;
            }
            else
            {
                this.AutoCloseModeResultMessege.Visibility = Visibility.Hidden;
            }

            m_calibrationResult = null;

            // MediaEnded is attached once here; the handler decides per point whether to repeat.
            m_soundPlayer = new MediaPlayer();
            m_soundPlayer.MediaEnded += this.SoundPlayer_MediaEnded;

            m_pointCalibrationStartTimer = new DispatcherTimer(DispatcherPriority.Normal);
            m_pointCalibrationStartTimer.Tick += this.PointCalibrationStartTimer_Tick;

            // Settings are loaded before the start label is set, because the label is only shown
            // when at least one setting exists.
            CalibrationSettingManager.Instance.Load();

            this.CalibrationStartLabel.Visibility = CalibrationSettingManager.Instance.Settings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            try
            {
                m_calibrater = calibrator;
                m_calibrater.GazeDataReceived += this.TobiiCalibrater_GazeDataReceived;
                m_calibrater.CalibrationStarted += this.TobiiCalibrater_CalibrationStarted;
                m_calibrater.CalibrationStopped += this.TobiiCalibrater_CalibrationStopped;
                m_calibrater.PointCalibrationCompleted += this.TobiiCalibrater_PointCalibrationCompleted;
                m_calibrater.CalibrationCompleted += this.TobiiCalibrater_CalibrationCompleted;
                m_calibrater.Connect();
                this.StartCalibration();
            }
            catch (TobiiException ex)
            {
                // Only a failed connection is handled here: the eye view gives way to the error
                // panel, which WndProc clears after a later device change lets Connect succeed.
                // Any other calibrater exception propagates out of the constructor.
                if (ex.ErrorCode == TobiiGazeErrorCodes.NOT_CONNECTED)
                {
                    //キャリブレーターと接続できなかった場合はエラーメッセージ表示
                    this.EyePositionViewGrid.Visibility = Visibility.Hidden;
                    this.ErrorMessgePanel.Visibility = Visibility.Visible;
                }
                else
                {
                    throw;
                }
            }

            // Selection runs after the connection attempt, so a setting is chosen even while the
            // error panel shows. The saved ID is compared case-sensitively under the current
            // culture. An unknown ID falls back to the first setting, and an empty list leaves the
            // result null.
            var s = CalibrationSettingManager.Instance.Settings.FirstOrDefault(item => string.Compare(item.ID, Settings.Default.SelectedCalibrationID, StringComparison.CurrentCulture) == 0);
            if (s == null && CalibrationSettingManager.Instance.Settings.Count > 0)
            {
                s = CalibrationSettingManager.Instance.Settings[0];
            }
            m_calibrationSetting = s;

            m_canAutoStartCalibration = true;
        }
        #endregion

        #region WM_DEVICECHANGEで受理する

        /// <summary>
        /// Runs once the window has a Win32 handle, the earliest point at which an HwndSource
        /// exists to hook; from then on WndProc sees every message sent to this window.
        /// </summary>
        protected override void OnSourceInitialized(System.EventArgs e)
       {
            //Get this window's handle
            WindowInteropHelper helper = new WindowInteropHelper(this);
            //get Window's source
            HwndSource hSource = HwndSource.FromHwnd(helper.Handle);
            //Hook to the Source's wndProc function
            hSource.AddHook(this.WndProc);

            // Queued at Background priority, below layout and rendering, so it runs after the
            // pending startup work. It posts one left-button press and release at the current
            // cursor position.
            this.Dispatcher.BeginInvoke((Action)(() => SendMouseClickEvent(true)), System.Windows.Threading.DispatcherPriority.Background);

            base.OnSourceInitialized(e);
        }

        /// <summary>
        /// Called for every window message. It never sets handled and always returns zero, so
        /// normal processing continues. It acts only on WM_DEVICECHANGE, and only while the
        /// connection error panel is visible.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case (int)WM_DEVICECHANGE:
                    // The retry is posted to the dispatcher rather than run inside the hook. Any
                    // exception from Connect or StartCalibration is swallowed, leaving the error
                    // panel up until the next device change. The track box canvas is resized
                    // because its proportions come from the calibrater's TrackBox.
                    this.Dispatcher.BeginInvoke((Action)(() => 
                    {
                        if (this.ErrorMessgePanel.Visibility == Visibility.Visible)
                        {
                            //エラーメッセージ表示中の場合は接続リトライする

                            try
                            {
                                m_calibrater.Connect();
                                this.ResizeTrackBoxCanvas(new Size(this.RootGrid.ActualWidth, this.RootGrid.ActualHeight));
                                this.StartCalibration();
                                this.ErrorMessgePanel.Visibility = Visibility.Collapsed;
                                this.EyePositionViewGrid.Visibility = Visibility.Visible;
                            }
                            catch
                            {
                            }
                        }
                    }), System.Windows.Threading.DispatcherPriority.Normal);
                    break;
            }

            return IntPtr.Zero;
        }
        #endregion

        /// <summary>
        /// A close during calibration is deferred: the flag is set, the calibrater is told to stop,
        /// and this close is cancelled. The CalibrationStopped handler then calls Close again,
        /// which goes through only if Calibrating is false by then.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (m_calibrater.Calibrating)
            {
                //キャリブレーション中の場合はキャリブレーションの停止後ウィンドウを閉じる
                m_closeOnCalibrationStopped = true;
                m_calibrater.StopCalibration();
                e.Cancel = true;
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// Works on key release and branches on which view is visible. Escape always requests a
        /// close; while the error panel shows, no other key does anything. On the result screen in
        /// user-close mode, a key during the reveal skips it. After success, the first key opens
        /// the detail view while MessageBorder is still opaque, then R restarts and any other key
        /// closes. After failure, any key restarts.
        /// </summary>
        protected override void OnPreviewKeyUp(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                //Escキーが押された場合はウィンドウを閉じる
                this.Close();
            }
            else if (this.ErrorMessgePanel.Visibility != Visibility.Visible)
            {
                //エラーメッセージが表示されていない場合

                if (this.EyePositionViewGrid.Visibility == Visibility.Visible && e.Key == Key.F1)
                {
                    //目線位置ビュー表示中にF1が押された場合は、自動キャリブレーション機能を一時中断してキャリブレーション設定ダイアログを表示する
                    m_canAutoStartCalibration = false;
                    // ShowDialog blocks here but runs a nested message loop, so queued gaze
                    // callbacks still execute while the dialog is open; the cleared flag keeps
                    // them from auto-starting. Afterwards the setting is looked up again as in the
                    // constructor, and earlier timestamps are discarded so the five seconds count
                    // only fresh detections.
                    var settingDlg = new SettingWindow();
                    settingDlg.Owner = this;
                    settingDlg.ShowDialog();
                    {
                        //キャリブレーション設定ダイアログの処理

                        var s = CalibrationSettingManager.Instance.Settings.FirstOrDefault(item => string.Compare(item.ID, Settings.Default.SelectedCalibrationID, StringComparison.CurrentCulture) == 0);
                        if (s == null && CalibrationSettingManager.Instance.Settings.Count > 0)
                        {
                            s = CalibrationSettingManager.Instance.Settings[0];
                        }
                        m_calibrationSetting = s;

                        this.CalibrationStartLabel.Visibility = CalibrationSettingManager.Instance.Settings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

                        //自動キャリブレーション機能をリセットして再開する
                        this.ResetAutoStartTime();
                        m_canAutoStartCalibration = true;
                    }
                }
                else if (this.EyePositionViewGrid.Visibility == Visibility.Visible)
                {
                    //目線位置ビュー表示中に任意のキーが押された場合
                    if (m_calibrationSetting != null)
                    {
                        //キャリブレーション設定が存在している場合はキャリブレーション点表示ビューに切り替えてキャリブレーション点探知を開始する
                        this.ChangeCalibrationView();
                    }

                }
                else if (this.CalibrationViewCanvas.Visibility == Visibility.Visible)
                {
                    //キャリブレーション点表示ビュー表示中に任意のキーが押された場合
                    if (m_calibrationPointMoveAnimation == null && m_calibrationSetting.PointCalibrationStartMode == PointCalibrationStartModes.KeyPress)
                    {
                        //キャリブレーション点の移動アニメーション中でなく、キャリブレーション点の探知開始が手動設定の場合はキャリブレーション点探知を開始する
                        this.StartPointCalibration();
                    }
                }
                else if (!App.CommandLine.AutoClose)
                {
                    //自動で結果ダイアログを閉じない場合

                    if (m_calibrationResultDisplayAnimation != null)
                    {
                        //結果表示アニメーションの途中の場合はダイアログをとりあえず隠してアニメーションを停止する
                        this.MessageBorder.Opacity = 0;
                        this.MessageBorder2.Opacity = 0;
                        this.ResultCanvas.Opacity = 1.0;
                        // The local values set just above are the reveal's end states. When
                        // StopAnimationStoryboard removes the storyboard, the properties fall back
                        // to these values and the detail view stays in place.
                        StopAnimationStoryboard();
                    }
                    else if (this.SuccessMessage.Visibility == Visibility.Visible)
                    {
                        //キャリブレーションが成功した場合
                        if (this.MessageBorder.Opacity > 0.0)
                        {
                            //キャリブレーション結果メッセージ表示中の場合はキャリブレーション結果の詳細を表示する
                            this.ShowCalibrationResult();
                        }
                        else if (e.Key == Key.R)
                        {
                            //Rキーが押された場合はキャリブレーションをやり直す
                            this.StartCalibration();
                        }
                        else
                        {
                            //その他のキーが押された場合はウィンドウを閉じる
                            this.Close();
                        }
                    }
                    else
                    {
                        //キャリブレーションが失敗した場合

                        //キャリブレーションをやり直す
                        this.StartCalibration();
                    }
                }
            }

            base.OnPreviewKeyUp(e);
        }


        /// <summary>
        /// Switches from the eye position view to the point sequence: eye tracking stops, the point
        /// index returns to zero and the first point is shown. m_calibrationSetting must not be
        /// null, since every line after the reset reads it.
        /// </summary>
        private void ChangeCalibrationView()
        {
            //キャリブレーション開始シーケンス

            //目線位置探知を停止してキャリブレーション点表示ビューに切り替える
            m_calibrater.StopEyeTracking();
            // Gaze callbacks already queued must not start the sequence again.
            this.ResetAutoStartTime();
            this.EyePositionViewGrid.Visibility = Visibility.Hidden;
            this.CalibrationViewCanvas.Visibility = Visibility.Visible;

            m_calibrationPointIndex = 0;
            // PointCalibrationAutoStartTime is taken in seconds. For example, 2.5 gives a 2.5 s
            // wait between a point appearing (or finishing its move) and detection starting in
            // TimeElapsed mode.
            m_pointCalibrationStartTimer.Interval = TimeSpan.FromSeconds(m_calibrationSetting.PointCalibrationAutoStartTime);
            this.ShowCalibrationPoint();
        }

        /// <summary>
        /// Used at startup, after a reconnect, and for restarting after a result. Eye tracking
        /// itself only begins when the CalibrationStarted event reports success.
        /// </summary>
        private void StartCalibration()
        {
            //キャリブレーションを開始して目線位置ビューを表示する
            // A retry measures detection afresh, not from times left by the previous run.
            this.ResetAutoStartTime();
            m_calibrater.StartCalibration();
            this.EyePositionViewGrid.Visibility = Visibility.Visible;
            this.CalibrationViewCanvas.Visibility = Visibility.Hidden;
            this.CaribrationResultGrid.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The timer stops itself so it fires once per start. It is started only by
        /// ShowCalibrationPointCore, by the end of the move animation, or by a failed point in
        /// TimeElapsed mode.
        /// </summary>
        private void PointCalibrationStartTimer_Tick(object sender, EventArgs e)
        {
            //キャリブレーション点の探知を自動で開始する

            m_pointCalibrationStartTimer.Stop();
            this.StartPointCalibration();
        }

        /// <summary>
        /// Entry point for detecting the current point, reached from the timer or a key. If the
        /// point names an animation with UseCalibratingAnimation and a positive ReduceTime, the
        /// shrink runs first and its Completed handler starts detection; otherwise detection starts
        /// at once. An index at or past Count does nothing.
        /// </summary>
        private void StartPointCalibration()
        {
            //現在のキャリブレーション点の探知を開始する
            if (m_calibrationPointIndex < m_calibrationSetting.CalibrationPoints.Count)
            {
                CalibrationPointAnimationSetting animation = null;
                var animationID = m_calibrationSetting.CalibrationPoints[m_calibrationPointIndex].AnimationID;
                if (!string.IsNullOrEmpty(animationID))
                {
                    animation = CalibrationSettingManager.Instance.GetAnimation(animationID);
                }

                if (animation != null && animation.UseCalibratingAnimation && animation.ReduceTime > 0.0)
                {
                    //キャリブレーション点探知中の縮小アニメーションが設定されていて縮小時間が設定されている場合はそれを開始する
                    this.StartReducePointAnimation(animation);
                }
                else
                {
                    //キャリブレーション点探知中の縮小アニメーションが設定されていない場合

                    //キャリブレーションを開始する
                    this.StartPointCalibrationCore();
                }
            }
        }

        /// <summary>
        /// Converts the point's percentages to fractions, e.g. X = 25 and Y = 80 become (0.25,
        /// 0.80), and asks the calibrater to collect data there. The outcome comes back through
        /// PointCalibrationCompleted.
        /// </summary>
        private void StartPointCalibrationCore()
        {
            //キャリブレーション点探知を開始する

            if (m_calibrationPointIndex < m_calibrationSetting.CalibrationPoints.Count)
            {
                var point = new TobiiGazePoint2D();
                point.x = m_calibrationSetting.CalibrationPoints[m_calibrationPointIndex].X / 100.0;
                point.y = m_calibrationSetting.CalibrationPoints[m_calibrationPointIndex].Y / 100.0;
                m_calibrater.StartPointCalibration(point);
            }
        }


        /// <summary>
        /// On success, eye tracking starts, which begins the GazeDataReceived updates that drive
        /// the eye view and auto-start. A failure code is kept so a later stop event shows the
        /// failure screen instead of closing.
        /// </summary>
        private void TobiiCalibrater_CalibrationStarted(object sender, TobiiAsyncResultEventArgs e)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                //キャリブレーションを開始した場合
                if (e.Result == TobiiGazeErrorCodes.SUCCESS)
                {
                    //キャリブレーションが正常に開始した場合は目線位置探知を開始する
                    m_calibrater.StartEyeTracking();
                }
                else
                {
                    //キャリブレーションが正常に開始しなかった場合は失敗結果を覚えておく
                    m_calibrationResult = e.Result;
                }
            }), System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// Runs at the end of every run. The window closes if a close was deferred or no result
        /// code was recorded; otherwise the result screen is shown. CalibrationCompleted stores the
        /// result before calling StopCalibration, and dispatcher work runs in posting order, so
        /// this handler sees that result.
        /// </summary>
        private void TobiiCalibrater_CalibrationStopped(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                //キャリブレーションを終了した場合

                if (m_closeOnCalibrationStopped)
                {
                    //事前条件があればウィンドウを閉じる
                    this.Close();
                }
                else if (m_calibrationResult.HasValue)
                {
                    //キャリブレーションの試行結果がある場合はキャリブレーションが完了した処理を呼び出す
                    this.OnCalibrationCompleted();
                }
                else
                {
                    //試行キャリブレーション情報が無い場合はウィンドウを閉じる
                    this.Close();
                }
            }), System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// On success, the point's storyboards are removed and the index advances to the next
        /// point. After the last point, media stops, the canvas hides and FinishCalibration is
        /// called, whose outcome arrives through CalibrationCompleted. On failure the index stays
        /// put: TimeElapsed mode retries after the same timer delay, and KeyPress mode waits for
        /// the next key.
        /// </summary>
        private void TobiiCalibrater_PointCalibrationCompleted(object sender, TobiiAsyncResultEventArgs e)
        {
            //キャリブレーション点の探知が終了した場合
            if (e.Result == TobiiGazeErrorCodes.SUCCESS)
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    //キャリブレーション点アニメーションを停止
                    this.StopAnimationStoryboard();

                    //次に探知するキャリブレーション点のインデックスに更新して、まだ残っていたら次のキャリブレーション点の表示準備処理を呼び出す
                    m_calibrationPointIndex++;
                    if (m_calibrationPointIndex < m_calibrationSetting.CalibrationPoints.Count)
                    {
                        this.ShowCalibrationPoint();
                    }
                    else
                    {
                        //次に探知するキャリブレーション点がなくなった場合

                        //動画と音声を停止
                        this.VideoPlayer.Stop();
                        m_soundPlayer.Stop();

                        //キャリブレーションを終了する
                        this.CalibrationViewCanvas.Visibility = Visibility.Hidden;
                        m_calibrater.FinishCalibration();
                    }
                }), System.Windows.Threading.DispatcherPriority.Normal);
            }
            else
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    //探知に失敗した場合、タイマーモードではタイマーで同じ点の探知をやり直す（手動モードではキー押下でやり直す）
                    if (m_calibrationSetting.PointCalibrationStartMode == PointCalibrationStartModes.TimeElapsed)
                    {
                        m_pointCalibrationStartTimer.Start();
                    }
                }), System.Windows.Threading.DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// Stores the final outcome, then stops the calibrater. The resulting CalibrationStopped
        /// event leads to OnCalibrationCompleted because m_calibrationResult now has a value.
        /// </summary>
        private void TobiiCalibrater_CalibrationCompleted(object sender, TobiiAsyncResultEventArgs e)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                //キャリブレーションを完了した場合

                //キャリブレーションを終了する
                m_calibrationResult = e.Result;
                m_calibrater.StopCalibration();
            }), System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// Builds the result screen: old detail markers are cleared, the success or failure message
        /// is chosen, and MessageBorder fades in over 0.5 s. In auto-close mode the message holds
        /// until 2.5 s, fades out by 3 s, and the window closes when the storyboard completes.
        /// </summary>
        private void OnCalibrationCompleted()
        {
            //キャリブレーションが終了した場合

            //動画と音声を停止
            this.VideoPlayer.Stop();
            m_soundPlayer.Stop();

            //キャリブレーション結果をクリア
            this.ResultCanvas.Children.Clear();

            //キャリブレーション結果の詳細表示を隠してメッセージを表示する
            this.ResultViewGrid.Visibility = Visibility.Hidden;
            this.MessageBorder.Opacity = 1.0;
            
            //キャリブレーションの試行結果に応じてメッセージを表示
            if (m_calibrationResult.HasValue)
            {
                if (m_calibrationResult.Value == TobiiGazeErrorCodes.SUCCESS)
                {
                    this.SuccessMessage.Visibility = Visibility.Visible;
                    this.FailedMessage.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.SuccessMessage.Visibility = Visibility.Collapsed;
                    this.FailedMessage.Visibility = Visibility.Visible;
                }
            }

            //キャリブレーション結果画面に切り替える
            this.EyePositionViewGrid.Visibility = Visibility.Collapsed;
            this.CalibrationViewCanvas.Visibility = Visibility.Hidden;
            this.CaribrationResultGrid.Visibility = Visibility.Visible;

            //キャリブレーション結果メッセージのアニメーションを生成
            var sb = new Storyboard();
            var da = new DoubleAnimationUsingKeyFrames();
            da.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0))));
            da.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.5))));

            if (App.CommandLine.AutoClose)
            {
                //自動で結果ダイアログを非表示にする場合はフレームを追加して展示してからウィンドウを閉じる
                da.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.5))));
                da.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3))));
            }

            Storyboard.SetTarget(da, this.MessageBorder);       // ターゲットを追加
            Storyboard.SetTargetProperty(da, new PropertyPath("Opacity"));
            sb.Children.Add(da);

            if (App.CommandLine.AutoClose)
            {
                sb.Completed += (s, e) => { this.Close(); };
            }

            //キャリブレーション結果表示画面開始アニメーション
            sb.Begin(this, true);
        }

        /// <summary>
        /// Draws a marker at each configured point's target, plus one marker per eye at the mean
        /// mapped position of that point's samples marked as used, then runs the reveal animation.
        /// Positions come from ResultCanvas.ActualWidth and ActualHeight, so the canvas must
        /// already be laid out.
        /// </summary>
        private void ShowCalibrationResult()
        {
            //キャリブレーション結果の詳細を表示する

            //各キャリブレーション点の結果を描画する
            var results = m_calibrater.GetCalibrationPointResults(m_calibrationSetting.CalibrationPoints.Count);
            foreach (var point in m_calibrationSetting.CalibrationPoints)
            {
                //キャリブレーション点の表示
                var ellipse = new Ellipse();
                ellipse.Style = (Style)this.Resources["CalibrationPointEllipseStyle"];
                // Target markers use the same percentage-to-pixel mapping as the calibration view,
                // e.g. X = 25 on an 800 px wide canvas gives 200 px.
                Canvas.SetLeft(ellipse, point.X / 100.0 * ResultCanvas.ActualWidth );
                Canvas.SetTop(ellipse, point.Y / 100.0 * ResultCanvas.ActualHeight );
                this.ResultCanvas.Children.Add(ellipse);

                // Results are matched to a point by rounding their true position back to percent
                // and comparing for equality, e.g. 0.2499 gives 24.99, which rounds to 25 and
                // matches X = 25. A point whose coordinates are not whole percentages never
                // matches.
                var pointResults = results.Where(pointResult => Math.Round(pointResult.true_position.x * 100.0) == point.X &&
                                                                 Math.Round(pointResult.true_position.y * 100.0) == point.Y );
                var leftDest = new Point();
                var rightDest = new Point();
                int leftCount = 0;
                int rightCount = 0;

                // Only samples with status VALID_AND_USED_IN_CALIBRATION contribute, counted
                // separately for each eye.
                foreach (var pointResult in pointResults)
                {
                    if (pointResult.left_status == CalibrationPointStatus.VALID_AND_USED_IN_CALIBRATION)
                    {
                        leftDest.X += pointResult.left_map_position.x;
                        leftDest.Y += pointResult.left_map_position.y;
                        leftCount++;
                    }

                    if (pointResult.right_status == CalibrationPointStatus.VALID_AND_USED_IN_CALIBRATION)
                    {
                        rightDest.X += pointResult.right_map_position.x;
                        rightDest.Y += pointResult.right_map_position.y;
                        rightCount++;
                    }
                }

                // An eye with no used samples for this point gets no marker, which also keeps the
                // division by its count away from zero.
                if (leftCount > 0)
                {
                    //補正されたキャリブレーション点の表示
                    var path = new System.Windows.Shapes.Path();
                    path.Style = (Style)this.Resources["LeftEyeCalibrationResultPathStyle"];
                    // The sums are averaged and scaled to the canvas, e.g. left map x values 0.30
                    // and 0.32 average to 0.31, which is 310 px on a 1000 px wide canvas.
                    Canvas.SetLeft(path, leftDest.X / leftCount * ResultCanvas.ActualWidth );
                    Canvas.SetTop(path, leftDest.Y / leftCount * ResultCanvas.ActualHeight );
                    this.ResultCanvas.Children.Add(path);
                }

                if (rightCount > 0)
                {
                    //補正されたキャリブレーション点の表示
                    var path = new System.Windows.Shapes.Path();
                    path.Style = (Style)this.Resources["RightEyeCalibrationResultPathStyle"];
                    Canvas.SetLeft(path, rightDest.X / rightCount * ResultCanvas.ActualWidth );
                    Canvas.SetTop(path, rightDest.Y / rightCount * ResultCanvas.ActualHeight );
                    this.ResultCanvas.Children.Add(path);
                }
            }

            //結果の詳細表示に切り替える
            this.ResultViewGrid.Visibility = Visibility.Visible;
            this.MessageBorder2.Opacity = 1.0;

            //結果表示のアニメーションを生成
            var sb = new Storyboard();
            var da = new DoubleAnimationUsingKeyFrames();
            da.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0))));
            da.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.5))));
            Storyboard.SetTarget(da, this.MessageBorder);       // ターゲットを追加
            Storyboard.SetTargetProperty(da, new PropertyPath("Opacity"));
            sb.Children.Add(da);

            var da2 = new DoubleAnimationUsingKeyFrames();
            da2.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0))));
            da2.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.5))));
            da2.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1))));
            da2.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4))));
            da2.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4.5))));
            Storyboard.SetTarget(da2, this.MessageBorder2);       // ターゲットを追加
            Storyboard.SetTargetProperty(da2, new PropertyPath("Opacity"));
            sb.Children.Add(da2);

            var da3 = new DoubleAnimationUsingKeyFrames();
            da3.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0))));
            da3.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4.5))));
            da3.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(5))));
            Storyboard.SetTarget(da3, this.ResultCanvas);       // ターゲットを追加
            Storyboard.SetTargetProperty(da3, new PropertyPath("Opacity"));
            sb.Children.Add(da3);

            // Kept in a field so OnPreviewKeyUp can tell that the reveal is running and skip it on
            // a key press.
            m_calibrationResultDisplayAnimation = sb;
            m_calibrationResultDisplayAnimation.Completed += this.CalibrationResultDisplayAnimation_Completed;

            //キャリブレーション結果表示画面開始アニメーション
            m_calibrationResultDisplayAnimation.Begin(this, true);
        }

        /// <summary>
        /// Final opacities are written as local values before the storyboard is removed, because
        /// removal drops the animated values and each property falls back to its local one.
        /// </summary>
        void CalibrationResultDisplayAnimation_Completed(object sender, EventArgs e)
        {
            //結果表示のアニメーションが完了した場合
            this.MessageBorder.Opacity = 0.0;
            this.MessageBorder2.Opacity = 0.0;
            this.ResultCanvas.Opacity = 1.0;
            StopAnimationStoryboard();
        }

        private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            //ウィンドウのサイズが変更された場合はトラックボックスの縦横比に合わせて目線位置探知領域の枠の大きさを変更する
            this.ResizeTrackBoxCanvas(e.NewSize);
        }

        /// <summary>
        /// Fits the track box's back face, in its own units, into half the grid while keeping its
        /// aspect ratio, and the smaller of the two scales wins. For example, a face 0.3 wide and
        /// 0.2 high in a 1000×800 grid gives xScale 500/0.3 ≈ 1667 and yScale 400/0.2 = 2000, so
        /// the width is 500 and the height 0.2 × 1667 ≈ 333.
        /// </summary>
        private void ResizeTrackBoxCanvas(Size size)
        {
            double newXScale = size.Width / 2.0 / (m_calibrater.TrackBox.back_upper_right_point.x - m_calibrater.TrackBox.back_upper_left_point.x);
            double newYScale = size.Height / 2.0 / (m_calibrater.TrackBox.back_upper_left_point.y - m_calibrater.TrackBox.back_lower_right_point.y);
            if (newYScale >= newXScale)
            {
                this.TrackBoxCanvas.Width = size.Width / 2.0;
                this.TrackBoxCanvas.Height = (m_calibrater.TrackBox.back_upper_left_point.y - m_calibrater.TrackBox.back_lower_right_point.y) * newXScale;
            }
            else
            {
                this.TrackBoxCanvas.Width = (m_calibrater.TrackBox.back_upper_right_point.x - m_calibrater.TrackBox.back_upper_left_point.x) * newYScale;
                this.TrackBoxCanvas.Height = size.Height / 2.0;
            }
        }

        /// <summary>
        /// For each gaze sample, this moves the eye markers in the eye position view and runs the
        /// auto-start logic. The drawing area repeats ResizeTrackBoxCanvas's fit against the
        /// canvas's actual size, and any spare width or height becomes equal margins on both sides.
        /// </summary>
        private void TobiiCalibrater_GazeDataReceived(object sender, GazeDataReceivedEventArgs e)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                //新しいガゼデータを受け取った場合

                //目線位置探知枠の描画範囲を求める
                double xScale = this.TrackBoxCanvas.ActualWidth / (m_calibrater.TrackBox.back_upper_right_point.x - m_calibrater.TrackBox.back_upper_left_point.x);
                double yScale = this.TrackBoxCanvas.ActualHeight / (m_calibrater.TrackBox.back_upper_left_point.y - m_calibrater.TrackBox.back_lower_right_point.y);
                double drawingWidth = 0.0;
                double drawingHeight = 0.0;
                if (yScale >= xScale)
                {
                    drawingWidth = this.TrackBoxCanvas.ActualWidth;
                    drawingHeight = (m_calibrater.TrackBox.back_upper_left_point.y - m_calibrater.TrackBox.back_lower_right_point.y) * xScale;
                }
                else
                {
                    drawingWidth = (m_calibrater.TrackBox.back_upper_right_point.x - m_calibrater.TrackBox.back_upper_left_point.x) * yScale;
                    drawingHeight = this.TrackBoxCanvas.ActualHeight;
                }

                // Marker diameter grows as the eye comes closer: base × (2 − z), so z = 0 gives
                // twice the base and z = 1 gives the base. For example, a 500 px drawing width
                // gives a base of 25, and z = 0.4 gives 40.
                double eyeEllipseWidthBase = drawingWidth / 20;
                bool leftEyeFoundWithinRange = false;
                bool rightEyeFoundWithinRange = false;

                //目の位置の表示
                if (e.GazeData.tracking_status == TrackingStatus.BOTH_EYES_TRACKED || e.GazeData.tracking_status == TrackingStatus.ONE_EYE_TRACKED_PROBABLY_LEFT ||
                    e.GazeData.tracking_status == TrackingStatus.ONLY_LEFT_EYE_TRACKED)
                {
                    //左目検出中の場合
                    var z = e.GazeData.left.eye_position_in_track_box_normalized.z;
                    // Only depth decides the in-range state here. A z outside 0 to 1 colours the
                    // marker red and does not count toward auto-start, while x and y still
                    // position it.
                    if (z < 0.0 || 1.0 < z)
                    {
                        //トラッキングレンジ外の場合は赤で表示
                        LeftEyeEllipse.Fill = Brushes.Red;
                    }
                    else
                    {
                        //トラッキングレンジ内の場合は白で表示
                        LeftEyeEllipse.Fill = Brushes.White;
                        leftEyeFoundWithinRange = true;
                    }
                    LeftEyeEllipse.Width = eyeEllipseWidthBase + eyeEllipseWidthBase * (1.0 - z);
                    LeftEyeEllipse.Height = LeftEyeEllipse.Width;
                    // The horizontal position uses 1 − x, mirroring the track box's x axis, e.g. x
                    // = 0.3 in a 500 px area with no margin puts the marker's centre at 350.
                    Canvas.SetLeft(LeftEyeEllipse, (this.TrackBoxCanvas.ActualWidth - drawingWidth) / 2.0 + drawingWidth * (1.0 - e.GazeData.left.eye_position_in_track_box_normalized.x) - LeftEyeEllipse.Width / 2);
                    Canvas.SetTop(LeftEyeEllipse, (this.TrackBoxCanvas.ActualHeight - drawingHeight) / 2.0 + drawingHeight * e.GazeData.left.eye_position_in_track_box_normalized.y - LeftEyeEllipse.Height / 2);
                    LeftEyeEllipse.Visibility = Visibility.Visible;
                }
                else
                {
                    //左目検出中でない場合
                    LeftEyeEllipse.Visibility = Visibility.Collapsed;
                }


                // The right eye gets the same handling as the left; ONE_EYE_TRACKED_PROBABLY_RIGHT
                // counts as the right eye, as the PROBABLY_LEFT status counts as the left.
                if (e.GazeData.tracking_status == TrackingStatus.BOTH_EYES_TRACKED || e.GazeData.tracking_status == TrackingStatus.ONE_EYE_TRACKED_PROBABLY_RIGHT ||
                    e.GazeData.tracking_status == TrackingStatus.ONLY_RIGHT_EYE_TRACKED)
                {
                    //右目検出中の場合
                    var z = e.GazeData.right.eye_position_in_track_box_normalized.z;
                    if (z < 0.0 || 1.0 < z)
                    {
                        //トラッキングレンジ外の場合は赤で表示
                        RightEyeEllipse.Fill = Brushes.Red;
                    }
                    else
                    {
                        //トラッキングレンジ内の場合は白で表示
                        RightEyeEllipse.Fill = Brushes.White;
                        rightEyeFoundWithinRange = true;
                    }
                    RightEyeEllipse.Width = eyeEllipseWidthBase + eyeEllipseWidthBase * (1.0 - e.GazeData.right.eye_position_in_track_box_normalized.z);
                    RightEyeEllipse.Height = RightEyeEllipse.Width;
                    Canvas.SetLeft(RightEyeEllipse, (this.TrackBoxCanvas.ActualWidth - drawingWidth) / 2.0 + drawingWidth * (1.0 - e.GazeData.right.eye_position_in_track_box_normalized.x) - RightEyeEllipse.Width / 2);
                    Canvas.SetTop(RightEyeEllipse, (this.TrackBoxCanvas.ActualHeight - drawingHeight) / 2.0 + drawingHeight * e.GazeData.right.eye_position_in_track_box_normalized.y - RightEyeEllipse.Height / 2);
                    RightEyeEllipse.Visibility = Visibility.Visible;
                }
                else
                {
                    //右目検出中でない場合
                    RightEyeEllipse.Visibility = Visibility.Collapsed;
                }

                //自動キャリブレーション機能
                if (m_canAutoStartCalibration && m_calibrationSetting != null && m_calibrationSetting.AutoStartEnabled)
                {
                    //自動キャリブレーション機能が有効な場合

                    //左目の検出状態を設定する
                    if (leftEyeFoundWithinRange)
                    {
                        // For each eye, the first in-range sample of a stretch sets DetectStart,
                        // and the first sample of each unbroken run sets LastDetectStart. Any
                        // in-range sample clears LostStart.
                        if (m_eyeDetectStartTimeL.HasValue == false)
                        {
                            m_eyeDetectStartTimeL = e.GazeData.timestamp;
                        }
                        if (m_eyeLastDetectStartTimeL.HasValue == false)
                        {
                            m_eyeLastDetectStartTimeL = e.GazeData.timestamp;
                        }
                        m_eyeLostStartTimeL = null;
                    }
                    else
                    {
                        // A missing or out-of-range eye starts LostStart. On the scale where
                        // 5,000,000 is five seconds, being lost for 0.5 s or more clears
                        // DetectStart. A run that ended after 0.2 s or less also clears it, so
                        // brief flickers cannot build up time. LastDetectStart is cleared on the
                        // first lost sample, so each run's length is judged once.
                        if (m_eyeLostStartTimeL.HasValue == false)
                        {
                            m_eyeLostStartTimeL = e.GazeData.timestamp;
                        }
                        if (e.GazeData.timestamp - m_eyeLostStartTimeL.Value >= 500000)
                        {
                            m_eyeDetectStartTimeL = null;
                        }
                        if (m_eyeLastDetectStartTimeL.HasValue)
                        {
                            if (e.GazeData.timestamp - m_eyeLastDetectStartTimeL.Value <= 200000)
                            {
                                m_eyeDetectStartTimeL = null;
                            }
                            m_eyeLastDetectStartTimeL = null;
                        }
                    }

                    //右目の検出状態を設定する
                    if (rightEyeFoundWithinRange)
                    {
                        // The right-eye timestamps follow the same rules as the left.
                        if (m_eyeDetectStartTimeR.HasValue == false)
                        {
                            m_eyeDetectStartTimeR = e.GazeData.timestamp;
                        }
                        if (m_eyeLastDetectStartTimeR.HasValue == false)
                        {
                            m_eyeLastDetectStartTimeR = e.GazeData.timestamp;
                        }
                        m_eyeLostStartTimeR = null;
                    }
                    else
                    {
                        if (m_eyeLostStartTimeR.HasValue == false)
                        {
                            m_eyeLostStartTimeR = e.GazeData.timestamp;
                        }
                        if (e.GazeData.timestamp - m_eyeLostStartTimeR.Value >= 500000)
                        {
                            m_eyeDetectStartTimeR = null;
                        }
                        if (m_eyeLastDetectStartTimeR.HasValue)
                        {
                            if (e.GazeData.timestamp - m_eyeLastDetectStartTimeR.Value <= 200000)
                            {
                                m_eyeDetectStartTimeR = null;
                            }
                            m_eyeLastDetectStartTimeR = null;
                        }
                    }

                    // Either eye alone can trigger the switch. For example, a left eye is in range
                    // from 0 s, leaves at 3.0 s after a 3 s run, and returns at 3.3 s after 0.3 s
                    // lost. DetectStart stays at 0, and the sample at 5.0 s starts the point
                    // sequence.
                    if ((m_eyeDetectStartTimeL.HasValue && (e.GazeData.timestamp - m_eyeDetectStartTimeL.Value >= 5000000)) ||
                        (m_eyeDetectStartTimeR.HasValue && (e.GazeData.timestamp - m_eyeDetectStartTimeR.Value >= 5000000)))
                    {
                        //2つの目の片方の検出開始から5秒経過している場合はキャリブレーションを自動で開始する
                        this.ChangeCalibrationView();
                    }
                }

            }), System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// Clears all six auto-start timestamps, so the five-second count covers only samples
        /// received after the call.
        /// </summary>
        private void ResetAutoStartTime()
        {
            //自動キャリブレーション機能を一時停止または再開したときに自動キャリブレーション状態をリセットする
            m_eyeDetectStartTimeL = null;
            m_eyeLastDetectStartTimeL = null;
            m_eyeLostStartTimeL = null;
            m_eyeDetectStartTimeR = null;
            m_eyeLastDetectStartTimeR = null;
            m_eyeLostStartTimeR = null;
        }

        /// <summary>
        /// Prepares the current point's visual. An existing file path is first tried as a picture;
        /// if loading throws or returns null, the same path goes to VideoPlayer and all three
        /// visuals stay hidden until MediaOpened or MediaFailed calls ShowCalibrationPointCore.
        /// With no usable path, the core runs at once with no image and shows the default ellipse.
        /// </summary>
        private void ShowCalibrationPoint()
        {
            //キャリブレーション点の表示
            this.VideoPlayer.Stop();

            //キャリブレーション点設定を取得する
            var settings = m_calibrationSetting.CalibrationPoints[m_calibrationPointIndex];

            //画像ファイルの設定がある場合はそれを表示し、画像として読み込めない場合は動画ファイルとして表示する
            bool waiting = false;
            BitmapSource image = null;
            if (!string.IsNullOrWhiteSpace(settings.ImageFile) && File.Exists(settings.ImageFile))
            {
                //なんらかの画像ファイルの設定がある場合

                try
                {
                    //画像ファイルとして読み込む
                    image = ImageLoader.LoadImage(settings.ImageFile, new Size(settings.ImageWidth, settings.ImageHeight));
                }
                catch (Exception ex)
                {
                    // Loader exceptions are only traced, so a file that is not a picture falls
                    // through to the video attempt.
                    Trace.WriteLine(ex.ToString());
                }

                if (image == null)
                {
                    //画像ファイルとして読み込めなかった場合

                    //非同期で動画ファイルとして読み込む
                    this.VideoPlayer.Source = new Uri(settings.ImageFile);
                    this.CalibrationPointImage.Visibility = Visibility.Collapsed;
                    this.VideoPlayer.Visibility = Visibility.Collapsed;
                    this.CalibrationPointEllipse.Visibility = Visibility.Collapsed;
                    waiting = true;
                }
            }

            if (!waiting)
            {
                //動画の読み込みを待たない場合
                this.ShowCalibrationPointCore(image, false);
            }
        }

        /// <summary>
        /// Picks the visual in the order image, loaded video, default ellipse. Image and video use
        /// the configured size; the ellipse uses a fixed 50×50 container. The container is then
        /// centred on the point, e.g. X = 50 on a 1000 px canvas with a 50 px container gives Left
        /// = 475.
        /// </summary>
        private void ShowCalibrationPointCore(BitmapSource image, bool videoLoaded)
        {
            //指定した画像が有効な場合は画像を表示し、指定した画像が無効で動画が有効な場合は動画を表示する
            var settings = m_calibrationSetting.CalibrationPoints[m_calibrationPointIndex];
            this.CalibrationPointImage.Source = image;
            if (image != null)
            {
                this.CalibrationPointImage.Visibility = Visibility.Visible;
                this.VideoPlayer.Visibility = Visibility.Collapsed;
                this.CalibrationPointEllipse.Visibility = Visibility.Collapsed;
                this.PointContainer.Width = settings.ImageWidth;
                this.PointContainer.Height = settings.ImageHeight;
            }
            else if (videoLoaded)
            {
                this.CalibrationPointImage.Visibility = Visibility.Collapsed;
                this.VideoPlayer.Visibility = Visibility.Visible;
                this.CalibrationPointEllipse.Visibility = Visibility.Collapsed;
                this.PointContainer.Width = settings.ImageWidth;
                this.PointContainer.Height = settings.ImageHeight;
                this.VideoPlayer.Play();
            }
            else
            {
                this.CalibrationPointImage.Visibility = Visibility.Collapsed;
                this.VideoPlayer.Visibility = Visibility.Collapsed;
                this.CalibrationPointEllipse.Visibility = Visibility.Visible;
                this.PointContainer.Width = 50;
                this.PointContainer.Height = 50;
            }

            //音声ファイルの設定がある場合音声を生成して再生する
            m_soundPlayer.Stop();
            // The player is stopped first, so the previous point's sound does not carry over; a
            // blank SoundFile leaves it stopped.
            if (!string.IsNullOrWhiteSpace(settings.SoundFile))
            {
                m_soundPlayer.Open(new Uri(settings.SoundFile));
                m_soundPlayer.Play();
            }

            //キャリブレーション点の表示位置設定
            Canvas.SetLeft(this.PointContainer, settings.X / 100.0 * this.CalibrationViewCanvas.ActualWidth - this.PointContainer.Width / 2.0);
            Canvas.SetTop(this.PointContainer, settings.Y / 100.0 * this.CalibrationViewCanvas.ActualHeight - this.PointContainer.Height / 2.0);

            // With MooveToNexPoint set, the timer and point animation wait for the move
            // animation's Completed handler; otherwise they start here. In KeyPress mode, nothing
            // starts detection until a key is released.
            if (m_calibrationSetting.MooveToNexPoint)
            {
                //キャリブレーション点間で移動する場合はキャリブレーション点移動アニメーションを開始する
                this.MoveCalibrationPoint();
            }
            else
            {
                //キャリブレーション点間で移動しない場合

                if (m_calibrationSetting.PointCalibrationStartMode == PointCalibrationStartModes.TimeElapsed)
                {
                    //キャリブレーション点探知開始モードがタイマーの場合はタイマーを開始する
                    m_pointCalibrationStartTimer.Start();
                }

                if (string.IsNullOrEmpty(settings.AnimationID) == false)
                {
                    this.BeginAnimationStoryboard(settings.AnimationID);
                }
            }
        }

        /// <summary>
        /// Runs asynchronously once the source set in ShowCalibrationPoint has loaded, and shows
        /// and plays the video for the current point.
        /// </summary>
        private void VideoPlayer_MediaOpened(object sender, RoutedEventArgs e)
        {
            //動画の読み込みが完了した場合は表示を更新する
            this.ShowCalibrationPointCore(null, true);
        }

        /// <summary>
        /// A file that is neither a loadable picture nor playable media ends up with the default
        /// ellipse.
        /// </summary>
        private void VideoPlayer_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            //動画の読み込みが失敗した場合

            //表示を更新する
            this.ShowCalibrationPointCore(null, false);
        }

        /// <summary>
        /// Loops the video by stopping and replaying, but only while the index points at a
        /// configured point. After the last point succeeds, the index equals Count and playback
        /// stays stopped.
        /// </summary>
        private void VideoPlayer_MediaEnded(object sender, RoutedEventArgs e)
        {
            //動画の再生が終了した場合

            //動画をループ再生する
            this.VideoPlayer.Stop();
            if (0 <= m_calibrationPointIndex && m_calibrationPointIndex < m_calibrationSetting.CalibrationPoints.Count)
            {
                this.VideoPlayer.Play();
            }
        }

        /// <summary>
        /// Sound repeats under the same index check, and only when the current point's RepeatSound
        /// is set.
        /// </summary>
        private void SoundPlayer_MediaEnded(object sender, EventArgs e)
        {
            //音声ファイルの再生が終了した場合
            m_soundPlayer.Stop();
            if (0 <= m_calibrationPointIndex && m_calibrationPointIndex < m_calibrationSetting.CalibrationPoints.Count &&
                m_calibrationSetting.CalibrationPoints[m_calibrationPointIndex].RepeatSound)
            {
                //音声ファイルをループ再生する
                m_soundPlayer.Play();
            }
        }

        /// <summary>
        /// PointContainer is already placed at the target, so the animation moves its
        /// TranslateTransform from source minus target down to zero. The marker thus appears to
        /// travel from the previous point, or from the canvas centre for the first point. The
        /// property paths require RenderTransform to be a TransformGroup with the
        /// TranslateTransform at index 2.
        /// </summary>
        private void MoveCalibrationPoint()
        {
            //キャリブレーション点移動アニメーションを開始する

            //キャリブレーション点移動の始点を取得する
            Point src = new Point(this.CalibrationViewCanvas.ActualWidth * 0.5, this.CalibrationViewCanvas.ActualHeight * 0.5);
            if (m_calibrationPointIndex > 0)
            {
                var settings = m_calibrationSetting.CalibrationPoints[m_calibrationPointIndex - 1];
                src = new Point(settings.X / 100.0 * this.CalibrationViewCanvas.ActualWidth,
                                        settings.Y / 100.0 * this.CalibrationViewCanvas.ActualHeight);
            }

            //キャリブレーション点移動の終点を取得する
            var dsetting = m_calibrationSetting.CalibrationPoints[m_calibrationPointIndex];
            Point dest = new Point(dsetting.X / 100.0 * this.CalibrationViewCanvas.ActualWidth,
                                    dsetting.Y / 100.0 * this.CalibrationViewCanvas.ActualHeight);

            //画面の幅を3秒で移動する速さで始点から終点まで移動するのに必要な時間を計算する
            var distance = Math.Sqrt(Math.Pow(src.X - dest.X, 2) + Math.Pow(src.Y - dest.Y, 2));
            // Speed is one canvas width per 3 seconds. For example, on a 1000×800 canvas, moving
            // from the centre (500, 400) to (100, 100) covers 500 px and takes 1.5 s. Equal source
            // and target give a zero-length animation.
            var duration = 3.0 * distance / this.CalibrationViewCanvas.ActualWidth;

            //キャリブレーション点移動アニメーションを生成する
            var sb = new Storyboard();
            var daX = new DoubleAnimationUsingKeyFrames();
            var daY = new DoubleAnimationUsingKeyFrames();
            daX.KeyFrames.Add(new LinearDoubleKeyFrame()
            {
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0)),
                Value = src.X - dest.X
            });
            daY.KeyFrames.Add(new LinearDoubleKeyFrame()
            {
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0)),
                Value = src.Y - dest.Y
            });
            daX.KeyFrames.Add(new LinearDoubleKeyFrame()
            {
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(duration)),
                Value = 0.0
            });
            daY.KeyFrames.Add(new LinearDoubleKeyFrame()
            {
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(duration)),
                Value = 0.0,
            });
            Storyboard.SetTarget(daX, this.PointContainer);       // ターゲットを追加
            Storyboard.SetTargetProperty(daX, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.X)"));
            sb.Children.Add(daX);
            Storyboard.SetTarget(daY, this.PointContainer);       // ターゲットを追加
            Storyboard.SetTargetProperty(daY, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.Y)"));
            sb.Children.Add(daY);

            // Stored so the key handler can see a move in progress and ignore key presses until it
            // ends.
            m_calibrationPointMoveAnimation = sb;
            m_calibrationPointMoveAnimation.Completed += this.CalibrationPointMoveAnimation_Completed;

            //キャリブレーション点移動アニメーション開始
            m_calibrationPointMoveAnimation.Begin(this, true);
        }

        /// <summary>
        /// The finished move storyboard is removed first. Then the timer starts in TimeElapsed mode
        /// and the point's display animation begins, the same follow-up ShowCalibrationPointCore
        /// performs when no move is configured.
        /// </summary>
        private void CalibrationPointMoveAnimation_Completed(object sender, EventArgs e)
        {
            //キャリブレーション点移動アニメーションが完了した場合

            //キャリブレーション点移動アニメーションを停止
            this.StopAnimationStoryboard();

            //キャリブレーション点表示のシーケンスを開始する
            if (m_calibrationSetting.PointCalibrationStartMode == PointCalibrationStartModes.TimeElapsed)
            {
                //キャリブレーション点探知開始モードがタイマーの場合はタイマーを開始する
                m_pointCalibrationStartTimer.Start();
            }

            var setting = m_calibrationSetting.CalibrationPoints[m_calibrationPointIndex];
            if (string.IsNullOrEmpty(setting.AnimationID) == false)
            {
                this.BeginAnimationStoryboard(setting.AnimationID);
            }
        }

        /// <summary>
        /// Builds the display animation from the named setting's key frames. Each frame sets ScaleX
        /// and ScaleY (group index 0) to the same Scale and the rotation (index 1) to Angle at
        /// TimeInSecond. Repeat makes it run forever and Reverse plays each pass backwards after
        /// it. An unknown ID leaves the point unanimated.
        /// </summary>
        private void BeginAnimationStoryboard(string animationID)
        {
            //キャリブレーション点表示アニメーションを開始する

            //キャリブレーション点表示アニメーションの設定を取得する
            var animation = CalibrationSettingManager.Instance.GetAnimation(animationID);
            if (animation == null)
            {
                //アニメーションが見つからない場合はアニメーションなしで表示する
                return;
            }

            //キャリブレーション点表示アニメーションを生成する
            var sb = new Storyboard();
            sb.RepeatBehavior = animation.Repeat ? RepeatBehavior.Forever : new RepeatBehavior(1.0);
            sb.AutoReverse = animation.Reverse;
            var da = new DoubleAnimationUsingKeyFrames();
            var da2 = new DoubleAnimationUsingKeyFrames();
            var da3 = new DoubleAnimationUsingKeyFrames();
            foreach (var keyframe in animation.KeyFrames)
            {
                da.KeyFrames.Add(new LinearDoubleKeyFrame()
                {
                    KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(keyframe.TimeInSecond)),
                    Value = keyframe.Scale
                });

                da2.KeyFrames.Add(new LinearDoubleKeyFrame()
                {
                    KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(keyframe.TimeInSecond)),
                    Value = keyframe.Scale
                });

                da3.KeyFrames.Add(new LinearDoubleKeyFrame()
                {
                    KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(keyframe.TimeInSecond)),
                    Value = keyframe.Angle
                });
            }
            Storyboard.SetTarget(da, this.PointContainer);       // ターゲットを追加
            Storyboard.SetTargetProperty(da, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            sb.Children.Add(da);
            Storyboard.SetTarget(da2, this.PointContainer);       // ターゲットを追加
            Storyboard.SetTargetProperty(da2, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
            sb.Children.Add(da2);
            Storyboard.SetTarget(da3, this.PointContainer);       // ターゲットを追加
            Storyboard.SetTargetProperty(da3, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(RotateTransform.Angle)"));
            sb.Children.Add(da3);

            // Kept so StopAnimationStoryboard can remove it; unlike the move and shrink
            // storyboards, it has no Completed handler.
            m_calibrationPointAnimation = sb;
            m_calibrationPointAnimation.Begin(this, true);
        }

        /// <summary>
        /// Removes every stored storyboard and nulls its field. Completed handlers are detached
        /// first, so a removed storyboard cannot trigger its follow-up step. Remove is given this,
        /// the same containing object passed to Begin, and the animated properties return to their
        /// non-animated values. Null fields are skipped.
        /// </summary>
        private void StopAnimationStoryboard()
        {
            //アニメーションを停止する

            if (m_calibrationPointAnimation != null)
            {
                m_calibrationPointAnimation.Remove(this);
                m_calibrationPointAnimation = null;
            }

            if (m_calibrationPointMoveAnimation != null)
            {
                m_calibrationPointMoveAnimation.Completed -= this.CalibrationPointMoveAnimation_Completed;
                m_calibrationPointMoveAnimation.Remove(this);
                m_calibrationPointMoveAnimation = null;
            }

            if (m_calibrationPointReduceAnimation != null)
            {
                m_calibrationPointReduceAnimation.Completed -= this.CalibrationPointReduceAnimation_Completed;
                m_calibrationPointReduceAnimation.Remove(this);
                m_calibrationPointReduceAnimation = null;
            }

            if (m_calibrationPointReduceRotationAnimation != null)
            {
                m_calibrationPointReduceRotationAnimation.Remove(this);
                m_calibrationPointReduceRotationAnimation = null;
            }

            if (m_calibrationResultDisplayAnimation != null)
            {
                m_calibrationResultDisplayAnimation.Completed -= this.CalibrationResultDisplayAnimation_Completed;
                m_calibrationResultDisplayAnimation.Remove(this);
                m_calibrationResultDisplayAnimation = null;
            }
        }

        /// <summary>
        /// Shrinks the point before detection. Other storyboards are removed first, so the shrink
        /// starts from the non-animated scale. Each axis has a single key frame, so it interpolates
        /// from the current value to ReduceRatio over ReduceTime seconds. A non-zero RotationSpeed,
        /// in degrees per second, adds rotation: 90 with a 2 s ReduceTime turns the point 180
        /// degrees.
        /// </summary>
        private void StartReducePointAnimation(CalibrationPointAnimationSetting animation)
        {
            //キャリブレーション点の探知前の縮小アニメーションを開始する

            this.StopAnimationStoryboard();

            //アニメーションを生成する
            var sb = new Storyboard();
            var da = new DoubleAnimationUsingKeyFrames();
            var da2 = new DoubleAnimationUsingKeyFrames();

            da.KeyFrames.Add(new LinearDoubleKeyFrame()
            {
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(animation.ReduceTime)),
                Value = animation.ReduceRatio
            });

            da2.KeyFrames.Add(new LinearDoubleKeyFrame()
            {
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(animation.ReduceTime)),
                Value = animation.ReduceRatio
            });

            Storyboard.SetTarget(da, this.PointContainer);       // ターゲットを追加
            Storyboard.SetTargetProperty(da, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            sb.Children.Add(da);
            Storyboard.SetTarget(da2, this.PointContainer);       // ターゲットを追加
            Storyboard.SetTargetProperty(da2, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
            sb.Children.Add(da2);
            if (animation.RotationSpeed != 0.0)
            {
                // The angle is read after the removal above, so the added rotation starts from the
                // non-animated angle.
                var oldValue = ((RotateTransform)((TransformGroup)PointContainer.RenderTransform).Children[1]).Angle;
                var da3 = new DoubleAnimationUsingKeyFrames();
                da3.KeyFrames.Add(new LinearDoubleKeyFrame()
                {
                    KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(animation.ReduceTime)),
                    Value = oldValue + animation.RotationSpeed * animation.ReduceTime
                });
                Storyboard.SetTarget(da3, this.PointContainer);       // ターゲットを追加
                Storyboard.SetTargetProperty(da3, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(RotateTransform.Angle)"));
                sb.Children.Add(da3);
            }

            m_calibrationPointReduceAnimation = sb;
            m_calibrationPointReduceAnimation.Completed += this.CalibrationPointReduceAnimation_Completed;

            //キャリブレーション点の縮小アニメーション開始
            m_calibrationPointReduceAnimation.Begin(this, true);
        }

        /// <summary>
        /// Once the point has shrunk, the shrink storyboard is removed and the hold-and-rotate
        /// storyboard takes over before detection starts. The setting is looked up again by the
        /// current point's ID, and StartPointCalibration began the shrink only after the same
        /// lookup returned a setting.
        /// </summary>
        private void CalibrationPointReduceAnimation_Completed(object sender, EventArgs e)
        {
            //キャリブレーション点の縮小アニメーションが完了した場合

            //縮小アニメーションを停止してキャリブレーションを開始する

            this.StopAnimationStoryboard();


            CalibrationPointAnimationSetting animation = null;
            var animationID = m_calibrationSetting.CalibrationPoints[m_calibrationPointIndex].AnimationID;
            animation = CalibrationSettingManager.Instance.GetAnimation(animationID);

            this.StartReducePointRotateAnimation(animation);

            this.StartPointCalibrationCore();
        }

        /// <summary>
        /// Holds both scale axes at ReduceRatio and turns the point RotationSpeed degrees over one
        /// second while detection runs. With no repeat set, it then keeps its end values until
        /// StopAnimationStoryboard removes it.
        /// </summary>
        private void StartReducePointRotateAnimation(CalibrationPointAnimationSetting animation)
        {
            //キャリブレーション点の探知中回転アニメーションを開始する

            //アニメーションを生成する
            var sb = new Storyboard();
            var da = new DoubleAnimationUsingKeyFrames();
            var da2 = new DoubleAnimationUsingKeyFrames();

            da.KeyFrames.Add(new LinearDoubleKeyFrame()
            {
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0)),
                Value = animation.ReduceRatio
            });
            da.KeyFrames.Add(new LinearDoubleKeyFrame()
            {
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1)),
                Value = animation.ReduceRatio
            });

            da2.KeyFrames.Add(new LinearDoubleKeyFrame()
            {
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0)),
                Value = animation.ReduceRatio
            });
            da2.KeyFrames.Add(new LinearDoubleKeyFrame()
            {
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1)),
                Value = animation.ReduceRatio
            });
            Storyboard.SetTarget(da, this.PointContainer);       // ターゲットを追加
            Storyboard.SetTargetProperty(da, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            sb.Children.Add(da);
            Storyboard.SetTarget(da2, this.PointContainer);       // ターゲットを追加
            Storyboard.SetTargetProperty(da2, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
            sb.Children.Add(da2);

            var oldValue = ((RotateTransform)((TransformGroup)PointContainer.RenderTransform).Children[1]).Angle;
            var da3 = new DoubleAnimationUsingKeyFrames();
            da3.KeyFrames.Add(new LinearDoubleKeyFrame()
            {
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1)),
                Value = oldValue + animation.RotationSpeed * 1.0
            });
            Storyboard.SetTarget(da3, this.PointContainer);       // ターゲットを追加
            Storyboard.SetTargetProperty(da3, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(RotateTransform.Angle)"));
            sb.Children.Add(da3);

            m_calibrationPointReduceRotationAnimation = sb;

            //キャリブレーション点の探知中回転アニメーション開始
            m_calibrationPointReduceRotationAnimation.Begin(this, true);
        }

        /// <summary>
        /// Sends a press and a release of the chosen button in one SendInput call, so they are
        /// inserted back to back. No position flags are set, so both events use the current cursor
        /// position.
        /// </summary>
        public static void SendMouseClickEvent(bool isLeftClick)
        {
            //マウスボタンの押下と解放を送信する
            var inputs = new List<INPUT>();

            var mouseInput = new MOUSEINPUT();
            mouseInput.dwFlags = isLeftClick ? MOUSEEVENTF.MOUSEEVENTF_LEFTDOWN : MOUSEEVENTF.MOUSEEVENTF_RIGHTDOWN;
            mouseInput.dwExtraInfo = GetMessageExtraInfo();
            var input = new INPUT();
            input.type = INPUTTYPE.INPUT_MOUSE;
            input.input.mi = mouseInput;
            inputs.Add(input);

            mouseInput = new MOUSEINPUT();
            mouseInput.dwFlags = isLeftClick ? MOUSEEVENTF.MOUSEEVENTF_LEFTUP : MOUSEEVENTF.MOUSEEVENTF_RIGHTUP;
            mouseInput.dwExtraInfo = GetMessageExtraInfo();
            input = new INPUT();
            input.type = INPUTTYPE.INPUT_MOUSE;
            input.input.mi = mouseInput;
            inputs.Add(input);

            var inputArray = inputs.ToArray();
            // cbSize is the marshalled size of one INPUT, which the API checks against its own
            // structure size before inserting anything.
            SendInput(inputArray.Length, inputArray, Marshal.SizeOf(typeof(INPUT)));
        }
    }
}
