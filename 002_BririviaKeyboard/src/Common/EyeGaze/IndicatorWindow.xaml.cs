/*
 * Draws eye-gaze feedback on a full-screen overlay window that never takes focus and lets mouse
 * input pass through. It can show a countdown animation centred on a gaze point that raises
 * TimeElapsed when it finishes, several pointer shapes at clamped positions, and a fading trail of
 * recent gaze points. Each Show or Start method converts device-pixel input with
 * MiscHelper.TransformFromDevice, stretches the window over the primary screen, places a XAML
 * element and re-applies z-order with SetWindowPos. The running countdown lives in m_storyboard,
 * and StopCountAnimation must clear it before a new one replaces it; some Show methods store the
 * clamped position back in device pixels.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Interop;
using Bririvia.Keyboard.Properties;
using TrailPoint = System.Tuple<System.Windows.Point, System.Windows.Point, System.Windows.Point, double, double>;
using TrailPoints = System.Collections.Generic.List<System.Tuple<System.Windows.Point, System.Windows.Point, System.Windows.Point, double, double>>;

namespace Bririvia.Keyboard.Common.EyeGaze
{
	/// <summary>
	/// IndicatorWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class IndicatorWindow : Window
	{
		/// <summary>
		/// Standard Win32 values: the extended-style index for Get/SetWindowLong, three extended
		/// style bits, and SetWindowPos flags that keep size, position and activation unchanged.
		/// </summary>
		private const int GWL_EXSTYLE = -20;
		private const int WS_EX_NOACTIVATE = 0x08000000;
		private const int WS_EX_TRANSPARENT = 0x00000020;
		private const int WS_EX_LAYERED = 0x00080000;
		private const uint SWP_NOSIZE = 0x0001;
		private const uint SWP_NOMOVE = 0x0002;
		private const uint SWP_NOACTIVATE = 0x0010;

		/// <summary>
		/// Raised only when a countdown storyboard runs to its natural end; StopCountAnimation
		/// detaches the handler first, so a stopped countdown never raises it.
		/// </summary>
		public event EventHandler TimeElapsed;

		/// <summary>
		/// Non-null from StartCountAnimation until StopCountAnimation; completion alone does not
		/// clear it.
		/// </summary>
		private Storyboard m_storyboard = null;
		
		public IndicatorWindow()
		{
			InitializeComponent();
			this.Title = Bririvia.Keyboard.Properties.Resources.ApplicationName;
			// Selects the shrinking-ellipse branch of StartCountAnimation until a caller sets
			// another value.
			this.CountDisplayType = 1;
		}

		/// <summary>
		/// The window handle first exists here, so the extended styles are applied at this point
		/// rather than in the constructor.
		/// </summary>
		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			var hwnd = new WindowInteropHelper(this).Handle;
			var extendedStyle = Win32Imports.GetWindowLong(hwnd, GWL_EXSTYLE);
			// Existing style bits are kept by OR-ing: NOACTIVATE keeps focus on the window the
			// user is working in, TRANSPARENT passes mouse input through the overlay, and LAYERED
			// is needed for the transparent rendering.
			Win32Imports.SetWindowLong(hwnd, GWL_EXSTYLE, extendedStyle | WS_EX_NOACTIVATE | WS_EX_TRANSPARENT | WS_EX_LAYERED);
		}

		public bool IsCounting
		{
			// Stays true after the countdown has finished, because Storyboard_Completed does not
			// reset the field; only StopCountAnimation or a new start changes it.
			get { return (m_storyboard != null); }
		}

		public CountModes CountMode { get; private set; }
		/// <summary>
		/// 0 is a growing ellipse over a fixed ring, 1 a shrinking ellipse, and any other value a
		/// rotating arc.
		/// </summary>
		public int CountDisplayType { get; set; }
		/// <summary>
		/// The brushes default to null and the opacity to 0; they are only read when a countdown
		/// starts, so changes apply from the next start.
		/// </summary>
		public Brush CountDownColor { get; set; }
		public Brush CountDownStrokeColor { get; set; }
		public double CountDownOpacity { get; set; }

		public void StartCountAnimation(Point position, TimeSpan countTime, CountModes countMode)
		{
			// Uses topmost as the z-order target.
			StartCountAnimation(position, countTime, countMode, Win32Imports.HWND_TOPMOST);
		}

		public void StartCountAnimation(Point position, TimeSpan countTime, CountModes countMode, IntPtr hwndAfter)
		{
			position = MiscHelper.TransformFromDevice(position);

			// Stopping first unhooks the previous storyboard's Completed handler, so an old
			// countdown cannot raise TimeElapsed for the new one.
			StopCountAnimation();
			this.CountMode = countMode;
			// Shows at most one mode icon; a value outside these four cases leaves the icons as
			// they were.
			switch (CountMode)
			{
				case CountModes.Click:
					this.AdjustIcon.Visibility = System.Windows.Visibility.Hidden;
					this.ExpandIcon.Visibility = System.Windows.Visibility.Hidden;
					this.ScrollIcon.Visibility = System.Windows.Visibility.Hidden;
					break;
				case CountModes.Expand:
					this.AdjustIcon.Visibility = System.Windows.Visibility.Hidden;
					this.ExpandIcon.Visibility = System.Windows.Visibility.Visible;
					this.ScrollIcon.Visibility = System.Windows.Visibility.Hidden;
					break;
				case CountModes.Adjust:
					this.AdjustIcon.Visibility = System.Windows.Visibility.Visible;
					this.ExpandIcon.Visibility = System.Windows.Visibility.Hidden;
					this.ScrollIcon.Visibility = System.Windows.Visibility.Hidden;
					break;
				case CountModes.Scroll:
					this.AdjustIcon.Visibility = System.Windows.Visibility.Hidden;
					this.ExpandIcon.Visibility = System.Windows.Visibility.Hidden;
					this.ScrollIcon.Visibility = System.Windows.Visibility.Visible;
					break;

			}

			this.Top = 0;
			this.Left = 0;
			this.Width = SystemParameters.PrimaryScreenWidth;
			this.Height = SystemParameters.PrimaryScreenHeight;
			// Centres the grid on the point; with a grid 100 wide and X = 500, Left becomes 450.
			Canvas.SetLeft(this.CounterGrid, position.X - (this.CounterGrid.Width / 2));
			Canvas.SetTop(this.CounterGrid, position.Y - (this.CounterGrid.Height / 2));
			var hwnd = new WindowInteropHelper(this).Handle;
			// NOMOVE and NOSIZE make this call change only the z-order, placing the window after
			// hwndAfter.
			Win32Imports.SetWindowPos(hwnd, hwndAfter, 0, 0, 0, 0, SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);

			m_storyboard = new Storyboard();
			m_storyboard.Completed += Storyboard_Completed;
			// HoldEnd keeps the final animated values until StopCountAnimation removes the
			// storyboard.
			m_storyboard.FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd;

			// The ring and the growing ellipse swap fill and stroke brushes, so the ring shows the
			// stroke colour as its fill.
			if (this.CountDisplayType == 0)
			{
				this.OuterEllipse.Visibility = Visibility.Visible;
				this.AnimationEllipse.Visibility = Visibility.Visible;
				this.CounterArc.Visibility = Visibility.Hidden;
				this.OuterEllipse.Fill = CountDownStrokeColor;
				this.OuterEllipse.Stroke = CountDownColor;
				this.OuterEllipse.Opacity = this.CountDownOpacity;
				this.AnimationEllipse.Fill = CountDownColor;
				this.AnimationEllipse.Stroke = CountDownStrokeColor;
				this.AnimationEllipse.Opacity = this.CountDownOpacity;
				var doubleAni1 = new DoubleAnimationUsingKeyFrames();
				doubleAni1.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(new TimeSpan(0))));
				doubleAni1.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(countTime)));
				// The path only resolves if the ellipse's RenderTransform exposes ScaleX and
				// ScaleY, as a ScaleTransform does.
				Storyboard.SetTargetProperty(doubleAni1, new PropertyPath("RenderTransform.ScaleX"));
				Storyboard.SetTarget(doubleAni1, this.AnimationEllipse);
				m_storyboard.Children.Add(doubleAni1);
				var doubleAni2 = new DoubleAnimationUsingKeyFrames();
				doubleAni2.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(new TimeSpan(0))));
				doubleAni2.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(countTime)));
				Storyboard.SetTargetProperty(doubleAni2, new PropertyPath("RenderTransform.ScaleY"));
				Storyboard.SetTarget(doubleAni2, this.AnimationEllipse);
				m_storyboard.Children.Add(doubleAni2);
			}
			else if (this.CountDisplayType == 1)
			{
				this.OuterEllipse.Visibility = Visibility.Hidden;
				this.AnimationEllipse.Visibility = Visibility.Visible;
				this.CounterArc.Visibility = Visibility.Hidden;
				this.AnimationEllipse.Fill = CountDownColor;
				this.AnimationEllipse.Stroke = CountDownStrokeColor;
				this.AnimationEllipse.Opacity = this.CountDownOpacity;
				var doubleAni1 = new DoubleAnimationUsingKeyFrames();
				// Same two scale animations as type 0 but running from 1 to 0, so the ellipse
				// shrinks to nothing over countTime.
				doubleAni1.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(new TimeSpan(0))));
				doubleAni1.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(countTime)));
				Storyboard.SetTargetProperty(doubleAni1, new PropertyPath("RenderTransform.ScaleX"));
				Storyboard.SetTarget(doubleAni1, this.AnimationEllipse);
				m_storyboard.Children.Add(doubleAni1);
				var doubleAni2 = new DoubleAnimationUsingKeyFrames();
				doubleAni2.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(new TimeSpan(0))));
				doubleAni2.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(countTime)));
				Storyboard.SetTargetProperty(doubleAni2, new PropertyPath("RenderTransform.ScaleY"));
				Storyboard.SetTarget(doubleAni2, this.AnimationEllipse);
				m_storyboard.Children.Add(doubleAni2);
			}
			else
			{
				this.OuterEllipse.Visibility = Visibility.Hidden;
				this.AnimationEllipse.Visibility = Visibility.Hidden;
				this.CounterArc.Visibility = Visibility.Visible;
				this.CounterArc.Fill = CountDownColor;
				this.CounterArc.Stroke = CountDownStrokeColor;
				this.CounterArc.Opacity = this.CountDownOpacity;
				var doubleAni = new DoubleAnimationUsingKeyFrames();
				doubleAni.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(new TimeSpan(0))));
				doubleAni.KeyFrames.Add(new LinearDoubleKeyFrame(360, KeyTime.FromTimeSpan(countTime)));
				// Turns the arc one full revolution, 0 to 360, over countTime.
				Storyboard.SetTargetProperty(doubleAni, new PropertyPath("RotationAngle"));
				Storyboard.SetTarget(doubleAni, this.CounterArc);
				m_storyboard.Children.Add(doubleAni);
			}

			var objAni = new ObjectAnimationUsingKeyFrames();
			objAni.KeyFrames.Add(new DiscreteObjectKeyFrame(Visibility.Hidden, KeyTime.FromTimeSpan(new TimeSpan(0))));
			objAni.KeyFrames.Add(new DiscreteObjectKeyFrame(Visibility.Visible, KeyTime.FromTimeSpan(new TimeSpan(0))));
			objAni.KeyFrames.Add(new DiscreteObjectKeyFrame(Visibility.Hidden, KeyTime.FromTimeSpan(countTime)));
			// This last frame sets the storyboard's length to countTime plus 0.1 s, so Completed
			// fires 100 ms after the grid is hidden; with countTime = 1 s the grid hides at 1.0 s
			// and TimeElapsed is raised at 1.1 s.
			objAni.KeyFrames.Add(new DiscreteObjectKeyFrame(Visibility.Hidden, KeyTime.FromTimeSpan(countTime.Add(TimeSpan.FromSeconds(0.1)))));
			Storyboard.SetTarget(objAni, this.CounterGrid);
			Storyboard.SetTargetProperty(objAni, new PropertyPath("Visibility"));
			m_storyboard.Children.Add(objAni);

			// Starting it as controllable lets StopCountAnimation call Remove(this) on it later.
			m_storyboard.Begin(this, true);
		}

		public void StopCountAnimation()
		{
			if (m_storyboard != null)
			{
				m_storyboard.Completed -= Storyboard_Completed;
				// Remove drops the held animated values, so the scales, angle and grid visibility
				// return to their base values.
				m_storyboard.Remove(this);
				m_storyboard = null;
			}
		}

		private void Storyboard_Completed(object sender, EventArgs e)
		{
			this.OnTimeElapsed();
		}

		/// <summary>
		/// Recentres the running countdown only; it does not restart the animation, resize the
		/// window or change the z-order.
		/// </summary>
		public void MoveCountAnimation(Point position)
		{
			position = MiscHelper.TransformFromDevice(position);
			Canvas.SetLeft(this.CounterGrid, position.X - (this.CounterGrid.Width / 2));
			Canvas.SetTop(this.CounterGrid, position.Y - (this.CounterGrid.Height / 2));
		}

		/// <summary>
		/// Bounds are in the canvas's own units and are not converted from device pixels; null
		/// removes the clip.
		/// </summary>
		public void SetPointerClipBounds(Rect? bounds)
		{
			if (bounds != null && bounds.HasValue)
			{
				this.ClipCanvas.Clip = new RectangleGeometry(bounds.Value);
			}
			else
			{
				this.ClipCanvas.Clip = null;
			}
		}

		public void ShowPointer(Point position)
		{
			ShowPointer(position, Win32Imports.HWND_TOPMOST);
		}

		public void ShowPointer(Point position, IntPtr hwndAfter)
		{
			position = MiscHelper.TransformFromDevice(position);

			this.Top = 0;
			this.Left = 0;
			this.Width = SystemParameters.PrimaryScreenWidth;
			this.Height = SystemParameters.PrimaryScreenHeight;
			// Clamps the centre to the window, so X = -30 becomes 0 and the pointer can hang half
			// off the edge but never leave the screen.
			var left = Math.Min(Math.Max(0, position.X), this.Width);
			var top = Math.Min(Math.Max(0, position.Y), this.Height);
			Canvas.SetLeft(this.PointerEllipse, left - (this.PointerEllipse.Width / 2));
			Canvas.SetTop(this.PointerEllipse, top - (this.PointerEllipse.Height / 2));
			// When the pointer should be hidden because eye input is off, visibility is left
			// unchanged rather than set to Hidden.
			if (!EyeGazeClient.Instance.HideEyePointerOnEyeInputDisabled || EyeGazeClient.Instance.IsEyeInputEnabled)
			{
				this.PointerEllipse.Visibility = System.Windows.Visibility.Visible;
			}
			// Stores the clamped point, converted back to device pixels, so callers read where the
			// pointer is actually drawn.
			this.PointerPosition = MiscHelper.TransformToDevice(new Point(left, top));
			var hwnd = new WindowInteropHelper(this).Handle;
			Win32Imports.SetWindowPos(hwnd, hwndAfter, 0, 0, 0, 0, SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);
		}

		public void HidePointer()
		{
			this.PointerEllipse.Visibility = System.Windows.Visibility.Hidden;
		}

		public Point PointerPosition { get; private set; }

		public void ShowNoOperationPointer(Point position)
		{
			ShowNoOperationPointer(position, Win32Imports.HWND_TOPMOST);
		}

		public void ShowNoOperationPointer(Point position, IntPtr hwndAfter)
		{
			position = MiscHelper.TransformFromDevice(position);

			this.Top = 0;
			this.Left = 0;
			this.Width = SystemParameters.PrimaryScreenWidth;
			this.Height = SystemParameters.PrimaryScreenHeight;
			var left = Math.Min(Math.Max(0, position.X), this.Width);
			var top = Math.Min(Math.Max(0, position.Y), this.Height);
			Canvas.SetLeft(this.NoOperationPointer, left - (this.NoOperationPointer.Width / 2));
			Canvas.SetTop(this.NoOperationPointer, top - (this.NoOperationPointer.Height / 2));
			this.NoOperationPointer.Visibility = System.Windows.Visibility.Visible;
			var hwnd = new WindowInteropHelper(this).Handle;
			Win32Imports.SetWindowPos(hwnd, hwndAfter, 0, 0, 0, 0, SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);
		}

		public void HideNoOperationPointer()
		{
			this.NoOperationPointer.Visibility = System.Windows.Visibility.Hidden;
		}

		/// <summary>
		/// Unlike the other Show methods with a position, this one has no z-order parameter and
		/// always uses topmost.
		/// </summary>
		public void ShowAdjustPointer(Point position)
		{
			position = MiscHelper.TransformFromDevice(position);

			this.Top = 0;
			this.Left = 0;
			this.Width = SystemParameters.PrimaryScreenWidth;
			this.Height = SystemParameters.PrimaryScreenHeight;
			var left = Math.Min(Math.Max(0, position.X), this.Width);
			var top = Math.Min(Math.Max(0, position.Y), this.Height);
			Canvas.SetLeft(this.AjustPointerEllipse, left - (this.AjustPointerEllipse.Width / 2));
			Canvas.SetTop(this.AjustPointerEllipse, top - (this.AjustPointerEllipse.Height / 2));
			this.AjustPointerEllipse.Visibility = System.Windows.Visibility.Visible;
			this.AdjustPointerPosition = MiscHelper.TransformToDevice(new Point(left, top));
			var hwnd = new WindowInteropHelper(this).Handle;
			Win32Imports.SetWindowPos(hwnd, Win32Imports.HWND_TOPMOST, 0, 0, 0, 0, SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);
		}

		public void HideAdjustPointer()
		{
			this.AjustPointerEllipse.Visibility = System.Windows.Visibility.Hidden;
		}

		public Point AdjustPointerPosition { get; private set; }

		/// <summary>
		/// Same placement as the other pointers, but no position is stored.
		/// </summary>
		public void ShowScrollPointer(Point position)
		{
			position = MiscHelper.TransformFromDevice(position);

			this.Top = 0;
			this.Left = 0;
			this.Width = SystemParameters.PrimaryScreenWidth;
			this.Height = SystemParameters.PrimaryScreenHeight;
			var left = Math.Min(Math.Max(0, position.X), this.Width);
			var top = Math.Min(Math.Max(0, position.Y), this.Height);
			Canvas.SetLeft(this.ScrollPointer, left - (this.ScrollPointer.Width / 2));
			Canvas.SetTop(this.ScrollPointer, top - (this.ScrollPointer.Height / 2));
			this.ScrollPointer.Visibility = System.Windows.Visibility.Visible;
			var hwnd = new WindowInteropHelper(this).Handle;
			Win32Imports.SetWindowPos(hwnd, Win32Imports.HWND_TOPMOST, 0, 0, 0, 0, SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);
		}

		public void HideScrollPointer()
		{
			this.ScrollPointer.Visibility = System.Windows.Visibility.Hidden;
		}

		public void ShowWindowMovePointer(Point position)
		{
			ShowWindowMovePointer(position, Win32Imports.HWND_TOPMOST);
		}

		public void ShowWindowMovePointer(Point position, IntPtr hwndAfter)
		{
			position = MiscHelper.TransformFromDevice(position);

			this.Top = 0;
			this.Left = 0;
			this.Width = SystemParameters.PrimaryScreenWidth;
			this.Height = SystemParameters.PrimaryScreenHeight;
			var left = Math.Min(Math.Max(0, position.X), this.Width);
			var top = Math.Min(Math.Max(0, position.Y), this.Height);
			Canvas.SetLeft(this.MovePointer, left - (this.MovePointer.Width / 2));
			Canvas.SetTop(this.MovePointer, top - (this.MovePointer.Height / 2));
			this.MovePointer.Visibility = System.Windows.Visibility.Visible;
			var hwnd = new WindowInteropHelper(this).Handle;
			Win32Imports.SetWindowPos(hwnd, hwndAfter, 0, 0, 0, 0, SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);
		}

		public void HideWindowMovePointer()
		{
			this.MovePointer.Visibility = System.Windows.Visibility.Hidden;
		}

		public void ShowWindowResizePointer(Point position)
		{
			ShowWindowResizePointer(position, Win32Imports.HWND_TOPMOST);
		}

		public void ShowWindowResizePointer(Point position, IntPtr hwndAfter)
		{
			position = MiscHelper.TransformFromDevice(position);

			this.Top = 0;
			this.Left = 0;
			this.Width = SystemParameters.PrimaryScreenWidth;
			this.Height = SystemParameters.PrimaryScreenHeight;
			var left = Math.Min(Math.Max(0, position.X), this.Width);
			var top = Math.Min(Math.Max(0, position.Y), this.Height);
			Canvas.SetLeft(this.ResizePointer, left - (this.ResizePointer.Width / 2));
			Canvas.SetTop(this.ResizePointer, top - (this.ResizePointer.Height / 2));
			this.ResizePointer.Visibility = System.Windows.Visibility.Visible;
			var hwnd = new WindowInteropHelper(this).Handle;
			Win32Imports.SetWindowPos(hwnd, hwndAfter, 0, 0, 0, 0, SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);
		}

		public void HideWindowResizePointer()
		{
			this.ResizePointer.Visibility = System.Windows.Visibility.Hidden;
		}

		/// <summary>
		/// Unlike the other pointers, the arrow's top-left corner, not its centre, is placed at the
		/// clamped point.
		/// </summary>
		public void ShowPointerArrow(Point position)
		{
			position = MiscHelper.TransformFromDevice(position);

			this.Top = 0;
			this.Left = 0;
			this.Width = SystemParameters.PrimaryScreenWidth;
			this.Height = SystemParameters.PrimaryScreenHeight;
			var left = Math.Min(Math.Max(0, position.X), this.Width);
			var top = Math.Min(Math.Max(0, position.Y), this.Height);
			Canvas.SetLeft(this.PointerArrow, left);
			Canvas.SetTop(this.PointerArrow, top);
			this.PointerArrow.Visibility = System.Windows.Visibility.Visible;
			this.PointerArrowPosition = MiscHelper.TransformToDevice(new Point(left, top));
			var hwnd = new WindowInteropHelper(this).Handle;
			Win32Imports.SetWindowPos(hwnd, Win32Imports.HWND_TOPMOST, 0, 0, 0, 0, SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);
		}

		public void HidePointerArrow()
		{
			this.PointerArrow.Visibility = System.Windows.Visibility.Hidden;
		}

		public Point PointerArrowPosition { get; private set; }

		/// <summary>
		/// Builds one geometry from the gaze history: a circle per point that shrinks with age,
		/// joined by a smoothed band through the points, newest first.
		/// </summary>
		public void ShowGazePointHistory(IEnumerable<Tuple<Point, DateTime>> points, DateTime now, double maxSize, IntPtr hwndAfter)
		{
			var positions = new TrailPoints();
			var dists = new List<Tuple<Point, double>>();
			Geometry pathGeometry = null;
			// Newest first means radii never increase along the loop, which the overlap test and
			// the band rely on.
			foreach (var point in points.OrderByDescending(pt => pt.Item2))
			{
				var pos = MiscHelper.TransformFromDevice(point.Item1);
				// Radius falls linearly from maxSize/2 to 0 over 400 ms; with maxSize = 40, ages
				// 0, 200 and 400 ms give radii 20, 10 and 0.
				var size = Math.Max(0, (maxSize / 2) - (maxSize / 4 * ((now - point.Item2).TotalMilliseconds / 200)));
				bool overlapped = false;
				foreach (var d in dists)
				{
					var dist = Math.Sqrt(Math.Pow(pos.X - d.Item1.X, 2) + Math.Pow(pos.Y - d.Item1.Y, 2));
					// Skips a circle lying entirely inside an earlier kept one: a radius-20 circle
					// at (0,0) hides a radius-10 circle at (5,0), since 5 + 10 <= 20; a repeated
					// position is always skipped, so the direction calculation below never divides
					// zero by zero.
					if (dist + size <= d.Item2)
					{
						overlapped = true;
						break;
					}
				}
				if (overlapped)
				{
					continue;
				}
				dists.Add(new Tuple<Point, double>(pos, size));

				var eg = new EllipseGeometry();
				eg.Center = pos;
				eg.RadiusX = size;
				eg.RadiusY = size;
				if (pathGeometry != null)
				{
					// Each kept circle is merged into one shape so overlapping circles draw
					// without seams.
					pathGeometry = Geometry.Combine(pathGeometry, eg, GeometryCombineMode.Union, null);
				}
				else
				{
					pathGeometry = eg;
				}
				if (positions.Count > 0)
				{
					var previous = positions[positions.Count - 1];
					var xDiff = pos.X - previous.Item1.X;
					// Y is negated because screen Y grows downward, giving an angle measured
					// counter-clockwise as on paper.
					var yDiff = previous.Item1.Y - pos.Y;
					var atan = Math.Atan(yDiff / xDiff);
					// Atan alone only covers -π/2 to π/2; for leftward steps this shifts the angle
					// by π to give the full direction. A vertical step divides by zero, and the
					// resulting infinity gives ±π/2.
					if (xDiff < 0)
					{
						if (atan < 0)
						{
							atan = Math.PI + atan;
						}
						else
						{
							atan -= Math.PI;
						}
					}
					// Item2 and Item3 are the two points one radius away on either side of the
					// line of travel, Item4 the angle and Item5 the radius.
					var current = new TrailPoint(
						pos,
						new Point(pos.X + size * Math.Cos(atan - (Math.PI / 2)), 
							pos.Y - size * Math.Sin(atan - (Math.PI / 2))),
						new Point(pos.X + size * Math.Cos(atan + (Math.PI / 2)), 
							pos.Y - size * Math.Sin(atan + (Math.PI / 2))),
						atan,
						size
					);
					// The previous point's side points are recomputed with the direction towards
					// this point, so each point's sides face its next, older neighbour; the oldest
					// point keeps the direction from its predecessor.
					previous = new TrailPoint(
						previous.Item1,
						new Point(previous.Item1.X + previous.Item5 * Math.Cos(atan - (Math.PI / 2)), previous.Item1.Y - previous.Item5 * Math.Sin(atan - (Math.PI / 2))),
						new Point(previous.Item1.X + previous.Item5 * Math.Cos(atan + (Math.PI / 2)), previous.Item1.Y - previous.Item5 * Math.Sin(atan + (Math.PI / 2))),
						atan,
						previous.Item5);
					positions[positions.Count - 1] = previous;
					positions.Add(current);
				}
				else
				{
					// The first point gets placeholder side points and a NaN angle, which are
					// replaced once a second point is added.
					positions.Add(new TrailPoint(
						pos,
						default(Point), 
						default(Point), 
						Double.NaN, 
						size)
					);
				}
			}

			// Fewer than three kept points leave only the circles; otherwise a closed band runs
			// forward along the Item2 side, across to the oldest point's Item3, and back along the
			// Item3 side.
			if (positions.Count >= 3)
			{
				var pg = new PathGeometry();
				pg.FillRule = FillRule.Nonzero;
				var pf = new PathFigure();
		 		pf.IsClosed = true;
				pf.StartPoint = positions[0].Item2;
				var localPoints = new List<Point>();
				for (var i = 0; i < positions.Count - 2; i++)
				{
					var midpoint1 = GetMiddlePoint(positions[i].Item2, positions[i + 2].Item2);
					// The neighbours' midpoint is reflected through the middle point and halfway
					// to the previous point gives the control point; for sides (0,0), (10,10),
					// (20,0) the midpoint (10,0) reflects to (10,20) and the control becomes
					// (5,10), so the curve passes through (10,10).
					var virtualPoint = new Point(positions[i + 1].Item2.X - (midpoint1.X - positions[i + 1].Item2.X),
						positions[i + 1].Item2.Y - (midpoint1.Y - positions[i + 1].Item2.Y));
					var midpoint2 = GetMiddlePoint(positions[i].Item2, virtualPoint);
					localPoints.Add(midpoint2);
					localPoints.Add(positions[i + 1].Item2);
					// The final iteration adds one more curve to the last point, with its control
					// halfway between that point and the reflected point, (15,10) in the example
					// above.
					if (i == positions.Count - 3)
					{
						var midpoint3 = GetMiddlePoint(positions[i + 2].Item2, virtualPoint);
						localPoints.Add(midpoint3);
						localPoints.Add(positions[i + 2].Item2);
					}
				}
				pf.Segments.Add(new PolyQuadraticBezierSegment(localPoints, true));
				pf.Segments.Add(new LineSegment(positions[positions.Count - 1].Item3, true));

				localPoints.Clear();
				// Mirrors the forward pass on the Item3 side, walking from the oldest point back
				// to the newest; the closed figure then joins the newest Item3 to the starting
				// Item2.
				for (var i = positions.Count - 1; i >= 2; i--)
				{
					var midpoint1 = GetMiddlePoint(positions[i].Item3, positions[i - 2].Item3);
					var virtualPoint = new Point(positions[i - 1].Item3.X - (midpoint1.X - positions[i - 1].Item3.X),
						positions[i - 1].Item3.Y - (midpoint1.Y - positions[i - 1].Item3.Y));
					var midpoint2 = GetMiddlePoint(positions[i].Item3, virtualPoint);
					localPoints.Add(midpoint2);
					localPoints.Add(positions[i - 1].Item3);
					if (i == 2)
					{
						var midpoint3 = GetMiddlePoint(positions[i - 2].Item3, virtualPoint);
						localPoints.Add(midpoint3);
						localPoints.Add(positions[i - 2].Item3);
					}
				}
				pf.Segments.Add(new PolyQuadraticBezierSegment(localPoints, true));
				
				pg.Figures.Add(pf);
				// Nonzero filling and the union with the circles make the band and circles one
				// outline.
				pathGeometry = Geometry.Combine(pathGeometry, pg, GeometryCombineMode.Union, null);
			}

			// Both paths share one geometry; with no points it is null, so the paths are shown
			// empty.
			this.GazeCirclePath.Data = pathGeometry;
			this.GazeCirclePathW.Data = pathGeometry;
			this.GazeCirclePath.Visibility = System.Windows.Visibility.Visible;
			this.GazeCirclePathW.Visibility = System.Windows.Visibility.Visible;
			this.Top = 0;
			this.Left = 0;
			this.Width = SystemParameters.PrimaryScreenWidth;
			this.Height = SystemParameters.PrimaryScreenHeight;
			var hwnd = new WindowInteropHelper(this).Handle;
			Win32Imports.SetWindowPos(hwnd, hwndAfter, 0, 0, 0, 0,
				SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);
		}

		private Point GetMiddlePoint(Point pt1, Point pt2)
		{
			return new Point(pt1.X + (pt2.X - pt1.X) / 2, pt1.Y + (pt2.Y - pt1.Y) / 2);
		}

		public void HideGazePointHistory()
		{
			this.GazeCirclePath.Visibility = System.Windows.Visibility.Hidden;
			this.GazeCirclePathW.Visibility = System.Windows.Visibility.Hidden;
		}

		/// <summary>
		/// Copies the delegate first so a handler removed between the null check and the call
		/// cannot cause a null invocation.
		/// </summary>
		private void OnTimeElapsed()
		{
			var eh = this.TimeElapsed;
			if (eh != null)
			{
				eh(this, EventArgs.Empty);
			}
		}
	}
}
