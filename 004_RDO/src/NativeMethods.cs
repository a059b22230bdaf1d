using System;
using System.Runtime.InteropServices;
public static class NativeMethods {
	[DllImport("user32", EntryPoint = "RegisterWindowMessage")]
	public static extern int RegisterWindowMessage(string p0);
	[DllImport("user32", EntryPoint = "PostMessage")]
	public static extern bool PostMessage(IntPtr p0, int p1, IntPtr p2, IntPtr p3);
	[DllImport("user32.dll", EntryPoint = "ShowWindow")]
	public static extern bool ShowWindow(IntPtr p0, int p1);
	[DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
	public static extern bool SetForegroundWindow(IntPtr p0);
	public static int RegisterFormattedMessage(string format, object[] args) {
		string message = $"{string.Format(format, args)}";
		return NativeMethods.RegisterWindowMessage(message);
	}
	public static void ActivateWindow(IntPtr hwnd) {
		NativeMethods.ShowWindow(hwnd, 5);
		NativeMethods.SetForegroundWindow(hwnd);
	}
}
