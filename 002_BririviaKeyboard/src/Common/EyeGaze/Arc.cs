/*
 * Draws a pie slice for the gaze countdown, swept clockwise from the top by RotationAngle degrees
 * and redrawn whenever the angle changes.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Bririvia.Keyboard.Common.EyeGaze
{
	/// <summary>
	/// 真上 (0 度) から時計回りに RotationAngle 度までの扇形。360 度以上で円になる。
	/// </summary>
	public class Arc : Shape
	{
		/// <summary>
		/// AffectsRender makes every new angle re-run DefiningGeometry, so animating this property
		/// grows the slice.
		/// </summary>
		public static readonly DependencyProperty RotationAngleProperty = DependencyProperty.Register(
			"RotationAngle", typeof(double), typeof(Arc),
			new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

		public double RotationAngle
		{
			get { return (double)GetValue(RotationAngleProperty); }
			set { SetValue(RotationAngleProperty, value); }
		}

		protected override Geometry DefiningGeometry
		{
			get
			{
				// Half the stroke is subtracted so the outline stays inside the bounds; for
				// example 100x80 with stroke 4 gives a radius of 38.
				double radius = Math.Max(0.0, Math.Min(ActualWidth, ActualHeight) / 2 - StrokeThickness / 2);
				Point center = new Point(ActualWidth / 2, ActualHeight / 2);
				double angle = RotationAngle;
				if (angle <= 0.0 || radius <= 0.0)
				{
					return Geometry.Empty;
				}
				if (angle >= 360.0)
				{
					return new EllipseGeometry(center, radius, radius);
				}

				double radian = angle * Math.PI / 180.0;
				Point start = new Point(center.X, center.Y - radius);
				// The angle is measured from the top: at 90 degrees sin is 1 and cos is 0, so the
				// end point lies directly right of the center.
				Point end = new Point(center.X + radius * Math.Sin(radian), center.Y - radius * Math.Cos(radian));
				var figure = new PathFigure { StartPoint = center, IsClosed = true };
				figure.Segments.Add(new LineSegment(start, true));
				// The large-arc flag is set past 180 degrees so a sweep such as 270 takes the long
				// way round rather than the short arc to the same end point.
				figure.Segments.Add(new ArcSegment(end, new Size(radius, radius), 0.0, angle > 180.0, SweepDirection.Clockwise, true));
				var geometry = new PathGeometry();
				geometry.Figures.Add(figure);
				return geometry;
			}
		}
	}
}
