using System;
using System.Xml.Serialization;

/// <summary>
/// What a key of a channel sets: a value fixed in the data or read from the shot's actors,
/// optionally at one of their dummies. Keep operations refresh their value on each update.
/// </summary>
[Serializable]
public abstract class ChannelOperation
{
	#region Properties

	[XmlAttribute]
	public string Dummy { get; set; }

	#endregion

	#region Methods

	public virtual object GetCurrentValue()
	{
		return null;
	}

	public virtual void Load(IShot shot)
	{
	}

	public virtual void Update()
	{
	}

	#endregion
}
