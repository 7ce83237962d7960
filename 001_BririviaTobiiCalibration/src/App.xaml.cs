/*
 * Runs the application as a single instance. Main takes a named mutex; if another process already
 * holds it, Main brings that process's main window to the front and exits. Otherwise it parses the
 * command line, checks installation unless in trial mode, and runs the WPF app. OnStartup creates
 * one TobiiCalibrater and gives it to MainWindow, and OnExit disposes it and releases the mutex.
 * Unhandled dispatcher exceptions are logged, reported to the user, and end the app through the
 * same shutdown path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Bririvia.TobiiCalibration.Tobii;

namespace Bririvia.TobiiCalibration
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Win32 show command passed to ShowWindow to restore a minimized window to its previous
        /// size and position.
        /// </summary>
        static readonly int SW_RESTORE = 9;
        
        /// <summary>
        /// Native user32 calls used only by ShowAnotherProcessMainWindow to un-minimize and focus
        /// the instance that is already running.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Static so that Main, which runs before any App exists, and OnExit share it; Main sets it
        /// to null on each path where it closes the mutex early.
        /// </summary>
        static Mutex s_doubleLaunchProtectionMutex;
        private bool m_isDoubleLaunchProtectionMutexOwned;

        /// <summary>
        /// Created in OnStartup and shared with MainWindow; OnExit disposes it and clears the
        /// field, so a second exit does nothing.
        /// </summary>
        private TobiiCalibrater m_calibrator;

        /// <summary>
        /// 起動処理。
        /// </summary>
        [STAThread()]
        public static void Main() {
            bool isMutexCreateNew = false;
            // Because initiallyOwned is true, the thread holds the mutex only when
            // isMutexCreateNew comes back true. The name is a fixed prefix plus the assembly file
            // name, so Calib.exe gives Bririvia.Calib.exe and copies under different file names
            // don't block each other.
            s_doubleLaunchProtectionMutex = new Mutex(true, "Bririvia." + Path.GetFileName(Assembly.GetExecutingAssembly().Location), out isMutexCreateNew);
            if (isMutexCreateNew == false) {
                if (s_doubleLaunchProtectionMutex != null) {
                    s_doubleLaunchProtectionMutex.Close();
                    s_doubleLaunchProtectionMutex = null;
                }
                // Another instance holds the mutex, so this process only activates that instance's
                // window and returns without starting WPF.
                ShowAnotherProcessMainWindow();
                return;
            }

            // Parsed before the install check because IsTrial lets the app start without passing
            // it.
            CommandLine = TobiiCalibration.CommandLineData.Parse();

            if (CheckInstalled() == false && CommandLine.IsTrial == false) {
                MessageBox.Show(TobiiCalibration.Properties.Resources.InstallErrorMessage, TobiiCalibration.Properties.Resources.ApplicationName);
                // This path returns before app.Run, so OnExit never runs and the owned mutex has
                // to be released here.
                if (s_doubleLaunchProtectionMutex != null) {
                    if (isMutexCreateNew) s_doubleLaunchProtectionMutex.ReleaseMutex();
                    s_doubleLaunchProtectionMutex.Close();
                    s_doubleLaunchProtectionMutex = null;
                }
                return;
            }

            App app = new App();
            app.InitializeComponent();
            // Run blocks until shutdown, and OnStartup and OnExit fire inside it.
            app.Run();
        }

        /// <summary>
        /// 起動時処理。
        /// </summary>
        /// <param name="e">起動時のイベント引数</param>
        protected override void OnStartup(StartupEventArgs e) {
            this.m_calibrator = new TobiiCalibrater();

            MainWindow wnd = new MainWindow(this.m_calibrator);
            wnd.Show();

            base.OnStartup(e);
        }

        /// <summary>
        /// 終了時処理。
        /// </summary>
        /// <param name="e">終了時のイベント引数</param>
        protected override void OnExit(ExitEventArgs e) {
            if (this.m_calibrator != null) {
                this.m_calibrator.Dispose();
                this.m_calibrator = null;
            }

            // Here this process created and owns the mutex, so releasing and closing it lets a
            // later launch start normally.
            if (s_doubleLaunchProtectionMutex != null) {
                s_doubleLaunchProtectionMutex.ReleaseMutex();
                s_doubleLaunchProtectionMutex.Close();
            }

            base.OnExit(e);
        }

        /// <summary>
        /// アプリケーションで処理されなかった例外の処理。
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
            // The full exception text, including the stack, goes to the trace with event id 1.
            ApplicationTraceSource.TraceEvent(TraceEventType.Error, 1, e.Exception.ToString());
            MessageBox.Show(TobiiCalibration.Properties.Resources.UnhandledExceptionMessage, TobiiCalibration.Properties.Resources.ApplicationName);

            ForceShuttingDown = true;
            // Shutdown leads to OnExit, which disposes the calibrator and releases the mutex.
            this.Shutdown();
            // Marking the exception handled keeps WPF from ending the process with it, so the
            // orderly shutdown can proceed.
            e.Handled = true;
        }

        /// <summary>
        /// インストール状態のチェック。
        /// </summary>
        internal static bool CheckInstalled() {
            // Returns true unconditionally, so the install check in Main always passes.
            return true;
        }


        /// <summary>
        /// 強制終了状態かどうかの値を取得または設定する。
        /// </summary>
        /// <value>ウィンドウが戻るボタンで閉じられて無い場合、true。</value>
        public static bool ForceShuttingDown {
            get;
            set;
        }

        /// <summary>
        /// コマンドラインの引数データ。
        /// </summary>
        internal static CommandLineData CommandLine {
            get;
            private set;
        }

        /// <summary>
        /// 同じプロセスのメインウィンドウを表示する。
        /// </summary>
        private static void ShowAnotherProcessMainWindow() {
            Process[] processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName); // 同じ名前でメインウィンドウが出ているプロセスを見つける。
            // The list includes this process, but it has shown no window yet, so its
            // MainWindowHandle is zero and it is skipped.
            foreach (Process p in processes) {
                if (p.MainWindowHandle != IntPtr.Zero) { // メインウィンドウが出ている時だけ
                    if (IsIconic(p.MainWindowHandle)) {
                        ShowWindow(p.MainWindowHandle, SW_RESTORE); // 最小化されていたら元に戻す
                    }
                    SetForegroundWindow(p.MainWindowHandle);
                }
            }
        }
    }
}
