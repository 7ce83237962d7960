/*
 * Copies a screen rectangle into a WPF BitmapSource through GDI+: CopyFromScreen fills a Bitmap of
 * the requested size, which is then converted through an HBITMAP. Any failure returns null, and
 * the HBITMAP, Graphics and Bitmap are released in finally.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Bririvia.Keyboard.Common
{
	static class ScreenCapture
	{
		[DllImport("Gdi32.dll")]
		static extern bool DeleteObject(IntPtr hObject);

		public static BitmapSource CaptureScreen(System.Windows.Point capturingLT, System.Windows.Size captureSize)
		{
			BitmapSource imageSource = null;
			Bitmap image = null;
			Graphics g = null;
			IntPtr hBitmap = IntPtr.Zero;
			try
			{
				image = new Bitmap((int)captureSize.Width, (int)captureSize.Height);
				g = Graphics.FromImage(image);

				System.Drawing.Point lt = new System.Drawing.Point((int)capturingLT.X, (int)capturingLT.Y);
				// Position and size are truncated to whole pixels; the source corner is in screen
				// coordinates and lands at the bitmap's origin.
				g.CopyFromScreen(lt, new System.Drawing.Point(), image.Size);

				hBitmap = image.GetHbitmap();
				imageSource = Imaging.CreateBitmapSourceFromHBitmap(
					hBitmap,
					IntPtr.Zero,
					Int32Rect.Empty,
					System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
			}
			catch (System.Exception) { }
			finally
			{
				if (hBitmap != IntPtr.Zero)
				{
					ScreenCapture.DeleteObject(hBitmap);
				}
				if (g != null) { g.Dispose(); }
				if (image != null) { image.Dispose(); }
			}

			return imageSource;
		}
	}
}
