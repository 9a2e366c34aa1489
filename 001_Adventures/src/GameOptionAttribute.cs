using System;

/// <summary>
/// Marks a property as a game option shown in the options panels. Title names the localization
/// keys; a latent option is applied only on commit, in the order of Priority.
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public abstract class GameOptionAttribute : Attribute
{
	#region Constructors
	protected GameOptionAttribute(string title)
	{
		this.Title = title;
	}
	#endregion

	#region Properties
	public object Default { get; set; }

	public bool Latent { get; set; }

	public int Priority { get; set; }

	public string Title { get; private set; }
	#endregion
}
