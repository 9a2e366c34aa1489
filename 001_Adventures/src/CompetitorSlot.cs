using UnityEngine;

/// <summary>
/// One lobby row showing a player's faction, color, alias, host and ready state, with host-only
/// controls.
/// </summary>
public class CompetitorSlot : MonoBehaviour
{
	//////////////////////////////////////////////////
	/* Propertis */
	public Player		CurrentPlayer { get; private set; }

	//////////////////////////////////////////////////
	#region Variables
	public static IDatatable<Faction>	Factions;
	/// <summary>
	/// Must be filled before SetContent builds the AI faction list.
	/// </summary>
	public static System.Collections.Generic.List<Faction> StandardFactions;

	public AGEcontrol					FactionImage;
	public AGEcontrol					PlayerColor;
	public AGEcontrol					PlayerAlias;
	public AGEcontrol					FactionTitle;
	public AGEcontrolDropList			FactionDropList;
	public AGEcontrol					HostLabel;
	public AGEcontrolButton				KickButton;

	public AGEcontrolToggle				LockToggle;

	public AGEcontrol					PendingLabel;
	public AGEcontrol					ReadyLabel;

	private string						line;
	#endregion

	//////////////////////////////////////////////////
	#region Methods

	public void Start()
	{
		if (null != this.LockToggle)
		{
			LockToggle.CustomAudioStyle = "LockToggle";
		}
	}

	public void SetContent(Player player, bool hostMode, GameObject factionChangeClient)
	{
		CurrentPlayer = player;

		// Pirate players are never shown in the lobby.
		if (player.Tags.Contains("Pirates"))
		{
			this.GetComponent<AGEcontrol>().Visible = false;
			return;
		}

		// Local players without a connection count as ready; remote ones only once authenticated.
		bool ready = CurrentPlayer.NetworkConnection == null || CurrentPlayer.NetworkConnection.ConnectionState == NetworkConnection.ClientConnectionState.ClientConnectedAndAuthenticated;

		this.FactionImage.Visible = ready;
		if (ready && CurrentPlayer.Faction != null)
		{
			this.FactionImage.Image = GuiHelpers.GetFactionImage(CurrentPlayer.Faction);
		}
		this.PlayerColor.Visible = ready;
		if (ready) this.PlayerColor.LocalColor = CurrentPlayer.Color;
		AGEutils.TruncateString(GuiHelpers.GetLeaderName(player, CurrentPlayer.Faction), this.PlayerAlias, ref this.PlayerAlias.Text);

		// Only AI slots get a faction list and lock toggle, and only for the host.
		bool isAi = CurrentPlayer.PlayerController is AIPlayerController;
        this.FactionTitle.Visible = false;
		this.FactionDropList.Visible = false;

		if (isAi && hostMode)
		{
			if (CurrentPlayer.Faction != null)
			{
				this.FactionDropList.Visible = true;
				this.FactionDropList.Text = GuiHelpers.GetFactionName(CurrentPlayer.Faction);

				FactionDropList.ItemsList = new string[StandardFactions.Count];
				FactionDropList.OnSelectionData = player.Index.ToString();
				FactionDropList.OnSelectionObject = factionChangeClient;
				FactionDropList.TooltipsList = new string[StandardFactions.Count];
			}
			// When the AI has no faction the lists are not rebuilt here, so this fills whatever
			// ItemsList the drop list already holds.
			for (int i = 0; i < this.FactionDropList.ItemsList.Length; i++)
			{
				FactionDropList.ItemsList[i] = GuiHelpers.GetFactionName(StandardFactions[i]);
				FactionDropList.TooltipsList[i] = GuiHelpers.GetFactionTooltip(StandardFactions[i]);
			}
		}
		else if (CurrentPlayer.Faction != null)
		{
			this.FactionTitle.Visible = true;
			AGEutils.TruncateString(GuiHelpers.GetFactionName(CurrentPlayer.Faction), this.FactionTitle, ref this.FactionTitle.Text);
			this.FactionTitle.Tooltip = GuiHelpers.GetFactionTooltip(CurrentPlayer.Faction);
		}

		this.HostLabel.Visible = CurrentPlayer.IsHost;

		this.LockToggle.Visible = hostMode && isAi;
		if (this.LockToggle.Visible == true)
		{
			bool locked = CurrentPlayer.Locked;
			LockToggle.State = locked;
			LockToggle.OnSwitchObject = this.gameObject;
			LockToggle.OnSwitchMethod = "OnLockAICB";
		}

		// The host cannot kick itself or AI players.
		this.KickButton.Visible = hostMode && (CurrentPlayer.IsHost == false) && (isAi == false);
		if (this.KickButton.Visible)
		{
			this.KickButton.OnActivateObject = this.gameObject;
			this.KickButton.OnActivateMethod = "OnKickPlayerCB";
		}

		if (CurrentPlayer.Ready == true)
		{
			this.PendingLabel.Visible = false;
			this.ReadyLabel.Visible = true;
		}
		else
		{
			// Always false, so a player not ready always shows the pending label.
			bool faded = false;
			this.PendingLabel.Visible = !faded;
			this.ReadyLabel.Visible = faded;
		}
	}
	#endregion

	//////////////////////////////////////////////////
	#region API

	public void Unbind()
	{
		CurrentPlayer = null;
	}

	#endregion

	//////////////////////////////////////////////////
	#region Private Methods

	///////////////////////////////////////////////////////////////////////////
	#region Callbacks

	public void OnKickPlayerCB(GameObject obj)
	{
		bool runtimeOnly = true;
		ISessionManagementService session_mgmt = _Services.GetService<ISessionManagementService>();
		Diagnostics.Assert(null != session_mgmt);
		Diagnostics.Assert(runtimeOnly == session_mgmt.Ready);
		session_mgmt.Session.KickPlayerOffServer(CurrentPlayer);
	}

	public void OnLockAICB(GameObject obj)
	{
		// Reads the toggle passed in rather than LockToggle, so the callback relies on that
		// sender.
		CurrentPlayer.Locked = obj.GetComponent<AGEcontrolToggle>().State;

		IGuiService guiService = _Services.GetService<IGuiService>();
		NewGameScreen newScreen;
		// The invite button depends on locked AI slots, so it is refreshed when the new game
		// screen is open.
		if (guiService.TryGetVallue<NewGameScreen>("02_NewGameScreen", out newScreen))
		{
			newScreen.RefreshInviteButton();
		}
	}
	#endregion

	#endregion
}
