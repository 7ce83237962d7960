/*
 * Collects static Windows and WPF helpers: visual-tree searches, conversion between DIPs and
 * device pixels, synthetic mouse and key input through SendInput, process start and close, icon
 * extraction into BitmapSource, power and restart requests, a Run-key startup entry, cubic spline
 * tables, window text lookups and image saving. The coordinate helpers share GetCompositionTarget,
 * and SendMouseMove uses it to scale the primary screen into device pixels before mapping onto the
 * 0..65535 absolute range. Icon loading tries resource extraction first and falls back to the
 * shell's associated icon, releasing icon and module handles in finally blocks. The power methods
 * enable the shutdown privilege before calling the Win32 exit APIs. Spline evaluation needs
 * coefficient tables built first by MakeSplineTable or MakeSplineTable2.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32;
using System.Reflection;

namespace Bririvia.Keyboard.Common
{
	public static class MiscHelper
	{
		/// <summary>
		/// 可視的親要素を検索する
		/// </summary>
		/// <typeparam name="parent"></typeparam>
		/// <param name="child"></param>
		/// <returns></returns>
		public static parent FindVisualParent<parent>(DependencyObject child) where parent : DependencyObject
		{
			// Passing null as the name makes the search match on type alone, so the nearest
			// ancestor of that type is returned.
			return FindVisualParent<parent>(child, null);
		}

		/// <summary>
		/// すべてのパラメーターを使用して可視的親要素を検索する
		/// </summary>
		/// <typeparam name="parent"></typeparam>
		/// <param name="child"></param>
		/// <param name="name"></param>
		/// <returns></returns>
		public static parent FindVisualParent<parent>(DependencyObject child, string name) where parent : DependencyObject
		{
			if (child == null)
			{
				return null;
			}

			DependencyObject _parentObject = child;
			parent _parent = null;

			// The walk starts at child's visual parent, so child itself is never returned even
			// when it has the requested type.
			while (_parent == null)
			{
				//一般化したメソッドで親の要素を取得
				_parentObject = VisualTreeHelper.GetParent(_parentObject);
				// Reaching the root, where there is no parent, ends the walk and the method
				// returns null.
				if (_parentObject == null) break;

				//親の要素が求めている物か？
				_parent = _parentObject as parent;
				// With a name, an ancestor of the right type is kept only if it is a
				// FrameworkElement whose Name matches; otherwise it is reset to null and the loop
				// keeps climbing past it.
				if (_parent != null && !string.IsNullOrEmpty(name))
				{
					if ((_parent is FrameworkElement) == false || ((FrameworkElement)(object)_parent).Name != name)
					{
						_parent = null;
					}
				}
			}

			return _parent;
		}

		/// <summary>
		/// 可視的子要素を検索する
		/// </summary>
		/// <typeparam name="childItem"></typeparam>
		/// <param name="obj"></param>
		/// <param name="name"></param>
		/// <returns></returns>
		public static childItem FindVisualChild<childItem>(DependencyObject obj, string name) where childItem : DependencyObject
		{
			// Depth-first, pre-order search: each child is tested before its own subtree and
			// before later siblings, so the first match in that order wins; obj itself is never
			// tested.
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
			{
				//指定したオブジェクトの引数iで指定したインデックスの子オブジェクトの参照を取得
				DependencyObject child = VisualTreeHelper.GetChild(obj, i);

				//取得したオブジェクトが対象クラスか？
				if (child != null && (child is childItem))
				{
					if (string.IsNullOrEmpty(name) || ((child is FrameworkElement) && ((FrameworkElement)(object)child).Name == name))
					{
						//対象クラスの参照を返す
						return (childItem)child;
					}
				}

				//取得したオブジェクトが対象クラスでない場合は、
				//再帰的に取得したオブジェクトを引数にして、FindVisualChildを呼び出す
				childItem childOfChild = FindVisualChild<childItem>(child, name);
				// A match found deep under an earlier child is returned before any later sibling
				// is examined.
				if (null != childOfChild)
				{
					//対象クラスの参照を返し、探索を終了
					return childOfChild;
				}
			}

			return null;
		}

		/// <summary>
		/// スクリーン座標を HWND の座標に変換する
		/// </summary>
		/// <param name="position"></param>
		/// <returns></returns>
		public static Point TransformToDevice(Point position)
		{
			Point transformed = position;
			// DIPs are scaled to device pixels, e.g. at 144 DPI (factor 1.5) (100, 200) becomes
			// (150, 300); without a composition target the point comes back unchanged.
			CompositionTarget compositionTarget = GetCompositionTarget();
			if (compositionTarget != null)
			{
				transformed = compositionTarget.TransformToDevice.Transform(position);
			}
			return transformed;
		}

		/// <summary>
		/// HWND の座標をスクリーン座標に変換する
		/// </summary>
		/// <param name="position"></param>
		/// <returns></returns>
		public static Point TransformFromDevice(Point position)
		{
			Point transformed = position;
			// Inverse of TransformToDevice: at factor 1.5 the device point (150, 300) comes back
			// as (100, 200), and it is returned unchanged when no composition target exists.
			CompositionTarget compositionTarget = GetCompositionTarget();
			if (compositionTarget != null)
			{
				transformed = compositionTarget.TransformFromDevice.Transform(position);
			}
			return transformed;
		}

		/// <summary>
		/// DPIを得る
		/// </summary>
		public static CompositionTarget GetCompositionTarget()
		{
			CompositionTarget compositionTarget = null;

			try
			{
				// First choice is the main window's HwndSource; if there is no main window or it
				// has no handle yet, the resulting exception is swallowed and the fallback below
				// is tried.
				WindowInteropHelper wih = new WindowInteropHelper(Application.Current.MainWindow);
				System.Windows.Interop.HwndSource hwndSource = System.Windows.Interop.HwndSource.FromHwnd(wih.Handle);
				compositionTarget = hwndSource.CompositionTarget;
			}
			catch (System.Exception)
			{
			}

			// Fallback: the first HwndSource among the live presentation sources is used; if there
			// is none, null is returned and the transform helpers leave points unscaled.
			if (compositionTarget == null)
			{
				try
				{
					// 一番最初に取得できた Hwnd を利用する
					foreach (object obj in PresentationSource.CurrentSources)
					{
						System.Windows.Interop.HwndSource hwndSource = obj as System.Windows.Interop.HwndSource;
						if (hwndSource != null)
						{
							compositionTarget = hwndSource.CompositionTarget;
							break;
						}
					}
				}
				catch (System.Exception)
				{
				}
			}

			return compositionTarget;
		}

		/// <summary>
		/// マウスホイールのイベントをシミュレートします。
		/// </summary>
		/// <param name="amount"></param>
		public static void SendMouseWheel(int amount)
		{
			// A negative amount is cast bit for bit, e.g. -120 becomes 0xFFFFFF88, which SendInput
			// reads back as a signed wheel delta of -120, one notch toward the user; +120 is one
			// notch away.
			List<Win32Imports.INPUT> timelines = new List<Win32Imports.INPUT>();

			// 対応する MOUSEEVENTF_LEFTDOWN または MOUSEEVENTF_LEFTUP に関係なく、
			// dx and dy は無視するとのこと。
			Win32Imports.MOUSEINPUT m = new Win32Imports.MOUSEINPUT
			{
				dwFlags = Win32Imports.MOUSEEVENTF.MOUSEEVENTF_WHEEL | Win32Imports.MOUSEEVENTF.MOUSEEVENTF_MOVE_NOCOALESCE,
				mouseData = (uint)amount,
				dwExtraInfo = Win32Imports.GetMessageExtraInfo(),
			};

			Win32Imports.INPUT i = new Win32Imports.INPUT() { type = Win32Imports.INPUTTYPE.INPUT_MOUSE, input = { mi = m } };

			timelines.Add(i);

			Win32Imports.INPUT[] arrInput = timelines.ToArray();
			// The third argument gives SendInput the size of one INPUT struct so it can step
			// through the array; every SendInput call in this class passes it the same way.
			Win32Imports.SendInput(arrInput.Length, arrInput, Marshal.SizeOf(typeof(Win32Imports.INPUT)));
		}

		/// <summary>
		/// マウス位置を指定して、マウス移動のイベントをシミュレートします。
		/// </summary>
		/// <param name="position"></param>
		public static void SendMouseMove(Point position)
		{
			List<Win32Imports.INPUT> timelines = new List<Win32Imports.INPUT>();

			/// マウス移動は絶対座標で MOUSEEVENTF_ABSOLUTE を指定する。
			/// Primary Scereen の左上が (0,0) で右下が (65535,65535) である。
			Win32Imports.MOUSEINPUT m = new Win32Imports.MOUSEINPUT { dwFlags = Win32Imports.MOUSEEVENTF.MOUSEEVENTF_MOVE | Win32Imports.MOUSEEVENTF.MOUSEEVENTF_ABSOLUTE };
			// The primary screen size arrives in DIPs and is converted to device pixels, so
			// position must already be in device pixels relative to the primary screen's top-left
			// corner.
			Point size = new Point(SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
			size = TransformToDevice(size);
			// Integer scaling onto 0..65535: on a 1920x1080 device, position (960, 540) gives
			// 960*65535/1920 = 32767 and 540*65535/1080 = 32767.
			m.dx = (int)position.X * 65535 / (int)size.X;
			m.dy = (int)position.Y * 65535 / (int)size.Y;
			// (0,0) はスクリーンの codinates (0,0) と互換性のある相対移動を生成するという特殊な値。
			// 座標の効果がなし。
			if (m.dx == 0 && m.dy == 0)
			{
				m.dx = 1;
				m.dy = 1;
			}
			m.dwExtraInfo = Win32Imports.GetMessageExtraInfo();

			Win32Imports.INPUT mmove = new Win32Imports.INPUT() { type = Win32Imports.INPUTTYPE.INPUT_MOUSE, input = { mi = m } };

			timelines.Add(mmove);

			Win32Imports.INPUT[] aMouseDown = timelines.ToArray();
			Win32Imports.SendInput(aMouseDown.Length, aMouseDown, Marshal.SizeOf(typeof(Win32Imports.INPUT)));
		}

		/// <summary>
		/// 左クリック／右クリックのイベントをシミュレートします。
		/// </summary>
		/// <param name="isLeftClick"></param>
		/// <param name="doubleClick"></param>
		public static void SendMouseClickEvent(bool isLeftClick, bool doubleClick)
		{
			List<Win32Imports.INPUT> timelines = new List<Win32Imports.INPUT>();
			Win32Imports.INPUT[] mouseDowns = null;

			// MouseDownUpWaitTime decides batching: 0 or more sends each button event on its own
			// and sleeps that many milliseconds after it, while a negative value queues all events
			// and sends them in one SendInput call at the end.
			int wait = Properties.Settings.Default.MouseDownUpWaitTime;

			//　対応する MOUSEEVENTF_LEFTDOWN または MOUSEEVENTF_LEFTUP に関係なく、dx and dy は無視するとのこと。
			Win32Imports.MOUSEINPUT m = new Win32Imports.MOUSEINPUT
			{
				dwFlags = isLeftClick ? Win32Imports.MOUSEEVENTF.MOUSEEVENTF_LEFTDOWN : Win32Imports.MOUSEEVENTF.MOUSEEVENTF_RIGHTDOWN,
				dwExtraInfo = Win32Imports.GetMessageExtraInfo(),
			};
			Win32Imports.INPUT itemDown = new Win32Imports.INPUT() { type = Win32Imports.INPUTTYPE.INPUT_MOUSE, input = { mi = m } };

			timelines.Add(itemDown);

			if (wait >= 0)
			{
				mouseDowns = timelines.ToArray();
				// Clearing after sending keeps the final SendInput from replaying events that have
				// already gone out.
				timelines.Clear();
				Win32Imports.SendInput(mouseDowns.Length, mouseDowns, Marshal.SizeOf(typeof(Win32Imports.INPUT)));
				Thread.Sleep(Properties.Settings.Default.MouseDownUpWaitTime);
			}

			m = new Win32Imports.MOUSEINPUT
			{
				dwFlags = isLeftClick ? Win32Imports.MOUSEEVENTF.MOUSEEVENTF_LEFTUP : Win32Imports.MOUSEEVENTF.MOUSEEVENTF_RIGHTUP,
				dwExtraInfo = Win32Imports.GetMessageExtraInfo(),
			};
			itemDown = new Win32Imports.INPUT() { type = Win32Imports.INPUTTYPE.INPUT_MOUSE, input = { mi = m } };

			timelines.Add(itemDown);

			// A double click appends a second down/up pair; with a wait of 50 the sequence is
			// down, 50 ms, up, 50 ms, down, 50 ms, up, and the gaps must stay within the system
			// double-click time for Windows to pair the clicks.
			if (doubleClick)
			{
				if (wait >= 0)
				{
					mouseDowns = timelines.ToArray();
					timelines.Clear();
					Win32Imports.SendInput(mouseDowns.Length, mouseDowns, Marshal.SizeOf(typeof(Win32Imports.INPUT)));
					Thread.Sleep(Properties.Settings.Default.MouseDownUpWaitTime);
				}

				m = new Win32Imports.MOUSEINPUT
				{
					dwFlags = isLeftClick ? Win32Imports.MOUSEEVENTF.MOUSEEVENTF_LEFTDOWN : Win32Imports.MOUSEEVENTF.MOUSEEVENTF_RIGHTDOWN,
					dwExtraInfo = Win32Imports.GetMessageExtraInfo(),
				};
				itemDown = new Win32Imports.INPUT() { type = Win32Imports.INPUTTYPE.INPUT_MOUSE, input = { mi = m } };
				timelines.Add(itemDown);

				if (wait >= 0)
				{
					mouseDowns = timelines.ToArray();
					timelines.Clear();
					Win32Imports.SendInput(mouseDowns.Length, mouseDowns, Marshal.SizeOf(typeof(Win32Imports.INPUT)));
					Thread.Sleep(Properties.Settings.Default.MouseDownUpWaitTime);
				}

				m = new Win32Imports.MOUSEINPUT
				{
					dwFlags = isLeftClick ? Win32Imports.MOUSEEVENTF.MOUSEEVENTF_LEFTUP : Win32Imports.MOUSEEVENTF.MOUSEEVENTF_RIGHTUP,
					dwExtraInfo = Win32Imports.GetMessageExtraInfo(),
				};
				itemDown = new Win32Imports.INPUT() { type = Win32Imports.INPUTTYPE.INPUT_MOUSE, input = { mi = m } };
				timelines.Add(itemDown);
			}

			// Sends whatever is still queued: only the last up event when waiting, or the whole
			// two- or four-event sequence when the wait is negative.
			mouseDowns = timelines.ToArray();
			Win32Imports.SendInput(mouseDowns.Length, mouseDowns, Marshal.SizeOf(typeof(Win32Imports.INPUT)));
		}

		public static void SendMouseUpDown(Win32Imports.MOUSEEVENTF mouseEvent)
		{
			// Only the four plain button flags pass; any other value, including a combination of
			// flags, returns without sending input.
			switch (mouseEvent)
			{
			case Win32Imports.MOUSEEVENTF.MOUSEEVENTF_LEFTDOWN:
			case Win32Imports.MOUSEEVENTF.MOUSEEVENTF_LEFTUP:
			case Win32Imports.MOUSEEVENTF.MOUSEEVENTF_RIGHTDOWN:
			case Win32Imports.MOUSEEVENTF.MOUSEEVENTF_RIGHTUP:
				break;
			default:
				return;
			}

			List<Win32Imports.INPUT> timelines = new List<Win32Imports.INPUT>();
			Win32Imports.MOUSEINPUT m = new Win32Imports.MOUSEINPUT
			{
				dwFlags = mouseEvent,
				dwExtraInfo = Win32Imports.GetMessageExtraInfo(),
			};
			Win32Imports.INPUT item = new Win32Imports.INPUT() { type = Win32Imports.INPUTTYPE.INPUT_MOUSE, input = { mi = m } };
			timelines.Add(item);

			Win32Imports.INPUT[] aMouseDown = timelines.ToArray();
			Win32Imports.SendInput(aMouseDown.Length, aMouseDown, Marshal.SizeOf(typeof(Win32Imports.INPUT)));
		}

		/// <summary>
		/// Events go out in sequence order in one SendInput call, so a list such as modifier down,
		/// key down, key up, modifier up arrives without other input interleaved.
		/// </summary>
		public static void SendKeyInput(IEnumerable<Tuple<Key, Win32Imports.KEYEVENTF>> keyDatas)
		{
			List<Win32Imports.INPUT> timelines = new List<Win32Imports.INPUT>();

			foreach (var keyData in keyDatas)
			{
				Win32Imports.KEYBDINPUT input = new Win32Imports.KEYBDINPUT();
				// Left Shift, Ctrl and Alt are sent by scan code instead of virtual key:
				// MapVirtualKey in mode 0 translates the virtual key to its scan code, the
				// extended-key bit is cleared and KEYEVENTF_SCANCODE is set, leaving wVk unset.
				if (keyData.Item1 == Key.LeftShift || keyData.Item1 == Key.LeftCtrl || keyData.Item1 == Key.LeftAlt)
				{
					input.wScan = (ushort)Win32Imports.MapVirtualKey((uint)KeyInterop.VirtualKeyFromKey(keyData.Item1), 0);
					input.dwFlags = (uint)((keyData.Item2 & ~Win32Imports.KEYEVENTF.KEYEVENTF_EXTENDEDKEY) | Win32Imports.KEYEVENTF.KEYEVENTF_SCANCODE);
				}
				else
				{
					// Every other key uses its virtual-key code with the caller's flags unchanged.
					input.wVk = (ushort)KeyInterop.VirtualKeyFromKey(keyData.Item1);
					input.dwFlags = (uint)keyData.Item2;
				}
				input.dwExtraInfo = Win32Imports.GetMessageExtraInfo();

				Win32Imports.INPUT item = new Win32Imports.INPUT() { type = Win32Imports.INPUTTYPE.INPUT_KEYBOARD, input = { ki = input } };
				timelines.Add(item);
			}

			Win32Imports.INPUT[] aKeyDown = timelines.ToArray();
			Win32Imports.SendInput(aKeyDown.Length, aKeyDown, Marshal.SizeOf(typeof(Win32Imports.INPUT)));
		}

		public static byte[] GetKeyboardState()
		{
			// One byte per virtual-key code: a set high bit means the key is down and a set low
			// bit means a toggle key such as Caps Lock is on, as seen by the calling thread's
			// input state.
			byte[] state = new byte[256];
			Win32Imports.GetKeyboardState(state);
			return state;
		}

		/// <summary>
		/// プロセスを起動
		/// </summary>
		/// <returns>起動できなかった場合、false。</returns>
		public static bool LaunchProcess(string path, string args)
		{
			try
			{
				// Disposing the Process object releases only its handle; the started program keeps
				// running.
				using (Process proc = new Process())
				{
					proc.StartInfo.FileName = path;
					proc.StartInfo.Arguments = args;
					// A working directory is set only for rooted paths; relative or bare program
					// names keep the inherited working directory.
					if (Path.IsPathRooted(path))
					{
						proc.StartInfo.WorkingDirectory = Path.GetDirectoryName(path);
					}
					proc.Start();
				}
			}
			catch (System.Exception)
			{
				// Any start failure, such as a missing file or an empty path, is reported as false
				// instead of an exception.
				return false;
			}
			return true;
		}

		/// <summary>
		/// プロセスを終了
		/// </summary>
		public static void CloseProcess(string name)
		{
			try
			{
				// name is a process name without the .exe extension, and every running process
				// with that name is handled.
				Process[] processes = Process.GetProcessesByName(name);
				foreach (var process in processes)
				{
					// A failure on one process, e.g. access denied or an already exited process,
					// is swallowed so the remaining processes are still handled.
					try
					{
						//プロセスが操作可能な状態かを判断し、停止する
						if (process.MainWindowHandle != IntPtr.Zero)
						{
							// GUIがあるのでCloseMainWindow()
							process.CloseMainWindow();
						}
						else
						{
							// GUIがないのでKill()
							process.Kill();
						}
					}
					catch
					{ }
				}
			}
			catch (System.Exception)
			{
			}
		}

		/// <summary>
		/// ビジュアルが指定位置にあるか
		/// </summary>
		public static bool HitTest(System.Windows.Media.Visual visual, System.Windows.Point screenPoint)
		{
			try
			{
				// The screen point is truncated to whole pixels, and the test passes only if the
				// window at that point is the exact HWND hosting visual.
				IntPtr hWnd = Win32Imports.WindowFromPoint(new Win32Imports.POINT { X = (int)screenPoint.X, Y = (int)screenPoint.Y });

				// A visual without an HwndSource makes the cast or the Handle access throw, which
				// is logged and yields false.
				if (hWnd != IntPtr.Zero)
				{
					// ビジュアルの属しているHwndSourceからHwndを取得して比較する
					HwndSource myHwnd = (HwndSource)System.Windows.PresentationSource.FromVisual(visual);
					if (myHwnd.Handle == hWnd)
					{
						return true;
					}
				}
			}
			catch (System.Exception ex)
			{
				ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, ex.ToString());
			}

			return false;
		}

		/// <summary>
		/// アイコンを読み込む
		/// </summary>
		public static BitmapSource LoadIcon(string path, int index)
		{
			// Resource extraction is tried first; the shell's associated icon is used only when it
			// yields nothing.
			BitmapSource image = GetIcon(path, index);

			if (image == null)
			{
				image = GetAssociatedIcon(path, index);
			}

			return image;
		}

		/// <summary>
		/// 関連付けられているアイコンを得る
		/// </summary>
		private static BitmapSource GetAssociatedIcon(string path, int index)
		{
			BitmapSource image = null;
			IntPtr icon = IntPtr.Zero;
			try
			{
				ushort iconIndex = (ushort)index;   // アイコンの Index
				// iconIndex is written back by this call, and that value decides whether the retry
				// with index 0 runs.
				icon = Win32Imports.ExtractAssociatedIcon(IntPtr.Zero, path, out iconIndex);
				if (icon != IntPtr.Zero)
				{
					image = Imaging.CreateBitmapSourceFromHIcon(
							icon,
							Int32Rect.Empty,
							BitmapSizeOptions.FromEmptyOptions());
				}
				else if (iconIndex > 0)
				{
					iconIndex = 0; // アイコンの Index
					icon = Win32Imports.ExtractAssociatedIcon(IntPtr.Zero, path, out iconIndex);
					if (icon != IntPtr.Zero)
					{
						image = Imaging.CreateBitmapSourceFromHIcon(
								icon,
								Int32Rect.Empty,
								BitmapSizeOptions.FromEmptyOptions());
					}
				}
			}
			catch (System.Exception ex)
			{
				ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, ex.ToString());
			}
			finally
			{
				// Only the handle from the last attempt can be non-zero here; it is destroyed
				// after the BitmapSource has been created from it.
				if (icon != IntPtr.Zero)
				{
					Win32Imports.DestroyIcon(icon);
				}
			}

			return image;
		}

		/// <summary>
		/// アイコンを取得する
		/// </summary>
		private static BitmapSource GetIcon(string path, int index)
		{
			BitmapSource image = null;
			IntPtr module = IntPtr.Zero;
			Win32Imports.GetIconData getIconData = new Win32Imports.GetIconData();
			getIconData.IconIndex = index;
			try
			{
				// .ico files are loaded straight from disk at 256x256; any other path is opened as
				// a resource module.
				if (String.Compare(Path.GetExtension(path), ".ico", System.StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					getIconData.Icon = Win32Imports.LoadImage(IntPtr.Zero, path,
							Win32Imports.ImageTypes.IMAGE_ICON, 256, 256,
							Win32Imports.LoadImageFlags.LR_LOADFROMFILE);
				}
				else
				{
					// LOAD_LIBRARY_AS_DATAFILE
					module = Win32Imports.LoadLibraryEx(path, IntPtr.Zero, 2u);

					if (module != IntPtr.Zero)
					{
						// A non-negative index counts RT_GROUP_ICON resources in enumeration
						// order, 0 being the first; the callback stops at that position and stores
						// the loaded icon in getIconData.
						if (getIconData.IconIndex >= 0)
						{
							Win32Imports.EnumResNameProc resNameDelegate = EnumResNameCallback;
							Win32Imports.EnumResourceNames(module, Win32Imports.ResourceTypes.RT_GROUP_ICON, resNameDelegate, ref getIconData);
						}
						else
						{
							// A negative index names a resource ID instead: -101 becomes ID 101,
							// and the mask keeps it within 16 bits so it can be passed as an
							// integer resource name.
							int id = System.Math.Abs(getIconData.IconIndex) & 0xFFFF;
							getIconData.Icon = Win32Imports.LoadImage(module, new IntPtr(id),
									Win32Imports.ImageTypes.IMAGE_ICON, 256, 256,
									Win32Imports.LoadImageFlags.LR_DEFAULTCOLOR);
						}
					}
				}

				if (getIconData.Icon != IntPtr.Zero)
				{
					image = Imaging.CreateBitmapSourceFromHIcon(
							getIconData.Icon,
							Int32Rect.Empty,
							BitmapSizeOptions.FromEmptyOptions());
				}
			}
			catch (System.Exception ex)
			{
				ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, ex.ToString());
			}
			finally
			{
				// Cleanup runs on success and failure alike: the icon handle is destroyed after
				// conversion and the module is freed last.
				if (getIconData.Icon != IntPtr.Zero)
				{
					Win32Imports.DestroyIcon(getIconData.Icon);
				}

				if (module != IntPtr.Zero)
				{
					Win32Imports.FreeLibrary(module);
				}
			}

			return image;
		}

		/// <summary>
		/// アイコン取得時に使用するコールバック
		/// </summary>
		/// <param name="hModule"></param>
		/// <param name="lpszType"></param>
		/// <param name="lpszName"></param>
		/// <param name="lParam"></param>
		/// <returns></returns>
		private static bool EnumResNameCallback(IntPtr hModule, IntPtr lpszType, IntPtr lpszName, ref Win32Imports.GetIconData lParam)
		{
			// Returning false stops EnumResourceNames. With IconIndex 2 and a count starting at 0,
			// the first two names only raise the count to 1 and then 2, and the third name is
			// loaded.
			if (lParam.EnumeratedCount == lParam.IconIndex)
			{
				lParam.Icon = Win32Imports.LoadImage(hModule, lpszName, Win32Imports.ImageTypes.IMAGE_ICON, 256, 256, Win32Imports.LoadImageFlags.LR_DEFAULTCOLOR);
				return false;
			}
			lParam.EnumeratedCount++;
			return true;
		}

		/// <summary>
		/// 休止
		/// </summary>
		/// <param name="force"></param>
		public static void SleepWindows(bool force)
		{
			// If enabling the privilege throws, the power request is never made; force is passed
			// to SetSystemPowerState unchanged.
			SetShutdownPrivilege();

			// 休止
			Win32Imports.SetSystemPowerState(true, force);
		}

		/// <summary>
		/// 再起動
		/// </summary>
		/// <param name="force"></param>
		public static void RestartWindows(bool force)
		{
			SetShutdownPrivilege();

			// FORCE ends applications without letting them prompt to save their data.
			if (force)
			{
				// 強制再起動
				Win32Imports.ExitWindowsEx(Win32Imports.ExitWindowsFlags.REBOOT | Win32Imports.ExitWindowsFlags.FORCE, 0);
			}
			else
			{
				// 再起動
				Win32Imports.ExitWindowsEx(Win32Imports.ExitWindowsFlags.REBOOT, 0);
			}
		}

		/// <summary>
		/// シャットダウン
		/// </summary>
		/// <param name="force"></param>
		public static void ShutdownWindows(bool force)
		{
			// シャットダウンの権限を取得する。
			SetShutdownPrivilege();

			// Windows XP/Vista/7 の場合、電源を切る前に、フォースオフを実行してプログラムを強制終了する
			// Windows 8 以降の場合、フォースオフを行わずシャットダウンすると、起動が遅くなる

			//Windows システムのシャットダウンを行います。
			//Windows Vista以降、ECWX_HYBRID_SHUTDOWN指定で休止状態にします。
			if (force)
			{
				// 強制シャットダウン
				Win32Imports.ExitWindowsEx(Win32Imports.ExitWindowsFlags.FORCE | Win32Imports.ExitWindowsFlags.POWEROFF | Win32Imports.ExitWindowsFlags.HYBRID_SHUTDOWN, 0);
			}
			else
			{
				// シャットダウン
				Win32Imports.ExitWindowsEx(Win32Imports.ExitWindowsFlags.POWEROFF | Win32Imports.ExitWindowsFlags.HYBRID_SHUTDOWN, 0);
			}
		}

		/// <summary>
		/// Sends the same request as ShutdownWindows(true): a forced power-off with hybrid
		/// shutdown.
		/// </summary>
		public static void ShutdownWindows()
		{
			// シャットダウン
			SetShutdownPrivilege();
			Win32Imports.ExitWindowsEx(Win32Imports.ExitWindowsFlags.FORCE | Win32Imports.ExitWindowsFlags.POWEROFF | Win32Imports.ExitWindowsFlags.HYBRID_SHUTDOWN, 0);
		}

		/// <summary>
		/// シャットダウン権限の設定
		/// </summary>
		private static void SetShutdownPrivilege()
		{
			IntPtr process = System.Diagnostics.Process.GetCurrentProcess().Handle;
			IntPtr hToken = IntPtr.Zero;
			// The token is opened for adjusting and querying this process's privileges; each
			// failing step throws an Exception named after the Win32 call.
			if (!Win32Imports.OpenProcessToken(process, (int)Win32Imports.TokenAccessFlags.TOKEN_ADJUST_PRIVILEGES | (int)Win32Imports.TokenAccessFlags.TOKEN_QUERY, ref hToken))
			{
				throw new Exception("OpenProcessToken");
			}

			// The token handle is closed in finally, so it is released even when the lookup or the
			// adjustment throws.
			try
			{
				long luid = 0;
				if (!Win32Imports.LookupPrivilegeValue(null, "SeShutdownPrivilege", ref luid))
				{
					throw new Exception("LookupPrivilegeValue");
				}

				// One LUID_AND_ATTRIBUTES entry, matching PrivilegeCount 1, marks
				// SeShutdownPrivilege as enabled.
				var priv = new Win32Imports.TOKEN_PRIVILEGES();
				priv.PrivilegeCount = 1;
				priv.Privileges = new Win32Imports.LUID_AND_ATTRIBUTES();
				priv.Privileges.Luid = luid;
				priv.Privileges.Attributes = (int)Win32Imports.PrivilegeFlags.SE_PRIVILEGE_ENABLED;

				// false for the disable-all flag and 0 with null buffers apply this single change
				// without returning the previous state.
				if (!Win32Imports.AdjustTokenPrivileges(hToken, false, ref priv, 0, IntPtr.Zero, IntPtr.Zero))
				{
					throw new Exception("AdjustTokenPrivileges");
				}
			}
			finally
			{
				// トークンのハンドルを閉じる
				Win32Imports.CloseHandle(hToken);
			}
		}

		/// <summary>
		/// キャリブレーションを起動
		/// </summary>
		public static void LaunchBririviaCalibration()
		{
			// bririviaCalibration.exe is expected beside the entry assembly and started with
			// /AutoClose; unlike LaunchProcess, failures propagate to the caller.
			string assemblyDir = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
			string calibrationPath = Path.Combine(assemblyDir, "bririviaCalibration.exe");
			using (Process proc = new Process())
			{
				proc.StartInfo.FileName = calibrationPath;
				proc.StartInfo.Arguments = "/AutoClose";
				proc.StartInfo.WorkingDirectory = assemblyDir;
				proc.Start();
			}

		}

		/// <summary>
		/// スタートアップに登録
		/// </summary>
		/// <param name="register"></param>
		public static void RegisterAutoLaunch(bool register)
		{
			try
			{
				// The value name is the assembly's file name without extension and its data is the
				// full path, so a path ending in Foo.exe writes a value named Foo.
				string applicationPath = System.Reflection.Assembly.GetExecutingAssembly().Location;

				// プログラム名を取得
				string applicationName = System.IO.Path.GetFileNameWithoutExtension(applicationPath);

				RegistryKey currentUserKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);

				// The key is opened writable so values can be set or deleted; if the Run key
				// cannot be opened, the resulting exception is logged as a warning and nothing
				// changes.
				using (RegistryKey rKey = currentUserKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
				{
					if (register)
					{
						rKey.SetValue(applicationName, applicationPath);
					}
					else
					{
						// false tells DeleteValue not to throw when the value is already absent.
						rKey.DeleteValue(applicationName, false);
					}

				}
			}
			catch (System.Exception ex)
			{
				ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, ex.ToString());
			}
		}

		/// <summary>
		/// スタートアップに登録されているか
		/// </summary>
		/// <returns></returns>
		public static bool IsAutoLaunchRegistered()
		{
			bool registered = false;

			try
			{
				string applicationPath = System.Reflection.Assembly.GetExecutingAssembly().Location;

				// プログラム名を取得
				string applicationName = System.IO.Path.GetFileNameWithoutExtension(applicationPath);

				RegistryKey currentUserKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);

				using (RegistryKey rKey = currentUserKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", false))
				{
					// Any non-blank value under the program's name counts as registered, even one
					// pointing at another path; a non-string value makes the cast throw, which is
					// logged and leaves false.
					registered = !string.IsNullOrWhiteSpace((string)rKey.GetValue(applicationName, ""));
				}
			}
			catch (System.Exception ex)
			{
				ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, ex.ToString());
			}

			return registered;
		}

		/// <summary>
		/// Builds a parametric spline through the points (x[i], y[i]). p gets cumulative chord
		/// lengths scaled to 0..1, e.g. (0,0), (3,4), (6,8) give 0, 5, 10 and then 0, 0.5, 1, while
		/// a and b get the x(t) and y(t) tables. p, a and b must already hold at least x.Length
		/// elements and are filled in place.
		/// </summary>
		public static void MakeSplineTable2(double[] x, double[] y, ref double[] p, ref double[] a, ref double[] b)
		{
			// 媒介変数 P チェック
			p[0] = 0.0;
			for (int i = 1; i < x.Length; ++i)
			{
				var dx = x[i] - x[i - 1];
				var dy = y[i] - y[i - 1];
				p[i] = p[i - 1] + System.Math.Sqrt(dx * dx + dy * dy);
			}
			// Divides by the total length; if all points coincide the total is 0 and p[1] onward
			// become NaN.
			for (int i = 1; i < x.Length; ++i)
			{
				p[i] /= p[x.Length - 1];
			}

			MakeSplineTable(p, x, ref a);
			MakeSplineTable(p, y, ref b);
		}

		/// <summary>
		/// Natural cubic spline table: z[i] ends as one sixth of the second derivative at x[i], the
		/// factor Spline's formula expects, with both ends fixed at 0. x must be strictly
		/// increasing with at least 3 points, since x[2] is read.
		/// </summary>
		public static void MakeSplineTable(double[] x, double[] y, ref double[] z)
		{
			var d = new double[x.Length];
			var w = new double[x.Length];

			z[0] = 0;
			z[x.Length - 1] = 0;

			// 三点からなる連立1次方程式を解くための準備
			for (int i = 0; i < x.Length - 1; ++i)
			{
				// d holds interval widths and w[i+1] the slope of interval i; w is later reused
				// for the diagonal of the tridiagonal system.
				d[i] = x[i + 1] - x[i];
				w[i + 1] = (y[i + 1] - y[i]) / d[i];
			}

			// 3点からなる連立1次方程式を解いて、スプライン係数を順次求める
			z[1] = w[2] - w[1] - d[0] * z[0];
			// z[1] is computed above while w[1] still holds a slope; only after that is w[1]
			// overwritten with the first diagonal entry 2(x[2]-x[0]).
			w[1] = 2 * (x[2] - x[0]);
			// Forward elimination: each step reads w[i+2] and w[i+1] as slopes before w[i+1] is
			// replaced by its eliminated diagonal value, so the statement order must stay as it
			// is.
			for (int i = 1; i < x.Length - 2; ++i)
			{
				var n = d[i] / w[i];
				z[i + 1] = w[i + 2] - w[i + 1] - z[i] * n;
				w[i + 1] = 2 * (x[i + 2] - x[i]) - d[i] * n;
			}

			//終端条件s''(x(n)) = 0により、sd(n-1) = 0を代入
			z[x.Length - 2] -= d[x.Length - 2] * z[x.Length - 1];

			// Back substitution from the second-to-last point down to index 1, leaving the fixed
			// end values untouched.
			for (int i = x.Length - 2; i > 0; --i)
			{
				z[i] = (z[i] - d[i] * z[i + 1]) / w[i];
			}
		}

		/// <summary>
		/// Evaluates the curve at t, normally in 0..1, using the p, a and b tables that
		/// MakeSplineTable2 built for the same x and y; results go out through px and py.
		/// </summary>
		public static void Spline2(double t, ref double px, ref double py, double[] x, double[] y, double[] p, double[] a, double[] b)
		{
			px = Spline(t, p, x, a);
			py = Spline(t, p, y, b);
		}

		/// <summary>
		/// 3次スプライン補間
		/// 定義域外の時は、近傍のスプラインの多項式を利用して計算する
		/// </summary>
		/// <param name="t"></param>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <param name="z"></param>
		/// <returns></returns>
		public static double Spline(double t, double[] x, double[] y, double[] z)
		{
			int lower_limit = 0;
			int upper_limit = x.Length - 1;

			// Binary search for the first knot with x >= t. With x = {0, 1, 2}, t = 1.5 ends at
			// index 2 and t = 1 ends at index 1.
			while (lower_limit < upper_limit)
			{
				int i = (lower_limit + upper_limit) / 2;
				if (x[i] < t)
				{
					lower_limit = i + 1;
				}
				else
				{
					upper_limit = i;
				}
			}
			// Stepping back one gives the interval start, so t = 1.5 uses [1, 2] and t = 1 uses
			// [0, 1]. t below x[0] stays on the first interval and t above the last knot lands on
			// the last one, extrapolating its cubic.
			if (lower_limit > 0)
			{
				--lower_limit;
			}

			double h = x[lower_limit + 1] - x[lower_limit];
			var u = t - x[lower_limit];
			// Horner form of y0 + u*((y1-y0)/h - (2*z0 + z1)*h) + 3*z0*u^2 + (z1-z0)/h*u^3; at u =
			// h it equals y1, so neighbouring segments join at the knots.
			return (((z[lower_limit + 1] - z[lower_limit]) * u / h + z[lower_limit] * 3.0) * u + ((y[lower_limit + 1] - y[lower_limit]) / h - (z[lower_limit] * 2.0 + z[lower_limit + 1]) * h)) * u + y[lower_limit];
		}

		/// <summary>
		/// ウィンドウクラス名を得る
		/// </summary>
		/// <param name="hWnd"></param>
		/// <returns></returns>
		public static string GetWindowClassName(IntPtr hWnd)
		{
			// Class names longer than the 511 characters the buffer holds are truncated; a failed
			// call leaves an empty string.
			StringBuilder sb = new StringBuilder(512);
			Win32Imports.GetClassName(hWnd, sb, sb.Capacity);
			return sb.ToString();
		}

		/// <summary>
		/// ウィンドウテキストを得る
		/// </summary>
		/// <param name="hWnd"></param>
		/// <returns></returns>
		public static string GetWindowText(IntPtr hWnd)
		{
			StringBuilder sb = new StringBuilder(512);
			// Uses the same 512-character buffer as GetWindowClassName, so longer titles come back
			// truncated.
			Win32Imports.GetWindowText(hWnd, sb, sb.Capacity);
			return sb.ToString();
		}

		public static void SaveImage(string path, BitmapSource image, double ratio, double quality)
		{
			string ext = Path.GetExtension(path);
			BitmapEncoder encoder = null;
			// The extension match ignores case; anything other than png, jpg/jpeg or gif,
			// including no extension, is saved as BMP.
			if (String.Compare(".png", ext, StringComparison.CurrentCultureIgnoreCase) == 0)
			{
				encoder = new PngBitmapEncoder();
			}
			else if (String.Compare(ext, ".jpg", StringComparison.CurrentCultureIgnoreCase) == 0 ||
				String.Compare(ext, ".jpeg", StringComparison.CurrentCultureIgnoreCase) == 0)
			{
				// quality is a fraction in 0..1, so 0.85 becomes QualityLevel 85; WPF accepts only
				// 1..100, and values outside that range throw.
				encoder = new JpegBitmapEncoder { QualityLevel = (int)(quality * 100) };
			}
			else if (String.Compare(ext, ".gif", StringComparison.CurrentCultureIgnoreCase) == 0)
			{
				encoder = new GifBitmapEncoder();
			}
			else
			{
				encoder = new BmpBitmapEncoder();
			}

			// ratio scales both axes before encoding, e.g. 0.5 turns 800x600 into 400x300; 1.0
			// skips the transform.
			if (ratio != 1.0)
			{
				TransformedBitmap timage = new TransformedBitmap();
				timage.BeginInit();
				timage.Source = image;
				timage.Transform = new ScaleTransform(ratio, ratio);
				timage.EndInit();
				image = timage;
			}

			encoder.Frames.Add(BitmapFrame.Create(image));
			// FileMode.Create overwrites an existing file; encoder and file errors are not caught
			// and reach the caller.
			using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				encoder.Save(stream);
			}
		}
	}
}
