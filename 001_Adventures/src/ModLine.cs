using System;

using UnityEngine;


/// <summary>
/// Class representing a line of the modification info menu in the multiplayer game.
/// </summary>
public class ModLine : MonoBehaviour
{
	#region Fields
	public AGEcontrol ModName;
	public AGEcontrol ModVersion;
	public AGEcontrol ModDate;
	public AGEcontrol ModAuthor;
	public AGEcontrolButton Selection;
	public AGEcontrolToggle Toggle;

	private Modification modification;
	#endregion

	#region Properties
	public Modification Modification
	{
		get
		{
			return this.modification;
		}
		set
		{
			// Null is ignored, so a line can never be cleared back to an empty modification, and
			// the texts are written only on change.
			if (this.modification != value && value != null)
			{
				// initialize the various portions of the line
				this.modification = value;
				this.ModName.Text = this.modification.Name;
				this.ModDate.Text = this.modification.ReleaseDate.ToShortDateString();
				this.ModVersion.Text = this.modification.Version.ToString();
				this.ModAuthor.Text = this.modification.Authors;
			}
		}
	}
	#endregion
}
