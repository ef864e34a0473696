using System;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;


namespace MitaLia
{
	class WindowForeground
	{
		[DllImport("user32.dll")]
		public static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern IntPtr GetForegroundWindow();

		[DllImport("user32.dll")]
		private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, int dwExtraInfo);

		private static int VK_LCONTROL = 0xA2;
		private static int EXTENDEDKEY = 1;
		private static int KEYUP = 2;

		/// <summary>
		/// Returns true only when the window was already in the foreground; otherwise it tries to
		/// raise it and returns false, whether or not that worked.
		/// </summary>
		public static bool BringToFront(Window winForm)
		{
			IntPtr foreWindow = GetForegroundWindow();
			IntPtr hWnd = new WindowInteropHelper(winForm).Handle;

			if (foreWindow == hWnd)
				return true;

			// Show comes before the state change and activation because a hidden window cannot be
			// activated.
			winForm.Show();
			// If the window is minimized, restore it first, using the WindowState.Normal value
			if (winForm.WindowState == WindowState.Minimized) winForm.WindowState = WindowState.Normal;

			winForm.Focus();
			winForm.Activate();

			// Sending a blank Ctrl event allows the Activate to work.  Very counter intuitive.
			keybd_event((byte)VK_LCONTROL, 0x45, (uint)EXTENDEDKEY, 0);
			keybd_event((byte)VK_LCONTROL, 0x45, (uint)(EXTENDEDKEY | KEYUP), 0);

			// The raw Win32 call runs after the synthetic key press, which counts as recent input
			// for this process and helps Windows accept the foreground change.
			SetForegroundWindow(hWnd);
			return false;
		
		}
	}
}
