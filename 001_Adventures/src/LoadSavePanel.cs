/*
 * Lists the game saves in the save directory as pooled rows and lets the user save, load or delete
 * them. SetSaveMode switches between saving and loading. It sets the title, the proposed save name
 * and which buttons are visible. Show relists the saves, restores the cloud toggle from the
 * registry and sorts by date. The row callbacks track Selection, copy the picked title into the
 * text field and turn the Delete and Load buttons on or off. Double-clicks and pressing enter in
 * the field are passed on to the Save or Load button's activation message. The panel is the
 * table's comparer, and the sort header callbacks set each visible row's Comparable key before
 * sorting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// This class manages the loadsave panel.
/// </summary>
public class LoadSavePanel : _Panel, IComparer<AGEcontrol>
{
	/// <summary>
	/// Applied as the text field's maximum length in Load.
	/// </summary>
	public const int MaxSaveLength = 80;

	// Cached references
	public AGEcontrol Title;
	public AGEcontrolButton NameButton;
	public AGEcontrolButton TypeButton;
	public AGEcontrolButton DateButton;
	public AGEcontrolButton LoadButton;
	public AGEcontrolButton SaveButton;
	public AGEcontrolButton DeleteButton;
    public AGEcontrolToggle SteamCloudToggle;
	public AGEcontrolTextField SaveTitle;
	public AGEcontrol SaveLinesTable;
	public PauseMenuPanel PauseMenuPanel;
	public Transform LoadSaveLinePrefab;

	// Internals
	private UnityEngine.Object lastSortingHeader = null;
	private bool saveMode = true;
	/// <summary>
	/// When true, Compare uses the natural CompareTo order of Comparable; when false, it negates
	/// it.
	/// </summary>
	private bool descendingSorting = true;

    // Constructor & properties --------------------------------------------
    public bool SteamCloud { get; set; }

    /// <summary>
    /// Gets the selected entry in the loadsave panel.
    /// </summary>
    public LoadSaveLine Selection { get; private set; }

	#region Load -------------------------------------------------------------
	/// <summary>
	/// Call this method to set the panel to save mode or to load mode.
	/// </summary>
	/// <param name="mode">if true, the panel will be in save mode, otherwise it will be in load mode.</param>
	public void SetSaveMode(bool mode)
	{
		this.saveMode = mode;
		if (mode == true)
		{
			this.Title.Text = "%SaveGameTitle";
			this.Title.Tooltip = "General:GameMenuSaveGame";

            ISessionManagementService SessionManagement = _Services.GetService<ISessionManagementService>();
            Diagnostics.Assert(null != SessionManagement);
            Diagnostics.Assert(null != SessionManagement.Session);
            Diagnostics.Assert(null != SessionManagement.Session.LocalPlayer);
            Diagnostics.Assert(null != SessionManagement.Session.LocalPlayer.Faction);

            // With the default format and turn 12, the text becomes the faction name followed by "
            // - Turn 12". The localized faction name is used when a GUI datatable element exists,
            // the raw name otherwise.
            string title = global::AGEcontrol.Localiser.LocalizeStringDefaults("%SaveGameTitleFormat", "$Faction - Turn $Turn");
			string factionName = SessionManagement.Session.LocalPlayer.Faction.Name;
			if (SessionManagement.Session.LocalPlayer.Faction._GuiDatatableElement!=null)
			{
				factionName = SessionManagement.Session.LocalPlayer.Faction.LocalizedName;
			}
			title = title.Replace("$Faction",global::AGEcontrol.Localiser.LocalizeString(factionName));
            IGameManagementService management = _Services.GetService<IGameManagementService>();
            Diagnostics.Assert(null != management);
            Diagnostics.Assert(null != management.GameInfo);

			int turn = management.GameInfo.Turn;
			title = title.Replace("$Turn", turn.ToString());
			this.SaveTitle.Text = title;
        }
        else
        {
            this.Title.Text = "%LoadGameTitle";
			this.SaveTitle.Text = string.Empty;
			this.Title.Tooltip = "General:GameMenuLoadGame";
		}
		// Load and Delete start disabled until a line is picked; typing a title that matches a
		// line also enables Delete.
		this.LoadButton.Visible = !saveMode;
		this.LoadButton.Enable = false;
		this.SaveButton.Visible = saveMode;
		this.DeleteButton.Enable = false;
		this.SaveTitle.Enable = saveMode;
	}

	/// <summary>
	/// Load this panel.
	/// </summary>
	public override void Load()
	{
		base.Load();

		// Makes this panel the table's comparer, so every AGEformTable.Sort call goes through
		// Compare.
		this.SaveLinesTable.GetComponent<AGEformTable>().ChildrenComparer = this;

		this.SaveTitle.TextMaxLength = MaxSaveLength;
	}
	#endregion

	#region Show / Hide / Refresh cb -----------------------------------------
	public override void Show(params object[] parameters)
	{
		base.Show();

		// refresh available saves
		Refresh();

		// compute cursorPos
		this.SaveTitle.ComputeCursor();
		// The characters allowed in a save name come from the localisation table.
		global::AGEcontrol.Localiser.LocalizeString("%ValidSaveGameChars",out this.SaveTitle.ValidChars);

		this.SaveButton.Enable = !string.IsNullOrEmpty(this.SaveTitle.Text);
        // SortTableBy sees the same header already stored and flips the flag. So the first sort
        // after Show runs with descendingSorting false, the negated order.
        lastSortingHeader = DateButton.gameObject;
        descendingSorting = true;
        this.OnSortByDateCB(DateButton.gameObject);
        // The value is stored as an invariant-culture "True" or "False" string, and false is used
        // when no value exists.
        this.SteamCloudToggle.State = Application.Registry.GetValue<bool>(GameManager.RE_SteamCloud, false);
    }

    public override void Hide()
	{
		base.Hide();
		this.SaveTitle.LoseFocus();
	}

	public void Refresh()
	{
        // Rows are pooled: the table only grows, and rows past the number of saves are hidden
        // rather than destroyed.
        IGameManagementService gameManagementService = _Services.GetService<IGameManagementService>();
		List<GameSaveDescriptor> saveDescriptors = gameManagementService.ListGameSaveDescritors(gameManagementService.SaveGameDirectory);
		if (this.SaveLinesTable.GetChildrenControls().Count < saveDescriptors.Count)
		{
			// Example: with 3 rows and 5 saves, LoadSaveLine4 and LoadSaveLine5 are created; a
			// later listing of 2 saves hides rows 3 to 5.
			for (int i = this.SaveLinesTable.GetChildrenControls().Count; i < saveDescriptors.Count; i++)
			{
				Transform t = GameObject.Instantiate(this.LoadSaveLinePrefab) as Transform;
				t.parent = null;
				t.parent = this.SaveLinesTable.transform;
				t.name = "LoadSaveLine" + (i + 1);
				t.GetComponent<AGEcontrol>().Init();
				t.GetComponent<LoadSaveLine>().Init(this.gameObject);
			}
		}
		List<AGEcontrol> childrenControls = this.SaveLinesTable.GetChildrenControls();
		for (int i = 0; i < childrenControls.Count; i++)
		{
			if (i < saveDescriptors.Count)
			{
				LoadSaveLine line = childrenControls[i].GetComponent<LoadSaveLine>();
				line.GameSaveDescriptor = saveDescriptors[i];
				// Load mode uses a row's toggle and save mode its button; OnDoubleClickLineCB
				// relies on this split to tell the two modes apart.
				line.Toggle.Visible = !this.saveMode;
				// Every toggle starts off, so no row stays picked across refreshes.
				line.Toggle.State = false;
				line.Button.Visible = this.saveMode;

				childrenControls[i].Visible = true;
			}
			else
			{
				childrenControls[i].Visible = false;
			}
		}
		this.SaveButton.Enable = !string.IsNullOrEmpty(this.SaveTitle.Text);
    }
	#endregion
    
	#region Validate cb ------------------------------------------------------
    public void OnInputNameChangeCB(GameObject obj)
	{
        AGEcontrolTextField textField = obj.GetComponent<AGEcontrolTextField>();
        if (null != textField)
        {
            RenamePanel.ClearSpaces(textField);
        }
		this.SaveButton.Enable = !string.IsNullOrEmpty(textField.Text);
		this.DeleteButton.Enable = false;
		// Delete is enabled only when the typed text exactly equals a row's title; the loop stops
		// at the first match.
		for (int i=0 ; i<this.SaveLinesTable.GetChildrenControls().Count ;i++)
		{
			LoadSaveLine line = this.SaveLinesTable.GetChildrenControls()[i].GetComponent<LoadSaveLine>();
			if (line.Title.Text == textField.Text)
			{
				this.DeleteButton.Enable = true;
				break;
			}
		}
    }

    protected void OnSteamCloudSwitchCB(GameObject ob)
    {
        this.SteamCloud = this.SteamCloudToggle.State;
        Application.Registry.SetValue(GameManager.RE_SteamCloud, this.SteamCloud.ToString(CultureInfo.InvariantCulture));
        if (this.SteamCloudToggle.State)
            this.SteamCloudToggle.Tooltip = "General:SteamCloudEnabled";
        else
            this.SteamCloudToggle.Tooltip = "General:SteamCloud";
        // Saves are listed again after the switch so the table matches the current setting.
        this.Refresh();
    }

    public void OnInputNameValidateCB(GameObject obj)
	{
		//simulate the press of the button save is typing done.
		if (this.saveMode == true && this.SaveButton.Enable == true)
		{
			// With RequireReceiver, Unity logs an error if the target object has no method of that
			// name.
			this.SaveButton.OnActivateObject.SendMessage(this.SaveButton.OnActivateMethod, this.SaveButton.gameObject, SendMessageOptions.RequireReceiver);
		}
	}

	public void OnSelectLineCB(GameObject button)
	{
		// The clicked button must sit directly under a LoadSaveLine, whose title is copied into
		// the text field.
		this.Selection = button.transform.parent.GetComponent<LoadSaveLine>();
		this.DeleteButton.Enable = true;
		this.SaveTitle.Text = this.Selection.Title.Text;
		this.SaveTitle.LoseFocus();
	}
	
	public void OnSwitchLineCB(GameObject button)
	{
		this.Selection = button.transform.parent.GetComponent<LoadSaveLine>();
		//enable only this one
		AGEcontrol toggle = button.GetComponent<AGEcontrolToggle>();
		// Works like a radio group: only the toggle that was clicked stays on.
		for (int i = 0; i < this.SaveLinesTable.GetChildrenControls().Count; i++)
		{
			LoadSaveLine line = this.SaveLinesTable.GetChildrenControls()[i].GetComponent<LoadSaveLine>();
			line.Toggle.State = (toggle == line.Toggle);
		}
		
		this.SaveTitle.Text = this.Selection.Title.Text;
		this.SaveTitle.LoseFocus();
		this.DeleteButton.Enable = true;
		this.LoadButton.Enable = true;
	}

	public void OnDoubleClickLineCB(GameObject obj)
	{
		AGEcontrol toggle = obj.GetComponent<AGEcontrolToggle>();
		AGEcontrol button = obj.GetComponent<AGEcontrolButton>();
		// A row button means save mode and a row toggle means load mode, matching the visibility
		// set in Refresh. Each branch still checks saveMode before firing.
		if (button != null)
		{
			// Saving mode
			for (int i = 0; i < this.SaveLinesTable.GetChildrenControls().Count; i++)
			{
				LoadSaveLine line = this.SaveLinesTable.GetChildrenControls()[i].GetComponent<LoadSaveLine>();
				if (button == line.Button)
				{	
					if (this.saveMode == true)
					{
						// this is a line button and we are in save mode : save
						this.SaveButton.OnActivateObject.SendMessage(this.SaveButton.OnActivateMethod, this.SaveButton.gameObject);
					}
				}
			}
		}
		else if (toggle != null)
		{
			// Loading mode
			for (int i = 0; i < this.SaveLinesTable.GetChildrenControls().Count; i++)
			{
				LoadSaveLine line = this.SaveLinesTable.GetChildrenControls()[i].GetComponent<LoadSaveLine>();
				if (toggle == line.Toggle)
				{	
					if (this.saveMode == false)
					{
						// this is a line toggle and we are in load mode : load
						this.LoadButton.OnActivateObject.SendMessage(this.LoadButton.OnActivateMethod, this.LoadButton.gameObject);
					}
				}
			}
		}
	}

	//-------------------------------------------------------------------------
	// sorting
	//-------------------------------------------------------------------------
	public int Compare(AGEcontrol x, AGEcontrol y)
	{
		LoadSaveLine line1 = x.GetComponent<LoadSaveLine>();
		LoadSaveLine line2 = y.GetComponent<LoadSaveLine>();
		// Missing or hidden lines compare as smaller, so they gather at one end. When neither line
		// is usable, they compare as equal.
		if (line1 == null || x.Visible == false)
		{
			return (line2 == null || y.Visible == false) ? 0 : -1;
		}
		if (line2 == null || y.Visible == false)
		{
			return 1;
		}

        // Rows with different version serials are ordered by serial, higher serial first, whatever
        // the sort direction; Comparable decides only within one serial.
        if (null != line1.GameSaveDescriptor && null != line2.GameSaveDescriptor
         && line1.GameSaveDescriptor.Version.Serial != line2.GameSaveDescriptor.Version.Serial)
        {
            return -1 * line1.GameSaveDescriptor.Version.Serial.CompareTo(line2.GameSaveDescriptor.Version.Serial);
        }

		// Example: if line1's key is smaller, CompareTo is negative, so line1 sorts first when the
		// flag is true and after line2 when it is false.
		if (this.descendingSorting)
		{
			return line1.Comparable.CompareTo(line2.Comparable);
		}
		else
		{
			return -1 * line1.Comparable.CompareTo(line2.Comparable);
		}
	}

	private void SortTableBy(GameObject sender)
	{
		if (this.lastSortingHeader == sender)
		{
			this.descendingSorting = !this.descendingSorting;
		}
		else
		{
			this.descendingSorting = true;
			this.lastSortingHeader = sender;
		}

		// The table's Sort calls back into Compare for each pair it orders.
		this.SaveLinesTable.GetComponent<AGEformTable>().Sort();
	}

	private void OnSortByNameCB(GameObject sender)
	{
		// Only visible rows get a new key; hidden rows are placed by Compare's visibility check
		// without their Comparable being read.
		for (int i = 0; i < this.SaveLinesTable.GetChildrenControls().Count; i++)
		{
			if (this.SaveLinesTable.GetChildrenControls()[i].Visible == true)
			{
				LoadSaveLine line = this.SaveLinesTable.GetChildrenControls()[i].GetComponent<LoadSaveLine>();
				line.Comparable = line.Title.Text;
			}
		}
		this.SortTableBy(sender);
	}

	private void OnSortByTypeCB(GameObject sender)
	{
		for (int i = 0; i < this.SaveLinesTable.GetChildrenControls().Count; i++)
		{
			if (this.SaveLinesTable.GetChildrenControls()[i].Visible == true)
			{
				LoadSaveLine line = this.SaveLinesTable.GetChildrenControls()[i].GetComponent<LoadSaveLine>();
				line.Comparable = line.Type.Text;
			}
		}
		this.SortTableBy(sender);
	}

	private void OnSortByDateCB(GameObject sender)
	{
		// Each visible row's DateTime becomes its key, so rows are compared by that value's own
		// CompareTo.
		for (int i = 0; i < this.SaveLinesTable.GetChildrenControls().Count; i++)
		{
			if (this.SaveLinesTable.GetChildrenControls()[i].Visible == true)
			{
				LoadSaveLine line = this.SaveLinesTable.GetChildrenControls()[i].GetComponent<LoadSaveLine>();
				line.Comparable = line.DateTime;
			}
		}
		this.SortTableBy(sender);
	}

	#endregion
}
