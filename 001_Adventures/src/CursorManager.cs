/*
 * Swaps the game window's mouse cursor among Windows cursor files loaded through User32 calls.
 * BindServices registers the ICursorService and finds the window by the application name. It then
 * loads every file in the cursors folder, keyed by file name without extension, lets files in the
 * modified folder replace entries of the same name, and finally selects the Default cursor.
 * ChangeCursor only switches to keys that are present in that table.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;

public class CursorManager : _Manager, IService, ICursorService
{
	public static StaticString Default = new StaticString("Default");
	
	private HandleRef windowHandle;
	private StaticString currentCursor = StaticString.Empty;
	private Dictionary<StaticString, IntPtr> windowCursorsHandles = new Dictionary<StaticString, IntPtr>();
	public string CursorsFolder = "Public/Cursors";
	
	public CursorManager()
	: base()
	{
		Name = new StaticString("CursorManager");
	}
	
	/// <summary>
	/// Sets the cursor both as the window's class cursor and as the current cursor, and records the
	/// key so that repeat calls with the same key return early. Unknown keys are ignored and leave
	/// the current cursor unchanged.
	/// </summary>
	public void ChangeCursor(StaticString cursorKey)
	{
		if (cursorKey == currentCursor) {
			return;
		}
	
		IntPtr cursorHandle;
		if (windowCursorsHandles.TryGetValue(cursorKey, out cursorHandle)) {
			User32.SetClassLongPtr32(windowHandle, -12, (uint)(int)cursorHandle);
			User32.SetCursor(cursorHandle);
			UnityEngine.Screen.showCursor = true;
			currentCursor = cursorKey;
		}
	}
	
	protected override IEnumerator BindServices()
	{
		_Services.AddService<ICursorService>(this);
	
		IntPtr windowHandle = User32.FindWindow(null, Application.Name);
		this.windowHandle = new HandleRef(this, windowHandle);
		
		if (string.IsNullOrEmpty(CursorsFolder)) {
			CursorsFolder = "Public/Cursors";
		}
		
		string baseFolder = Application.Path.GetFullPath(CursorsFolder);
		
		// Each base file becomes an entry keyed by its name alone, whatever handle it loads to;
		// for example, Public/Cursors/Default.cur becomes key Default.
		string[] filePaths = Directory.GetFiles(baseFolder);
		for (int i = 0; i < filePaths.Length; i++) {
			string fileName = Path.GetFileNameWithoutExtension(filePaths[i]);
			IntPtr cursorHandle = User32.LoadCursorFromFile(filePaths[i]);
			windowCursorsHandles.Add(new StaticString(fileName), cursorHandle);
		}
		
		string modifiedFolder = Application.Path.GetFullModifiedPath(CursorsFolder);
		// Overrides apply only from a modified folder that differs from the base folder and
		// exists, and only when the file loads to a non-zero handle. Such a file replaces the base
		// entry of the same name or adds a new one.
		if (modifiedFolder != baseFolder && Directory.Exists(modifiedFolder)) {
			filePaths = Directory.GetFiles(modifiedFolder);
			for (int i = 0; i < filePaths.Length; i++) {
				string fileName = Path.GetFileNameWithoutExtension(filePaths[i]);
				IntPtr cursorHandle = User32.LoadCursorFromFile(filePaths[i]);
				if (IntPtr.Zero != cursorHandle) {
					windowCursorsHandles.Remove(new StaticString(fileName));
					windowCursorsHandles.Add(new StaticString(fileName), cursorHandle);
				}
			}
		}
		
		ChangeCursor(Default);
	
		yield return null;
	}
	
	/// <summary>
	/// Drops the window handle and the cursor table on exit.
	/// </summary>
	private void OnApplicationQuit()
	{
		windowHandle = default(HandleRef);
		windowCursorsHandles.Clear();
	}
	
	bool IService.Ready { get { return base.Ready; } }
}
