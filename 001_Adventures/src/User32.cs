// Stands in for the Windows user32 calls the cursor manager makes: there is no window here, so
// no window is found, no cursor file loads and setting a cursor does nothing.
using System;
using System.Runtime.InteropServices;

public static class User32
{
	public static IntPtr FindWindow(string className, string windowName)
	{
		return IntPtr.Zero;
	}

	public static IntPtr LoadCursorFromFile(string fileName)
	{
		return IntPtr.Zero;
	}

	public static uint SetClassLongPtr32(HandleRef windowHandle, int index, uint value)
	{
		return 0u;
	}

	public static IntPtr SetCursor(IntPtr cursorHandle)
	{
		return IntPtr.Zero;
	}
}
