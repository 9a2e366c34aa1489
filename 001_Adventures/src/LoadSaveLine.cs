/*
 * Shows one saved game as a line of the load menu. Assigning GameSaveDescriptor fills the title,
 * the localized session type and the date. A serial that differs from the running application's
 * marks the line as deprecated, with a warning symbol, a tooltip and a different colour. Init
 * wires the line's toggle and button to named callbacks on a client object.
 */
using System;
using UnityEngine;

/// <summary>
/// Class representing a line of the load game menu in the multiplayer game.
/// </summary>
public class LoadSaveLine : MonoBehaviour
{
	#region Fields
	public AGEcontrol Title;
	public AGEcontrol Type;
	public AGEcontrol Date;
	public AGEcontrol WarningSymbol;
	public AGEcontrol CloudSymbol;
	public AGEcontrolToggle Toggle;
	public AGEcontrolButton Button;
	public Color ESBlue;
	public Color FileDeprecatedColor;

	private GameSaveDescriptor gameSaveDescriptor;
	#endregion

	#region Properties
	/// <summary>
	/// Set only from the descriptor setter; a null descriptor leaves the previous value here.
	/// </summary>
	public DateTime DateTime { get; private set; }

	public GameSaveDescriptor GameSaveDescriptor
	{
		get { return this.gameSaveDescriptor; }
		set
		{
			// Reassigning the same descriptor reference does nothing. A new descriptor with
			// identical data still redraws.
			if (this.gameSaveDescriptor != value)
			{
				this.gameSaveDescriptor = value;

				if (this.gameSaveDescriptor != null)
				{
					this.Title.Text = this.gameSaveDescriptor.Title;
					// The key is built from the session mode's enum name, e.g. mode Foo gives
					// "%SessionTypeFooLowerCase".
					this.Type.Text = AGEcontrol.Localiser.LocalizeString("%SessionType" + this.gameSaveDescriptor.SessionMode.ToString() + "LowerCase");

					this.DateTime = this.gameSaveDescriptor.DateTime;
					// "g" is the general short date and short time pattern of the current culture.
					this.Date.Text = this.gameSaveDescriptor.DateTime.ToString("g");

					// Check deprecation of the file to display a warning
					if (this.gameSaveDescriptor.Version.Serial != Application.Version.Serial)
					{
						this.WarningSymbol.Visible = true;
						this.Toggle.Tooltip = "General:RequestLoadGameDeprecated";
						this.Title.LocalColor = this.FileDeprecatedColor;
						this.Type.LocalColor = this.FileDeprecatedColor;
						this.Date.LocalColor = this.FileDeprecatedColor;
					}
					else
					{
						this.WarningSymbol.Visible = false;
						this.Toggle.Tooltip = string.Empty;
						this.Title.LocalColor = this.ESBlue;
						this.Type.LocalColor = this.ESBlue;
						this.Date.LocalColor = this.ESBlue;
					}

					// Show the cloud symbol when Steam Cloud saving is enabled
					if (Application.Registry.GetValue<bool>(GameManager.RE_SteamCloud, false))
					{
						this.CloudSymbol.Visible = true;
					}
					else
					{
						this.CloudSymbol.Visible = false;
					}
				}
				else
				{
					// Only the texts are cleared; symbol visibility, colours and tooltip keep
					// their last values.
					this.Title.Text = string.Empty;
					this.Type.Text = string.Empty;
					this.Date.Text = string.Empty;
				}
			}
		}
	}

	public IComparable Comparable { get; set; }
	#endregion

	#region Methods
	public void Init(GameObject client)
	{
		// connect the callbacks of inner AGE controls
		Toggle.OnSwitchMethod = "OnSwitchLineCB";
		Toggle.OnSwitchObject = client;
		// Double-clicking either the toggle or the button reaches the same client method.
		Toggle.OnDoubleClickMethod = "OnDoubleClickLineCB";
		Toggle.OnDoubleClickObject = client;
		Button.OnActivateMethod = "OnSelectLineCB";
		Button.OnActivateObject = client;
		Button.OnDoubleClickMethod = "OnDoubleClickLineCB";
		Button.OnDoubleClickObject = client;
	}
	#endregion
}
