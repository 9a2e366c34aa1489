using UnityEngine;

/// <summary>
/// This type holds only the title and value boxes of one hero attribute row.
/// </summary>
public class HeroAttributeItem : _Behaviour
{
	#region Fields

	/// <summary>
	/// Box containing title of the hero attribute.
	/// </summary>
	public AGEcontrolBox		TitleBox;

	/// <summary>
	/// Box containing value of the hero attribute.
	/// </summary>
	public AGEcontrolBox		ValueBox;

	#endregion
}
