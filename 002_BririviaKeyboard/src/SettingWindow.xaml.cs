/*
 * Lets the user tune gaze input (smoothing, dwell start delay, dwell time, expansion ratio, gaze
 * area), choose switch clicking, automatic eye input, gaze history display and the calibration
 * method, and view version and license state. The constructor loads Settings.Default into the
 * controls and only then sets m_initialized, so slider handlers write back only changes made after
 * loading. Each handler updates Settings.Default in memory and pushes the value into the
 * EyeGazeClient singleton; OnClosing saves it all. The window registers itself as a gaze-click
 * target once its handle exists and unregisters on closing. Gaze clicks are resolved by
 * hit-testing for the nearest enabled button-derived control and then clicking or toggling it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

using Bririvia.Keyboard.Common;
using Bririvia.Keyboard.Common.EyeGaze;
using Bririvia.Keyboard.Common.EyeGaze.TM5;
using Bririvia.Keyboard.Common.EyeGaze.Tobii;
using Bririvia.Keyboard.Properties;

namespace Bririvia.Keyboard
{
	public partial class SettingWindow : Window, IEyeGazeClickable
	{
		/// <summary>
		/// False while the constructor assigns slider values; those assignments raise ValueChanged,
		/// and the handlers use this flag to avoid writing the loading values back into settings
		/// and the gaze client.
		/// </summary>
		private bool m_initialized;
		/// <summary>
		/// The smoothing slider runs inverted: position = 61 - AverageGazePoints, so the 1..60
		/// range maps to 60..1 points and moving right means fewer points averaged.
		/// </summary>
		private static double s_AverageLevelSliderMaximum = 60.0;

		public SettingWindow()
		{
			InitializeComponent();
			AverageLevelSlider.Minimum = 1.0;
			AverageLevelSlider.Maximum = s_AverageLevelSliderMaximum;
			// Example: AverageGazePoints 10 puts the slider at 60 + 1 - 10 = 51.
			AverageLevelSlider.Value = s_AverageLevelSliderMaximum + 1.0 - Settings.Default.AverageGazePoints;
			GazeStartTimeSlider.Minimum = Settings.Default.GazeStartTimeMin;
			GazeStartTimeSlider.Maximum = Settings.Default.GazeStartTimeMax;
			GazeStartTimeSlider.Value = Settings.Default.GazeCountDownStartTime;
			GazeTimeSlider.Minimum = Settings.Default.GazeTimeMin;
			GazeTimeSlider.Maximum = Settings.Default.GazeTimeMax;
			GazeTimeSlider.Value = Settings.Default.GazeTime;
			ExpandRateSlider.Minimum = Settings.Default.ExpandRatioMin;
			ExpandRateSlider.Maximum = Settings.Default.ExpandRatioMax;
			ExpandRateSlider.Value = Settings.Default.ExpandRatio;
			GazeAreaSlider.Minimum = Settings.Default.GazeAreaMin;
			GazeAreaSlider.Maximum = Settings.Default.GazeAreaMax;
			GazeAreaSlider.Value = Settings.Default.GazeAreaSize;
			UseSwitchCheckBox.IsChecked = Settings.Default.ClickBySwitch;
			AutoEyeInputCheckBox.IsChecked = Settings.Default.AutoEyeInputEnabled;
			ShowGazeHistoryCheckBox.IsChecked = Settings.Default.ShowGazeHistory;
			BririviaCalibrationCheckBox.IsChecked = Settings.Default.UseBririviaCalibration;

			// バージョン情報
			string version = string.Empty;
			Assembly assembly = Assembly.GetExecutingAssembly();
			// The version string starts empty, so only the assembly check decides whether the
			// label gets the assembly version.
			if (assembly != null && string.IsNullOrWhiteSpace(version))
			{
				version = assembly.GetName().Version.ToString();
			}

			VersionLabel.Text = version;

			// コピーライト情報
			if (assembly != null)
			{
				object[] copyrightAttributes = assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
				if ((copyrightAttributes != null) && (copyrightAttributes.Length > 0))
				{
					CopyrightLabel.Text = ((AssemblyCopyrightAttribute)copyrightAttributes[0]).Copyright;
				}
			}

			// Which calibration controls appear depends on the tracker type. TM5 gets only
			// one-point calibration, enabled when the client supports it. Tobii shows its settings
			// button and the Bririvia calibration option only when the client reports support. Any
			// other client hides all three.
			if (EyeGazeClient.Instance.CurrentClient is TM5Client)
			{
				BririviaCalibrationCheckBox.Visibility = Visibility.Collapsed;
				TobiiSettingButton.Visibility = Visibility.Collapsed;
				OnePointCalibrationButton.Visibility = Visibility.Visible;
				OnePointCalibrationButton.IsEnabled = EyeGazeClient.Instance.CanCalibrateWithOnePoint;
			}
			else if (EyeGazeClient.Instance.CurrentClient is TobiiClient)
			{
				OnePointCalibrationButton.Visibility = Visibility.Collapsed;

				TobiiClient tobiiClient = (TobiiClient)EyeGazeClient.Instance.CurrentClient;
				bool canLaunchEyeTrackingSettings = tobiiClient.CanLaunchEyeTrackingSettings;
				bool canCalibrateOnBririviaCalibration = tobiiClient.CanCalibrateOnBririviaCalibration;

				TobiiSettingButton.Visibility = canLaunchEyeTrackingSettings ? Visibility.Visible : Visibility.Collapsed;
				BririviaCalibrationCheckBox.Visibility = canCalibrateOnBririviaCalibration ? Visibility.Visible : Visibility.Collapsed;
			}
			else
			{
				BririviaCalibrationCheckBox.Visibility = Visibility.Collapsed;
				TobiiSettingButton.Visibility = Visibility.Collapsed;
				OnePointCalibrationButton.Visibility = Visibility.Collapsed;
			}

			// Set last so that every ValueChanged raised above was ignored by the handlers.
			m_initialized = true;
		}

		/// <summary>
		/// The native handle exists only from this point, so both the extended style change and the
		/// gaze registration happen here rather than in the constructor.
		/// </summary>
		protected override void OnSourceInitialized(EventArgs e)
		{
			// アクティブにならないウィンドウにする
			WindowInteropHelper wndHelper = new WindowInteropHelper(this);
			int exStyle = Win32Imports.GetWindowLong(wndHelper.Handle, (int)GetWindowLongFields.GWL_EXSTYLE);
			// WS_EX_NOACTIVATE keeps the window from taking activation when clicked, so focus
			// stays with whatever window had it.
			Win32Imports.SetWindowLong(wndHelper.Handle, (int)GetWindowLongFields.GWL_EXSTYLE, exStyle | (int)ExtendedWindowStyles.WS_EX_NOACTIVATE);

			// Paired with RemoveEyeGazeClickable in OnClosing; after this the gaze client can
			// query and click this window.
			EyeGazeClient.Instance.AddEyeGazeClickable(this);
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			EyeGazeClient.Instance.RemoveEyeGazeClickable(this);
			// The handlers only change Settings.Default in memory; this is where those edits are
			// persisted.
			Settings.Default.Save();

			base.OnClosing(e);
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
			e.Handled = true;
		}

		/// <summary>
		/// Keeps the window right-aligned above its owner. Example: owner Left 100, width 800, new
		/// width 300 gives Left 600; owner Top 200, new height 400 gives -200, which Math.Max
		/// raises to the work area top.
		/// </summary>
		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			Rect workArea = SystemParameters.WorkArea;

			//-- 設定画面の右端を、オーナー画面の右端に合わせる
			base.Left = (Owner.Left + Owner.ActualWidth) - sizeInfo.NewSize.Width;
			//-- 設定画面が作業領域をはみ出ないように上をずらす。
			base.Top = Math.Max(workArea.Top, Owner.Top - sizeInfo.NewSize.Height);

			base.OnRenderSizeChanged(sizeInfo);
		}

		#region IEyeGazeClickable

		/// <summary>
		/// Same rule as CanClick; no separate condition for invoking.
		/// </summary>
		public bool CanInvokeClick(Point point, bool isScrollMode)
		{
			return CanClick(point, isScrollMode);
		}

		/// <summary>
		/// True only when the window is Visible, eye input is enabled, the helper hit test passes,
		/// and the screen point converted to window coordinates lies inside the half-open rectangle
		/// from (0,0) to the actual width and height.
		/// </summary>
		public bool CanClick(Point point, bool isScrollMode)
		{
			bool isVisible = (this.Visibility == Visibility.Visible);
			if (isVisible)
			{
				if (MiscHelper.HitTest(this, point) && EyeGazeClient.Instance.IsEyeInputEnabled)
				{
					Point p = this.PointFromScreen(point);
					if ((0 <= p.X) && (p.X < this.ActualWidth) && (0 <= p.Y) && (p.Y < this.ActualHeight))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Returns null when the point misses the window or eye input is off. Otherwise it
		/// hit-tests the visual tree, skipping non-visible elements and their children so buttons
		/// on Hidden or Collapsed panels are never found. It walks up from each hit to the nearest
		/// ButtonBase and stops at the first one. A disabled button therefore ends the search with
		/// null rather than falling through to controls beneath it.
		/// </summary>
		public IEyeGazeFocusableControl GetFocusableControl(Point point)
		{
			if (MiscHelper.HitTest(this, point) == false || EyeGazeClient.Instance.IsEyeInputEnabled == false)
			{
				return null;
			}

			Point p = this.PointFromScreen(point);
			FrameworkElement hitElement = null;
			VisualTreeHelper.HitTest(this,
									obj =>
									{
										return (!(obj is UIElement) || ((UIElement)obj).Visibility == Visibility.Visible) ? HitTestFilterBehavior.Continue : HitTestFilterBehavior.ContinueSkipSelfAndChildren;
									},
									result =>
									{
										ButtonBase buttonBase = MiscHelper.FindVisualParent<ButtonBase>(result.VisualHit);

										if (buttonBase != null)
										{
											if (buttonBase.IsEnabled)
											{
												hitElement = buttonBase;
											}
											return HitTestResultBehavior.Stop;
										}

										return HitTestResultBehavior.Continue;
									},
									new PointHitTestParameters(p)
			);

			// The as cast yields null when the found control does not implement
			// IEyeGazeFocusableControl.
			return hitElement as IEyeGazeFocusableControl;
		}

		/// <summary>
		/// Finds the target with the same hit test as GetFocusableControl, then acts by control
		/// type. It performs no eye-input or visibility check of its own; callers are expected to
		/// ask CanInvokeClick first.
		/// </summary>
		public void InvokeClick(MouseButtons button, ClickModes clickMode, Point point)
		{
			Point p = this.PointFromScreen(point);
			FrameworkElement hitElement = null;
			VisualTreeHelper.HitTest(this,
									obj =>
									{
										return (!(obj is UIElement) || ((UIElement)obj).Visibility == Visibility.Visible) ? HitTestFilterBehavior.Continue : HitTestFilterBehavior.ContinueSkipSelfAndChildren;
									},
									result =>
									{
										ButtonBase buttonBase = MiscHelper.FindVisualParent<ButtonBase>(result.VisualHit);
										if (buttonBase != null)
										{
											if (buttonBase.IsEnabled)
											{
												hitElement = buttonBase;
											}
											return HitTestResultBehavior.Stop;
										}

										return HitTestResultBehavior.Continue;
									},
									new PointHitTestParameters(p)
			);

			// Raising ClickEvent directly runs the button's Click handlers the way a mouse click
			// would. CheckBox and RadioButton derive from ToggleButton, not Button, so at most one
			// of the three branches applies.
			if (hitElement is Button)
			{
				// ボタン
				hitElement.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
			}

			// チェックボックス
			if (hitElement is CheckBox)
			{
				// Cycles the state like a mouse click: null becomes false, true becomes null for
				// three-state boxes and false otherwise, and false becomes true. Setting IsChecked
				// raises Checked/Unchecked, which runs the setting handlers below.
				CheckBox checkBox = (CheckBox)hitElement;
				if (checkBox.IsChecked == null)
				{
					checkBox.IsChecked = false;
				}
				else
				{
					if (checkBox.IsChecked == true)
					{
						if (checkBox.IsThreeState)
						{
							checkBox.IsChecked = null;
						}
						else
						{
							checkBox.IsChecked = false;
						}
					}
					else
					{
						checkBox.IsChecked = true;
					}
				}
			}

			// ラジオボタン
			if (hitElement is RadioButton)
			{
				// A radio button is only ever checked here, never unchecked, matching mouse
				// behaviour within a group.
				RadioButton radioButton = (RadioButton)hitElement;
				if (radioButton.IsChecked == false || radioButton.IsChecked == null)
				{
					radioButton.IsChecked = true;
				}
			}
		}

		#endregion

		private void UseBririviaCalibrationCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
		{
			// Comparing with true maps both unchecked and indeterminate to false.
			Properties.Settings.Default.UseBririviaCalibration = BririviaCalibrationCheckBox.IsChecked == true;

			e.Handled = true;
		}

		private void OnePointCalibrationButton_Click(object sender, RoutedEventArgs e)
		{
			// Checked again at click time, because the button's enabled state was captured only
			// once, in the constructor.
			if (EyeGazeClient.Instance.CanCalibrateWithOnePoint)
			{
				EyeGazeClient.Instance.CalibrateEyeDeviceWithOnePoint();
			}

			e.Handled = true;
		}

		private void TobiiSettingButton_Click(object sender, RoutedEventArgs e)
		{
			TobiiClient tobiiClient = EyeGazeClient.Instance.CurrentClient as TobiiClient;
			// Opening the settings app goes through the owner, which must be a MainWindow for the
			// cast to succeed.
			if ((tobiiClient != null) && tobiiClient.CanLaunchEyeTrackingSettings && (Owner != null))
			{
				((MainWindow)Owner).LaunchTobiiSettingApp();
			}

			e.Handled = true;
		}

		private void CalibrationButton_Click(object sender, RoutedEventArgs e)
		{
			if (EyeGazeClient.Instance.CanCalibrate)
			{
				// Failures from either path, such as a device error or a calibration program that
				// cannot start, are traced and swallowed so the click handler does not throw.
				try
				{
					// The UseBririviaCalibration setting selects the external calibration program
					// instead of the device's own calibration.
					if (!Settings.Default.UseBririviaCalibration)
					{
						EyeGazeClient.Instance.CalibrateEyeDevice();
					}
					else
					{
						// Chosen when the UseBririviaCalibration setting is on; otherwise the
						// device's own calibration runs.
						SettingWindow.LaunchBririviaCalibration();
					}
				}
				catch (Exception ex)
				{
					ApplicationTraceSource.TraceEvent(TraceEventType.Error, 0, ex.ToString());
				}
			}

			e.Handled = true;
		}

		/// <summary>
		/// Starts bririviaCalibration.exe from the entry assembly's folder, with that folder as the
		/// working directory, and returns without waiting. The using block disposes only the local
		/// Process object; the started program keeps running. Process.Start throws if the file
		/// cannot be started.
		/// </summary>
		public static void LaunchBririviaCalibration()
		{
			string entryAssemblyPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
			string bririviaCalibrationPath = Path.Combine(entryAssemblyPath, "bririviaCalibration.exe");

			using (Process calibrationProcess = new Process())
			{
				calibrationProcess.StartInfo.FileName = bririviaCalibrationPath;
				calibrationProcess.StartInfo.Arguments = "/AutoClose /Trial";
				calibrationProcess.StartInfo.WorkingDirectory = entryAssemblyPath;
				calibrationProcess.Start();
			}
		}

		/// <summary>
		/// Switch clicking also sets ClickByMouse on the gaze client. The owner null check matters
		/// because the constructor sets IsChecked, which can raise this event before any owner can
		/// have been assigned.
		/// </summary>
		private void UseSwitchCheckBox_Checked(object sender, RoutedEventArgs e)
		{
			Settings.Default.ClickBySwitch = true;
			EyeGazeClient.Instance.ClickByMouse = true;
			if (Owner != null)
			{
				((MainWindow)Owner).OnSwitchSettingChanged();
			}
			e.Handled = true;
		}

		/// <summary>
		/// Mirror of the Checked handler; the owner is told in both cases so it can react to the
		/// new switch setting.
		/// </summary>
		private void UseSwitchCheckBox_Unchecked(object sender, RoutedEventArgs e)
		{
			Settings.Default.ClickBySwitch = false;
			EyeGazeClient.Instance.ClickByMouse = false;
			if (Owner != null)
			{
				((MainWindow)Owner).OnSwitchSettingChanged();
			}
			e.Handled = true;
		}

		/// <summary>
		/// OriginalSource identifies the S and M preset buttons; any other source is treated as L.
		/// Setting the slider raises ValueChanged, which stores and applies the value.
		/// </summary>
		private void AverageLevelButton_Click(object sender, RoutedEventArgs e)
		{
			if (e.OriginalSource == AverageLevelButtonS)
			{
				AverageLevelSlider.Value = GetAverageLevelValue(0);
			}
			else if (e.OriginalSource == AverageLevelButtonM)
			{
				AverageLevelSlider.Value = GetAverageLevelValue(1);
			}
			else
			{
				AverageLevelSlider.Value = GetAverageLevelValue(2);
			}
			e.Handled = true;
		}

		private void AverageLevelSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (m_initialized)
			{
				// Inverse of the constructor mapping: slider 51 gives 60 + 1 - 51 = 10 points.
				Settings.Default.AverageGazePoints = s_AverageLevelSliderMaximum + 1.0 - AverageLevelSlider.Value;
				EyeGazeClient.Instance.AverageGazePoints = Settings.Default.AverageGazePoints;
			}
			e.Handled = true;
		}

		private void GazeStartTimeLevelButton_Click(object sender, RoutedEventArgs e)
		{
			if (e.OriginalSource == GazeStartTimeLevelButtonS)
			{
				GazeStartTimeSlider.Value = GetGazeStartTimeLevelValue(0);
			}
			else if (e.OriginalSource == GazeStartTimeLevelButtonM)
			{
				GazeStartTimeSlider.Value = GetGazeStartTimeLevelValue(1);
			}
			else
			{
				GazeStartTimeSlider.Value = GetGazeStartTimeLevelValue(2);
			}
			e.Handled = true;
		}

		private void GazeStartTimeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (m_initialized)
			{
				// Like the other slider handlers, it writes the setting first and then passes the
				// stored value to the gaze client, so both always agree.
				Settings.Default.GazeCountDownStartTime = GazeStartTimeSlider.Value;
				EyeGazeClient.Instance.GazeCountDownStartDelayTime = Settings.Default.GazeCountDownStartTime;
			}
			e.Handled = true;
		}

		private void GazeTimeLevelButton_Click(object sender, RoutedEventArgs e)
		{
			if (e.OriginalSource == GazeTimeLevelButtonS)
			{
				GazeTimeSlider.Value = GetGazeTimeLevelValue(0);
			}
			else if (e.OriginalSource == GazeTimeLevelButtonM)
			{
				GazeTimeSlider.Value = GetGazeTimeLevelValue(1);
			}
			else
			{
				GazeTimeSlider.Value = GetGazeTimeLevelValue(2);
			}
			e.Handled = true;
		}

		private void GazeTimeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (m_initialized)
			{
				Settings.Default.GazeTime = GazeTimeSlider.Value;
				EyeGazeClient.Instance.GazeCountDownTime = Settings.Default.GazeTime;
			}
			e.Handled = true;
		}

		private void ExpandRateLevelButton_Click(object sender, RoutedEventArgs e)
		{
			if (e.OriginalSource == ExpandRateLevelButtonS)
			{
				ExpandRateSlider.Value = GetExpandRateLevelValue(0);
			}
			else if (e.OriginalSource == ExpandRateLevelButtonM)
			{
				ExpandRateSlider.Value = GetExpandRateLevelValue(1);
			}
			else
			{
				ExpandRateSlider.Value = GetExpandRateLevelValue(2);
			}
			e.Handled = true;
		}

		private void ExpandRateSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (m_initialized)
			{
				Settings.Default.ExpandRatio = ExpandRateSlider.Value;
				EyeGazeClient.Instance.ExpandRate = Settings.Default.ExpandRatio;
			}
			e.Handled = true;
		}

		private void GazeAreaLevelButton_Click(object sender, RoutedEventArgs e)
		{
			if (e.OriginalSource == GazeAreaLevelButtonS)
			{
				GazeAreaSlider.Value = GetAreaLevelValue(0);
			}
			else if (e.OriginalSource == GazeAreaLevelButtonM)
			{
				GazeAreaSlider.Value = GetAreaLevelValue(1);
			}
			else
			{
				GazeAreaSlider.Value = GetAreaLevelValue(2);
			}
			e.Handled = true;
		}

		private void GazeAreaSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (m_initialized)
			{
				Settings.Default.GazeAreaSize = GazeAreaSlider.Value;
				// The single area size is used for both width and height, giving a square gaze
				// area.
				EyeGazeClient.Instance.GazeAreaSize = new Size(Settings.Default.GazeAreaSize, Settings.Default.GazeAreaSize);
			}
			e.Handled = true;
		}

		/// <summary>
		/// Turns a preset point count into a slider position, with a floor of 1 and no upper clamp.
		/// It subtracts from 60, not 61. Example: a preset of 5 gives position 55, which the slider
		/// handler turns into 61 - 55 = 6 points.
		/// </summary>
		private static double GetAverageLevelValue(int level)
		{
			switch (level)
			{
				case 0: return Math.Max(1.0, s_AverageLevelSliderMaximum - Settings.Default.AverageLevelValueS);
				case 1: return Math.Max(1.0, s_AverageLevelSliderMaximum - Settings.Default.AverageLevelValueM);
				case 2: default: return Math.Max(1.0, s_AverageLevelSliderMaximum - Settings.Default.AverageLevelValueL);
			}
		}

		/// <summary>
		/// Runs the preset through the same position-to-points formula as the slider, so the result
		/// matches what clicking that preset would store.
		/// </summary>
		public static double GetAverageGazePointsFromAverageLevelValue(int level)
		{
			return s_AverageLevelSliderMaximum + 1.0 - GetAverageLevelValue(level);
		}

		/// <summary>
		/// Clamps the chosen preset into the slider's configured range. Example: with min 0.5, max
		/// 3 and a preset of 5, Math.Min gives 3 and Math.Max leaves 3. Any level other than 0 or 1
		/// falls to L.
		/// </summary>
		public static double GetGazeStartTimeLevelValue(int level)
		{
			switch (level)
			{
				case 0: return (Math.Max(Settings.Default.GazeStartTimeMin, Math.Min(Settings.Default.GazeStartTimeMax, Settings.Default.GazeStartTimeLevelValueS)));
				case 1: return (Math.Max(Settings.Default.GazeStartTimeMin, Math.Min(Settings.Default.GazeStartTimeMax, Settings.Default.GazeStartTimeLevelValueM)));
				case 2: default: return (Math.Max(Settings.Default.GazeStartTimeMin, Math.Min(Settings.Default.GazeStartTimeMax, Settings.Default.GazeStartTimeLevelValueL)));
			}
		}

		/// <summary>
		/// Same clamp-to-range pattern as the start-time presets, using the GazeTime limits.
		/// </summary>
		public static double GetGazeTimeLevelValue(int level)
		{
			switch (level)
			{
				case 0: return (Math.Max(Settings.Default.GazeTimeMin, Math.Min(Settings.Default.GazeTimeMax, Settings.Default.GazeTimeLevelValueS)));
				case 1: return (Math.Max(Settings.Default.GazeTimeMin, Math.Min(Settings.Default.GazeTimeMax, Settings.Default.GazeTimeLevelValueM)));
				case 2: default: return (Math.Max(Settings.Default.GazeTimeMin, Math.Min(Settings.Default.GazeTimeMax, Settings.Default.GazeTimeLevelValueL)));
			}
		}

		/// <summary>
		/// Same clamp pattern, bounded by the ExpandRatio limits.
		/// </summary>
		public static double GetExpandRateLevelValue(int level)
		{
			switch (level)
			{
				case 0: return (Math.Max(Settings.Default.ExpandRatioMin, Math.Min(Settings.Default.ExpandRatioMax, Settings.Default.ExpandRateLevelS)));
				case 1: return (Math.Max(Settings.Default.ExpandRatioMin, Math.Min(Settings.Default.ExpandRatioMax, Settings.Default.ExpandRateLevelM)));
				case 2: default: return (Math.Max(Settings.Default.ExpandRatioMin, Math.Min(Settings.Default.ExpandRatioMax, Settings.Default.ExpandRateLevelL)));
			}
		}

		/// <summary>
		/// Same clamp pattern, bounded by the GazeArea limits.
		/// </summary>
		public static double GetAreaLevelValue(int level)
		{
			switch (level)
			{
				case 0: return (Math.Max(Settings.Default.GazeAreaMin, Math.Min(Settings.Default.GazeAreaMax, Settings.Default.GazeAreaLevelValueS)));
				case 1: return (Math.Max(Settings.Default.GazeAreaMin, Math.Min(Settings.Default.GazeAreaMax, Settings.Default.GazeAreaLevelValueM)));
				case 2: default: return (Math.Max(Settings.Default.GazeAreaMin, Math.Min(Settings.Default.GazeAreaMax, Settings.Default.GazeAreaLevelValueL)));
			}
		}

		private void AutoEyeInputCheckBox_Checked(object sender, RoutedEventArgs e)
		{
			// Only persisted; no value is pushed to the gaze client here, unlike the history and
			// switch settings.
			Settings.Default.AutoEyeInputEnabled = true;
			e.Handled = true;
		}

		private void AutoEyeInputCheckBox_Unchecked(object sender, RoutedEventArgs e)
		{
			Settings.Default.AutoEyeInputEnabled = false;
			e.Handled = true;
		}

		private void ShowGazeHistoryCheckBox_Checked(object sender, RoutedEventArgs e)
		{
			Settings.Default.ShowGazeHistory = true;
			// The history flag is applied immediately to the gaze client's display mode.
			EyeGazeClient.Instance.GazeDisplayMode = Settings.Default.ShowGazeHistory;
			e.Handled = true;
		}

		private void ShowGazeHistoryCheckBox_Unchecked(object sender, RoutedEventArgs e)
		{
			Settings.Default.ShowGazeHistory = false;
			EyeGazeClient.Instance.GazeDisplayMode = Settings.Default.ShowGazeHistory;
			e.Handled = true;
		}

		/// <summary>
		/// Refreshes controls after settings change from outside the window. AverageLevel and
		/// GazeTimeLevel are preset indices; values other than 0 or 1 select L. Because
		/// m_initialized is already true, the slider assignments also update the gaze client
		/// through ValueChanged. The checkbox events fire only if the checked state actually
		/// changes.
		/// </summary>
		internal void OnIpcSettingChanged()
		{
			AverageLevelSlider.Value = GetAverageLevelValue(Settings.Default.AverageLevel);
			GazeTimeSlider.Value = GetGazeTimeLevelValue(Settings.Default.GazeTimeLevel);
			UseSwitchCheckBox.IsChecked = Settings.Default.ClickBySwitch;
		}

		private void GazeSettingButton_Click(object sender, RoutedEventArgs e)
		{
			// Hidden panels fail the visibility filter in the gaze hit tests, so their buttons
			// cannot be gaze-clicked while another panel is shown.
			SettingPanel.Visibility = Visibility.Hidden;
			GazeSettingPanel.Visibility = Visibility.Visible;

			e.Handled = true;
		}

		private void VersionInfoButton_Click(object sender, RoutedEventArgs e)
		{
			// License status is read each time the panel opens, so it reflects changes made since
			// the window was created.
			UpdateAppLicenseUI();

			SettingPanel.Visibility = Visibility.Hidden;
			VersionPanel.Visibility = Visibility.Visible;

			e.Handled = true;
		}

		private void BackButton_Click(object sender, RoutedEventArgs e)
		{
			// Returns to the main panel from either sub-panel by hiding both.
			SettingPanel.Visibility = Visibility.Visible;
			GazeSettingPanel.Visibility = Visibility.Hidden;
			VersionPanel.Visibility = Visibility.Hidden;

			e.Handled = true;
		}

		private void AppLicenseButton_Click(object sender, RoutedEventArgs e)
		{
			// Collapsing the window makes CanClick false, so gaze input ignores it while the
			// license program runs.
			this.Visibility = Visibility.Collapsed;
			App.LaunchLicenseExe((task) =>
			{
				// The completion callback is marshalled onto this window's dispatcher so the UI
				// updates and the window is shown again on the UI thread.
				Dispatcher.BeginInvoke(new Action(() =>
				{
					this.UpdateAppLicenseUI();
					this.Visibility = Visibility.Visible;

				}), DispatcherPriority.Normal);
			}, false);
			e.Handled = true;
		}

		private void UpdateAppLicenseUI()
		{
			// Exactly one of the two panels is visible afterwards.
			if (App.CheckLicensed() == false)
			{
				this.NotLicensedPanel.Visibility = Visibility.Visible;
				this.LicensedPanel.Visibility = Visibility.Collapsed;
			}
			else
			{
				this.NotLicensedPanel.Visibility = Visibility.Collapsed;
				this.LicensedPanel.Visibility = Visibility.Visible;
			}
		}
	}
}
