/*
 * Declares the Win32 functions, structures and constants called through P/Invoke: window style and
 * placement, finding and identifying windows, WM_COPYDATA, synthesized mouse and keyboard input,
 * loading icons from modules, and adjusting token privileges to shut down or suspend the machine.
 * Struct layouts follow the native definitions so the marshaller can pass them directly.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Bririvia.Keyboard.Common
{
	/// <summary>
	/// GetWindowLong / SetWindowLong で読み書きする値の位置。
	/// </summary>
	public enum GetWindowLongFields
	{
		/// <summary>
		/// Negative index that makes GetWindowLong and SetWindowLong reach the extended style
		/// instead of a window field.
		/// </summary>
		GWL_EXSTYLE = -20,
	}

	/// <summary>
	/// 拡張ウィンドウスタイル。
	/// </summary>
	[Flags]
	public enum ExtendedWindowStyles
	{
		/// <summary>
		/// Extended style for a window that does not become the foreground window when clicked.
		/// </summary>
		WS_EX_NOACTIVATE = 0x08000000,
	}

	/// <summary>
	/// Win32 API の宣言。
	/// </summary>
	public static class Win32Imports
	{
		/// <summary>
		/// Passed as hWndInsertAfter to SetWindowPos to place a window above all non-topmost
		/// windows; EyeGazeClient passes it to the indicator for the gaze trail.
		/// </summary>
		public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

		#region ウィンドウ

		/// <summary>
		/// These read and write 32-bit values, so style flags must fit in an int.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

		[DllImport("user32.dll")]
		public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

		/// <summary>
		/// Passed by value to WindowFromPoint; coordinates are in screen pixels.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct POINT
		{
			public int X;
			public int Y;
		}

		/// <summary>
		/// Returns the handle of the window under a screen point, which GetClassName and
		/// GetWindowText can then identify.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern IntPtr WindowFromPoint(POINT point);

		public const int WM_COPYDATA = 0x004A;

		/// <summary>
		/// WM_COPYDATA の lParam が指すデータ。
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct COPYDATASTRUCT
		{
			/// <summary>
			/// MainWindow ignores this field and reads only the byte count and pointer.
			/// </summary>
			public IntPtr dwData;
			/// <summary>
			/// A byte count, not a character count: MainWindow halves it to get UTF-16 characters.
			/// </summary>
			public int cbData;
			public IntPtr lpData;
		}

		/// <summary>
		/// nMaxCount is the StringBuilder capacity in characters, including the terminator.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

		#endregion

		#region 入力

		/// <summary>
		/// Selects which member of INPUTUNION SendInput reads.
		/// </summary>
		public enum INPUTTYPE : uint
		{
			INPUT_MOUSE = 0,
			INPUT_KEYBOARD = 1,
		}

		[Flags]
		public enum MOUSEEVENTF : uint
		{
			MOUSEEVENTF_MOVE = 0x0001,
			MOUSEEVENTF_LEFTDOWN = 0x0002,
			MOUSEEVENTF_LEFTUP = 0x0004,
			MOUSEEVENTF_RIGHTDOWN = 0x0008,
			MOUSEEVENTF_RIGHTUP = 0x0010,
			/// <summary>
			/// With WHEEL, mouseData carries the signed wheel delta.
			/// </summary>
			MOUSEEVENTF_WHEEL = 0x0800,
			MOUSEEVENTF_MOVE_NOCOALESCE = 0x2000,
			/// <summary>
			/// With ABSOLUTE, dx and dy are normalized coordinates from 0 to 65535 across the
			/// screen instead of relative motion.
			/// </summary>
			MOUSEEVENTF_ABSOLUTE = 0x8000,
		}

		[Flags]
		public enum KEYEVENTF : uint
		{
			KEYEVENTF_EXTENDEDKEY = 0x0001,
			KEYEVENTF_KEYUP = 0x0002,
			/// <summary>
			/// With SCANCODE, wScan is used and wVk ignored.
			/// </summary>
			KEYEVENTF_SCANCODE = 0x0008,
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct MOUSEINPUT
		{
			public int dx;
			public int dy;
			public uint mouseData;
			public MOUSEEVENTF dwFlags;
			public uint time;
			/// <summary>
			/// IntPtr keeps the struct size right for both 32-bit and 64-bit processes.
			/// </summary>
			public IntPtr dwExtraInfo;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct KEYBDINPUT
		{
			public ushort wVk;
			public ushort wScan;
			/// <summary>
			/// Takes KEYEVENTF values as a plain uint.
			/// </summary>
			public uint dwFlags;
			public uint time;
			public IntPtr dwExtraInfo;
		}

		/// <summary>
		/// INPUT の共用体部分。
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		public struct INPUTUNION
		{
			/// <summary>
			/// Both members start at offset 0, so the struct takes the size of the larger
			/// MOUSEINPUT, like the native union.
			/// </summary>
			[FieldOffset(0)]
			public MOUSEINPUT mi;
			[FieldOffset(0)]
			public KEYBDINPUT ki;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct INPUT
		{
			public INPUTTYPE type;
			public INPUTUNION input;
		}

		/// <summary>
		/// Returns the number of events inserted; cbSize must be Marshal.SizeOf of INPUT, and
		/// SetLastError lets a shortfall be explained via Marshal.GetLastWin32Error.
		/// </summary>
		[DllImport("user32.dll", SetLastError = true)]
		public static extern uint SendInput(int nInputs, INPUT[] pInputs, int cbSize);

		[DllImport("user32.dll")]
		public static extern IntPtr GetMessageExtraInfo();

		/// <summary>
		/// Converts between virtual-key codes and scan codes, the direction chosen by uMapType.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern uint MapVirtualKey(uint uCode, uint uMapType);

		/// <summary>
		/// Fills a 256-byte array with the state of every virtual key.
		/// </summary>
		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetKeyboardState(byte[] lpKeyState);

		#endregion

		#region アイコンとリソース

		public enum ImageTypes : uint
		{
			IMAGE_ICON = 1,
		}

		[Flags]
		public enum LoadImageFlags : uint
		{
			LR_DEFAULTCOLOR = 0x0000,
			/// <summary>
			/// With LR_LOADFROMFILE, the name is a file path instead of a resource in hinst.
			/// </summary>
			LR_LOADFROMFILE = 0x0010,
		}

		/// <summary>
		/// リソースの種類。MAKEINTRESOURCE の値なので、ポインタの大きさで渡す。
		/// </summary>
		public static class ResourceTypes
		{
			public static readonly IntPtr RT_GROUP_ICON = new IntPtr(14);
		}

		/// <summary>
		/// EnumResourceNames のコールバックに渡す、取得するアイコンの番号と結果。
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct GetIconData
		{
			public int IconIndex;
			public int EnumeratedCount;
			public IntPtr Icon;
		}

		/// <summary>
		/// The ref GetIconData carries state across callbacks; returning false stops the
		/// enumeration.
		/// </summary>
		public delegate bool EnumResNameProc(IntPtr hModule, IntPtr lpszType, IntPtr lpszName, ref GetIconData lParam);

		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool EnumResourceNames(IntPtr hModule, IntPtr lpszType, EnumResNameProc lpEnumFunc, ref GetIconData lParam);

		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

		/// <summary>
		/// Each module from LoadLibraryEx must be released with FreeLibrary once its resources are
		/// read.
		/// </summary>
		[DllImport("kernel32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool FreeLibrary(IntPtr hModule);

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr LoadImage(IntPtr hinst, string lpszName, ImageTypes uType, int cxDesired, int cyDesired, LoadImageFlags fuLoad);

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr LoadImage(IntPtr hinst, IntPtr lpszName, ImageTypes uType, int cxDesired, int cyDesired, LoadImageFlags fuLoad);

		[DllImport("shell32.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr ExtractAssociatedIcon(IntPtr hInst, string lpIconPath, out ushort lpiIcon);

		/// <summary>
		/// Icon handles are native resources and need DestroyIcon when no longer used.
		/// </summary>
		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool DestroyIcon(IntPtr hIcon);

		#endregion

		#region 特権とシャットダウン

		[Flags]
		public enum TokenAccessFlags
		{
			TOKEN_QUERY = 0x0008,
			TOKEN_ADJUST_PRIVILEGES = 0x0020,
		}

		public enum PrivilegeFlags
		{
			SE_PRIVILEGE_ENABLED = 0x0002,
		}

		[Flags]
		public enum ExitWindowsFlags : uint
		{
			REBOOT = 0x0002,
			/// <summary>
			/// FORCE closes applications without asking them; it is combined with REBOOT or
			/// POWEROFF.
			/// </summary>
			FORCE = 0x0004,
			POWEROFF = 0x0008,
			HYBRID_SHUTDOWN = 0x00400000,
		}

		/// <summary>
		/// Pack = 4 matches the native layout, where the 64-bit LUID sits without padding, giving
		/// 12 bytes in all.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		public struct LUID_AND_ATTRIBUTES
		{
			public long Luid;
			public int Attributes;
		}

		/// <summary>
		/// Holds one privilege inline, matching the native variable-length array when
		/// PrivilegeCount is 1.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		public struct TOKEN_PRIVILEGES
		{
			public int PrivilegeCount;
			public LUID_AND_ATTRIBUTES Privileges;
		}

		/// <summary>
		/// The token opened here must be released with CloseHandle.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool OpenProcessToken(IntPtr ProcessHandle, int DesiredAccess, ref IntPtr TokenHandle);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool CloseHandle(IntPtr hObject);

		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, ref long lpLuid);

		/// <summary>
		/// Can succeed without assigning every privilege, so GetLastWin32Error must be checked as
		/// well.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool AdjustTokenPrivileges(IntPtr TokenHandle, bool DisableAllPrivileges, ref TOKEN_PRIVILEGES NewState, int BufferLength, IntPtr PreviousState, IntPtr ReturnLength);

		/// <summary>
		/// Shutting down or rebooting requires the shutdown privilege enabled in the process token
		/// first.
		/// </summary>
		[DllImport("user32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool ExitWindowsEx(ExitWindowsFlags uFlags, uint dwReason);

		/// <summary>
		/// fSuspend true suspends; false hibernates.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SetSystemPowerState(bool fSuspend, bool fForce);

		#endregion
	}
}
