/*
 * Offers as droplist items the display modes Unity reports, written as "WIDTHxHEIGHT (RATE)" to
 * match VideoOptionsManager.Resolution. The list is built once in the static constructor, and
 * assigning Items has no effect.
 */
using System;
using System.Collections.Generic;

public class GameOptionResolutionsDroplistAttribute : GameOptionDroplistAttribute
{
	private static string[] resolutions;
	
	public GameOptionResolutionsDroplistAttribute(string title)
	: base(title, null)
	{
	}
	
	static GameOptionResolutionsDroplistAttribute()
	{
		List<string> listResolution = new List<string>();
		foreach (UnityEngine.Resolution resolution in UnityEngine.Screen.resolutions) {
			string r = string.Format("{0}x{1} ({2})", resolution.width, resolution.height, resolution.refreshRate);
			Diagnostics.Log("[GameOptionResolutionsDroplistAttribute] enumerating resolution " + r + ",");
			
			// Modes narrower than 1024 or shorter than 768 are logged but left out: 1280x720 is
			// dropped because 720 < 768, while 1024x768 is kept. Duplicate strings appear once.
			if (resolution.width < 1024) {
				continue;
			}
			
			if (resolution.height < 768) {
				continue;
			}
			
			if (!listResolution.Contains(r)) {
				listResolution.Add(r);
			}
		}
		
		resolutions = listResolution.ToArray();
	}
	
	public override string[] Items 
	{
		get { return resolutions; }
		set {}
	}
}
