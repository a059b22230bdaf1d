/*
 * Wraps user32 calls for window messaging and activation. A message name can be built with
 * string.Format before it is registered, and ActivateWindow shows a window and then brings it to
 * the foreground.
 */
using System;
using System.Runtime.InteropServices;
public static class NativeMethods {
	[DllImport("user32", EntryPoint = "RegisterWindowMessage")]
	public static extern int RegisterWindowMessage(string lpString);
	[DllImport("user32", EntryPoint = "PostMessage")]
	public static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);
	[DllImport("user32.dll", EntryPoint = "ShowWindow")]
	public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
	[DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
	public static extern bool SetForegroundWindow(IntPtr hWnd);
	public static int RegisterFormattedMessage(string format, object[] args) {
		return NativeMethods.RegisterWindowMessage(string.Format(format, args));
	}
	public static void ActivateWindow(IntPtr hwnd) {
		// Shows the window (command 5, SW_SHOW) before asking for foreground, so a hidden window
		// is made visible first.
		NativeMethods.ShowWindow(hwnd, 5);
		NativeMethods.SetForegroundWindow(hwnd);
	}
}
