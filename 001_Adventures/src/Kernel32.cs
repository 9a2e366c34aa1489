using System;
using System.Runtime.InteropServices;

/// <summary>
/// The native library loader, used to run a galaxy generator built as a native library.
/// </summary>
public static class Kernel32
{
	#region Methods

	[DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
	public static extern IntPtr LoadLibrary(string fileName);

	[DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
	public static extern IntPtr GetProcAddress(IntPtr module, string procedureName);

	#endregion
}
