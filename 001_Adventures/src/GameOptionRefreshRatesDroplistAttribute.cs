/*
 * Offers as droplist items the distinct refresh rates of all display modes Unity reports, in
 * first-seen order. They are gathered once in the static constructor, and assigning Items has no
 * effect.
 */
using System;
using System.Collections.Generic;

public class GameOptionRefreshRatesDroplistAttribute : GameOptionDroplistAttribute
{
	private static string[] refreshRates;
	
	public GameOptionRefreshRatesDroplistAttribute(string title)
	: base(title, null)
	{
	}
	
	static GameOptionRefreshRatesDroplistAttribute()
	{
		List<string> rates = new List<string>();
		foreach (UnityEngine.Resolution resolution in UnityEngine.Screen.resolutions) {
			string r = string.Format("{0}", resolution.refreshRate);
			if (!rates.Contains(r)) {
				rates.Add(r);
			}
		}
		
		refreshRates = rates.ToArray();
	}
	
	public override string[] Items 
	{
		get { return refreshRates; }
		set {}
	}
}
