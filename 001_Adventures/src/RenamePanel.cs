/*
 * Lets the player rename a fleet or a star system through a modal text field. RequestRenameFleet
 * or RequestRenameSystem records the target and clears the other one, sets the length limit and
 * allowed characters, shows the panel through RequestRename, then validates the starting text.
 * Each edit reruns the matching check, which tidies spaces and rejects empty names or names
 * already in use, compared without case. The confirm button is enabled only while the name is
 * valid. Confirming issues an uppercased rename order through the owning empire; cancelling only
 * hides the panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;	// Stack<>, List<>.
using System.Collections.ObjectModel;
using UnityEngine;
using static AGEcontrol;

public class RenamePanel : _ModalPanel 
{
	static public RenamePanel Instance;
	
	/// <summary>
	/// Maximum text lengths applied to the field for star system and fleet names.
	/// </summary>
	public const int	MaxStarSystemChars = 10;
	public const int	MaxFleetChars = 10;
	
	// =================================================
	// Controls
	// =================================================
	
	public AGEcontrol Message;
	public AGEcontrolTextField TextField;
	public AGEcontrolButton Button1;
	public AGEcontrolButton Button2;
	public AGEcontrol Button1Image;
	public AGEcontrol Button2Image;

	// ================================
	// AGEcontrol : Properties
	// ================================
	
	public Fleet CurrentFleet { get; private set; }
	
	public StarSystem CurrentSystem { get; private set; }
	
	/// <summary>
	/// Result of the latest validity check; OnValidateCB confirms only when this is true.
	/// </summary>
	bool	validText = false;
	/// <summary>
	/// Holds the name of the last fleet compared in CheckFleetNameValidity.
	/// </summary>
	string	previousName = string.Empty;
	
	// ================================
	// AGEcontrol : Methods
	// ================================

	public static void ClearSpaces(AGEcontrolTextField textField)
	{
		if (null == textField)
		{
			return;
		}
		
		if (string.IsNullOrEmpty(textField.Text))
		{
			return;
		}
		
		while (textField.Text.Length > 0 && textField.Text[0] == ' ')
		{
			textField.Text = textField.Text.Remove(0, 1);
		}
		
		// Each Replace only halves a long run, so the loop repeats until no double space remains.
		while (textField.Text.Contains("  "))
		{
			textField.Text = textField.Text.Replace("  ", " ");
		}
		
		textField.ComputeCursor();
	}
	
	// =================================================
	// _ModalPanel Implementation
	// =================================================
	public override void Hide(bool instant)
	{
		base.Hide(instant);
	}

	// =================================================
	// AGEcontrol : Display
	// =================================================	
		
	public override void Load()
	{
		base.Load();
		
		Instance = this;
	}
	
	// -------------------------------------------------
	// Reaction
	// -------------------------------------------------
	public void RequestRenameFleet(Fleet fleet)
	{
		CurrentFleet = fleet;
		CurrentSystem = null;
		TextField.TextMaxLength = MaxFleetChars;
		// The current name is the starting text, so an unchanged name passes validation without a
		// search.
		TextField.Text = fleet.Name;
		Localiser.LocalizeString("%ValidFleetChars",out TextField.ValidChars);

		RequestRename("%RenameFleetTitle", "%RequestOKTitle", "%RequestCancelTitle", AGEmanager.Instance.FindDynamicTexture("menuOKGreen", false), AGEmanager.Instance.FindDynamicTexture("menuCancel", false));
		
		// Runs after the panel is shown so the confirm button's enabled state and tooltip match
		// the starting text. CurrentFleet must be set first, because the check reads its name.
		CheckFleetNameValidity();
	}
	
	public void RequestRenameSystem(StarSystem starSystem)
	{
		CurrentFleet = null;
		CurrentSystem = starSystem;
		TextField.TextMaxLength = MaxStarSystemChars;
		TextField.Text = starSystem.LocalizedName;
		Localiser.LocalizeString("%ValidStarSystemChars",out TextField.ValidChars);

		RequestRename("%RenameStarSystemTitle", "%RequestOKTitle", "%RequestCancelTitle", AGEmanager.Instance.FindDynamicTexture("menuOKGreen", false), AGEmanager.Instance.FindDynamicTexture("menuCancel", false));
		
		CheckSystemNameValidity();
	}

	/// <summary>
	/// Each button is shown only when its text is non-empty; Button1 confirms and Button2 cancels.
	/// The message is a localization key, and focus moves to the text field once the panel is
	/// visible.
	/// </summary>
	public void RequestRename(string message, string button1Text, string button2Text, Texture2D button1Image, Texture2D button2Image)
	{
		Button1.Visible = false;
		Button2.Visible = false;
		
		if (!string.IsNullOrEmpty(button1Text))
		{
			Button1.Visible = true;
			Button1.Text = button1Text;
			Button1Image.Image = button1Image;
		}
		
		if (!string.IsNullOrEmpty(button2Text))
		{
			Button2.Visible = true;
			Button2.Text = button2Text;
			Button2Image.Image = button2Image;
		}
		
		Localiser.LocalizeString(message, out Message.Text);
		Message.ForceText(Message.Text, null);
		
		Show();
		
		TextField.GainFocus();
	}
	
	// -------------------------------------------------
	// Event Reaction:
	// -------------------------------------------------
	public void OnButton1CB(GameObject obj)
	{
		// The star system target is checked first. If the target's empire is null, no rename order
		// is sent, but the panel still closes.
		if (null != CurrentSystem)
		{
			if (null != CurrentSystem.Empire)
			{
				// The name is sent in upper case, while validation compares names without case.
				CurrentSystem.Empire.DepartmentOfTheInterior.OrderRenameStarSystem(CurrentSystem, TextField.Text.ToUpper());
			}
		}
		else if ((null != CurrentFleet) && (null != CurrentFleet.Empire))
		{
			CurrentFleet.Empire.DepartmentOfDefense.OrderRenameFleet(CurrentFleet, TextField.Text.ToUpper());
		}
		
		Hide(false);
	}
	 
	public void OnButton2CB(GameObject obj)
	{
		 Hide(false);
	}
	
	/// <summary>
	/// Reruns the check for whichever target is set; with neither set, nothing happens.
	/// </summary>
	public void OnChangeCB(GameObject obj)
	{
		if (null != CurrentSystem)
		{
			CheckSystemNameValidity();
		}
		else if (null != CurrentFleet)
		{
			CheckFleetNameValidity();
		}
	}
	
	public void OnValidateCB(GameObject obj)
	{
		if (true == validText)
		{
			OnButton1CB(Button1.gameObject);
		}
	}
	
	void CheckSystemNameValidity()
	{
		RenamePanel.ClearSpaces(TextField);
		
		validText = true;
		Button1.Tooltip = "General:RenameConfirmOK";
		if (string.IsNullOrEmpty(TextField.Text))
		{
			validText = false;
			Button1.Tooltip = "General:RenameConfirmEmpty";
		}
		else if (TextField.Text != CurrentSystem.LocalizedName)
		{	
			// A name left exactly unchanged is accepted without a search; any other name is
			// compared in upper case against every star system in the galaxy.
			StarSystem[] starSystems = _Services.GetService<IGameService>().Game.Galaxy.StarSystems;
			for (int i = 0; i < starSystems.Length; i++)
			{
				if (starSystems[i].LocalizedName.ToUpper() == TextField.Text.ToUpper())
				{
					validText = false;
					Button1.Tooltip = "General:RenameConfirmAlreadyUsed";
					break;
				}
			}
		}

		// Enables or disables confirm to match the result, with the tooltip key set above giving
		// the reason.
		Button1.Enable = validText;
	}
	
	void CheckFleetNameValidity()
	{
		RenamePanel.ClearSpaces(TextField);
		
		validText = true;
		Button1.Tooltip = "General:RenameConfirmOK";
		if (string.IsNullOrEmpty(TextField.Text))
		{
			validText = false;
			Button1.Tooltip = "General:RenameConfirmEmpty";
		}
		else if (TextField.Text != CurrentFleet.Name)
		{	
			// Only the local player's fleets are searched, and null entries are skipped.
			ReadOnlyCollection<Fleet> fleets = _Services.GetService<ISessionService>().LocalPlayer.Empire.DepartmentOfDefense.Fleets;
			
			for (int i = 0; i < fleets.Count; i++)
			{
				if (null == fleets[i])
				{
					continue;
				}
				
				previousName = fleets[i].Name;
				if (previousName.ToUpper() == TextField.Text.ToUpper())
				{
					validText = false;
					Button1.Tooltip = "General:RenameConfirmAlreadyUsed";
					break;
				}
			}
		}

		Button1.Enable = validText;
	}
}
