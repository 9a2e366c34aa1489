using UnityEngine;

/// <summary>
/// Base class for AGE text localisation processes.
/// </summary>
public class AGElocaliser
{	
	public virtual void LocalizeString(string key, out string text)
	{
		text = key;
	}
}
/// <summary>
/// Base class for AGE text localisation processes.
/// </summary>
public class AGElocalizer
{	
	public AGElocalizer() {
		
	}
	
	/// <summary>
	/// Localizes a string; returns the key unchanged unless overridden.
	/// </summary>
	public virtual void LocalizeString(string key, out string text)
	{
		text = key;
	}
	
	/// <summary>
	/// Localizes a string; returns the key unchanged unless overridden.
	/// </summary>
	public virtual string LocalizeString(string key) {
		return key;
	}
	
	/// <summary>
	/// The default ignores the key and returns the fallback text.
	/// </summary>
	public virtual string LocalizeStringDefaults(string key, string defaults) {
		
		return defaults;
	}
}
