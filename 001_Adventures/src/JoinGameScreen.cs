
/*
 * Lists joinable online lobbies in a sortable table and lets the player join one. Show stores a
 * static lobby-list callback and calls RequestServerList, which issues a Steamworks lobby request.
 * The callback then builds one GameSessionLine row per valid lobby, rating its DLC and mod
 * compatibility and dropping rows that fail the filters. requestLobbyListCallResult is non-null
 * while a request is pending. Column headers sort the rows through this class's IComparer, and
 * Hide tears down the request, the callback and the rows.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

public class JoinGameScreen : _Screen, IComparer<AGEcontrol>
{
	#region Attributes
	public MainMenuScreen MainMenuScreen;
	public NewGameScreen NewGameScreen;

	public AGEcontrol GameSessionsTable;

	public AGEcontrol JoinButton;

	public AGEcontrolToggle FriendsToggle;

	public AGEcontrol RefreshButton;
	public AGEmodifierAlpha RefreshImageModifier;

	public Transform GameSessionLinePrefab;

	/// <summary>
	/// The header object that triggered the last sort; a second click on the same header flips
	/// descendingSorting instead of resetting it.
	/// </summary>
	private UnityEngine.Object lastSortingHeader = null;

	/// <summary>
	/// Static, and created in Show; RequestServerList hands it to each new call result, so Show
	/// must run before any refresh, and Hide clears it again.
	/// </summary>
	private static Steamworks.RequestLobbyListCallback requestLobbyListCallback = null;
	/// <summary>
	/// Non-null only while a lobby-list request is outstanding; OnFriendsOnlySwitchCB checks it to
	/// skip filtering until the results arrive.
	/// </summary>
	private Steamworks.CallResult requestLobbyListCallResult = null;

	private bool descendingSorting = true;
	#endregion

	#region Properties
	public bool FriendsOnly
	{
		get;
		set;
	}

	public GameSessionLine Selection
	{
		get;
		private set;
	}

	public Steamworks.SteamMatchMaking.ServerBrowser ServerBrowser
	{
		get;
		private set;
	}
	#endregion

	#region Public member functions
	/// <summary>
	/// Rows without a GameSessionLine, and hidden rows, sort before visible ones, and two such rows
	/// compare equal. For visible rows, descendingSorting true keeps Comparable's own CompareTo
	/// order and false reverses it: with values "B" and "A", true gives A then B, and false gives B
	/// then A.
	/// </summary>
	public int Compare(AGEcontrol x, AGEcontrol y)
	{
		GameSessionLine a = x.GetComponent<GameSessionLine>();
		GameSessionLine b = y.GetComponent<GameSessionLine>();

		if ((null == a)
			|| (false == x.Visible))
		{
			return ((null == b) || (false == y.Visible)) ? 0 : -1;
		}

		if ((null == b)
			|| (false == y.Visible))
		{
			return 1;
		}

		if (true == this.descendingSorting)
		{
			return a.Comparable.CompareTo(b.Comparable);
		}

		return -1 * a.Comparable.CompareTo(b.Comparable);
	}

	public override void Hide(bool instant)
	{
		base.Hide(instant);

		if (null != this.ServerBrowser)
		{
			this.ServerBrowser.Dispose();
			this.ServerBrowser = null;
		}

		if (null != this.requestLobbyListCallResult)
		{
			this.requestLobbyListCallResult.Dispose();
			this.requestLobbyListCallResult = null;
		}
		// Show recreates this callback, so it holds a handler only between Show and Hide.
		JoinGameScreen.requestLobbyListCallback = null;

		for (int i = 0; i < this.GameSessionsTable.GetChildrenControls().Count; ++i)
		{
			UnityEngine.Object.Destroy(this.GameSessionsTable.GetChildrenControls()[i].gameObject);
		}
		// Unity's Destroy only queues the row objects, so the control list is emptied explicitly
		// to keep later loops from seeing them.
		this.GameSessionsTable.GetChildrenControls().Clear();
	}

	public override void Load()
	{
		base.Load();
	}

	public void Refresh()
	{

	}

	public override void Show(params object[] parameters)
	{
		base.Show(parameters);

		if (null != this.ServerBrowser)
		{
			this.ServerBrowser.Dispose();
			this.ServerBrowser = null;
		}

		this.FriendsToggle.State = false;

		requestLobbyListCallback = new Steamworks.RequestLobbyListCallback(this.SteamMatchMaking_CallbackRequestLobbyList);

		// Master server request
		this.RequestServerList();
	}

	public override void MenuBack()
	{
		this.OnCancelCB(null);
	}
	#endregion

	#region Protected member functions
	protected void OnCancelCB(GameObject ob)
	{
		this.MainMenuScreen.SetScaleUp();
		this.SetScaleDown();
		this.Hide(false);

		IGuiService guiService = _Services.GetService<IGuiService>();
		guiService.Show(this.MainMenuScreen.name);
	}

	protected void OnCancelJoinCB(GameObject ob)
	{
	}

	/// <summary>
	/// The clicked object is a child of the row, so its parent holds the GameSessionLine. That row
	/// becomes the selection directly, without changing its toggle state, and the join starts at
	/// once.
	/// </summary>
	protected void OnDoubleClickLineCB(GameObject obj)
	{
		this.Selection = obj.transform.parent.GetComponent<GameSessionLine>();

		this.OnJoinCB(this.JoinButton.gameObject);
	}

	protected void OnFriendsOnlySwitchCB(GameObject ob)
	{
		this.FriendsOnly = this.FriendsToggle.State;

		if (true == this.FriendsToggle.State)
		{
			this.FriendsToggle.Tooltip = "General:OnlineGamesAllGames";
		}
		else
		{
			this.FriendsToggle.Tooltip = "General:OnlineGamesFriendsGames";
		}

		// Request is under way, postpone filtering.
		if (null == this.requestLobbyListCallResult)
		{
			for (int i = 0; i < this.GameSessionsTable.GetChildrenControls().Count; ++i)
			{
				AGEcontrol child = this.GameSessionsTable.GetChildrenControls()[i];
                GameSessionLine line = child.GetComponent<GameSessionLine>();

				if (null != line)
				{
					// Rows are hidden, not destroyed, so turning the filter off shows them again;
					// a row stays visible when the filter is off or the lobby is a friend's.
					child.Visible = ((false == this.FriendsOnly) || (true == line.Friends));
				}
			}
		}
	}

	/// <summary>
	/// Does nothing without a selection. Otherwise this screen is hidden and the lobby screen is
	/// prepared. The application then moves to the lobby state with the row's server info, provided
	/// its Steam id or network address is valid, and a pending-connection requester is shown if one
	/// exists.
	/// </summary>
	protected void OnJoinCB(GameObject ob)
	{
		if (null != this.Selection)
		{
			this.SetScaleUp();
			this.Hide(false);
			this.NewGameScreen.SetScaleDown();
			this.NewGameScreen.ResetChat();

            Steamworks.SteamID id = new Steamworks.SteamID(this.Selection.ServerInfo.m_steamID);
            if (true == id.IsValid || true == this.Selection.ServerInfo.m_NetAdr.IsValid)
            {
			    Application.Instance.FSM.PostStateChange(ApplicationState_Lobby.Name, this.Selection.ServerInfo);

			    if (null != RequesterPanel.Instance)
			    {
				    RequesterPanel.Instance.Request("%LobbyConnectionPending", null, string.Empty, string.Empty, null, null);
			    }
            }
            else
            {
                Diagnostics.LogWarning("[JoinGameScreen] OnJoinCB: either one of the steam server id or network address must be valid.");
            }
		}
	}

	/// <summary>
	/// Each header callback copies one column's text into every row's Comparable before sorting, so
	/// Compare works on the last clicked column. The header object is passed on to decide the sort
	/// direction.
	/// </summary>
	protected void OnHostNameCB(GameObject ob)
	{
		foreach (GameSessionLine line in this.GameSessionsTable.GetComponentsInChildren<GameSessionLine>())
		{
			line.Comparable = line.HostName.Text;
		}

		this.SortTableBy(ob);
	}

	protected void OnPlayersCB(GameObject ob)
	{
		foreach (GameSessionLine line in this.GameSessionsTable.GetComponentsInChildren<GameSessionLine>())
		{
			line.Comparable = line.Players.Text;
		}

		this.SortTableBy(ob);
	}

	protected void OnGalaxyCB(GameObject ob)
	{
		foreach (GameSessionLine line in this.GameSessionsTable.GetComponentsInChildren<GameSessionLine>())
		{
			line.Comparable = line.Galaxy.Text;
		}

		this.SortTableBy(ob);
	}

	protected void OnTurnCB(GameObject ob)
	{
		foreach (GameSessionLine line in this.GameSessionsTable.GetComponentsInChildren<GameSessionLine>())
		{
			line.Comparable = line.Turn.Text;
		}

		this.SortTableBy(ob);
	}

	protected void OnDifficultyCB(GameObject ob)
	{
		foreach (GameSessionLine line in this.GameSessionsTable.GetComponentsInChildren<GameSessionLine>())
		{
			line.Comparable = line.Difficulty.Text;
		}

		this.SortTableBy(ob);
	}

	protected void OnSpeedCB(GameObject ob)
	{
		foreach (GameSessionLine line in this.GameSessionsTable.GetComponentsInChildren<GameSessionLine>())
		{
			line.Comparable = line.Speed.Text;
		}

		this.SortTableBy(ob);
	}

	/// <summary>
	/// Removes the rows the same way Hide does and starts a new request, which relies on the
	/// callback created by Show.
	/// </summary>
	protected void OnRefreshCB(GameObject ob)
	{
		for (int i = 0; i < this.GameSessionsTable.GetChildrenControls().Count; ++i)
		{
			UnityEngine.Object.Destroy(this.GameSessionsTable.GetChildrenControls()[i].gameObject);
		}
		this.GameSessionsTable.GetChildrenControls().Clear();

		this.RequestServerList();
	}

	/// <summary>
	/// Only one row is selected at a time: the previous row's toggle is cleared before the clicked
	/// row's parent becomes the selection, and the join button is enabled only if a row was found.
	/// </summary>
	protected void OnSelectSessionCB(GameObject ob)
	{
		if (null != this.Selection)
		{
			this.Selection.Selection.State = false;
			this.Selection = null;
		}

		this.Selection = ob.transform.parent.GetComponent<GameSessionLine>();
		if (null != this.Selection)
		{
			this.Selection.Selection.State = true;
		}

		this.JoinButton.Enable = (null != this.Selection);
	}
	#endregion

	#region Private member functions
	private void InstantiateNewLine(Steamworks.SteamMatchMaking steamMatchMaking, Steamworks.SteamID steamIDLobby)
	{
		// Invalid lobby id.
		if ((null == steamIDLobby) || (false == steamIDLobby.IsValid))
		{
			return;
		}

		// get lobby data
        string modDir = steamMatchMaking.GetLobbyData(steamIDLobby, "moddir");
		string modVersion = steamMatchMaking.GetLobbyData(steamIDLobby, "modversion");
		string modHash = steamMatchMaking.GetLobbyData(steamIDLobby, "modhash");

		// Check game compatibility.
		GameSessionLine.LobbyCompatibility lobbyCompatibility = GameSessionLine.LobbyCompatibility.Compatible;

		string dlcName = steamMatchMaking.GetLobbyData(steamIDLobby, "dlcname");
		// Compatibility is chosen in order. A different DLC name gives ExpansionPackRequired if it
		// names the expansion pack, and NoDLCRequested otherwise. With the same DLC and a mod
		// loaded, an empty moddir gives VanillaRequired, another moddir gives WrongMod, and
		// another hash gives WrongHash. With no mod loaded, a non-empty moddir gives ModRequired
		// and a hash other than the public one gives WrongHash. Anything else stays Compatible.
		if (false == dlcName.Equals(Application.CurrentDLCName))
		{
			// Requested DLC missing in this game session.
			if (true == dlcName.Equals(DLC.ExpansionPack.Name))
			{
				lobbyCompatibility = GameSessionLine.LobbyCompatibility.ExpansionPackRequired;
			}
			// Requested DLC missing in this game session.
			else
			{
				lobbyCompatibility = GameSessionLine.LobbyCompatibility.NoDLCRequested;
			}
		}
		else if (null != Modification.Current)
		{
			// Game session is vanilla.
			if (true == string.IsNullOrEmpty(modDir))
			{
				lobbyCompatibility = GameSessionLine.LobbyCompatibility.VanillaRequired;
			}
			// Mod differs.
			else if (modDir != Modification.Current.ModDir)
			{
				lobbyCompatibility = GameSessionLine.LobbyCompatibility.WrongMod;
			}
			// Mod is compatible but changed.
			else if (modHash != Modification.Current.Hash)
			{
				lobbyCompatibility = GameSessionLine.LobbyCompatibility.WrongHash;
			}
		}
		// Public mod.
		else
		{
			// Game session expects a mod.
			if (false == string.IsNullOrEmpty(modDir))
			{
				lobbyCompatibility = GameSessionLine.LobbyCompatibility.ModRequired;
			}
			// Mod is compatible but changed.
			else if (modHash != Modification.Public.Hash)
			{
				lobbyCompatibility = GameSessionLine.LobbyCompatibility.WrongHash;
			}
		}

        Transform child = GameObject.Instantiate(this.GameSessionLinePrefab) as Transform;
		child.parent = this.GameSessionsTable.transform;
		child.name = "GameSessionLine" + this.GameSessionsTable.GetChildrenControls().Count.ToString();

		// The row is sized to the table's width, and its host name and galaxy anchors recompute
		// their extents before the scroll view is reset.
		AGEcontrol childControl = child.GetComponent<AGEcontrol>();
		childControl.Init();
		childControl.Position.width = this.GameSessionsTable.GetPrivatePosition().width;
		childControl.SetPrivatePosition(childControl.Position);

		childControl.GetComponent<GameSessionLine>().HostName.GetComponent<AGEformAnchor>().ComputeExtents();
		childControl.GetComponent<GameSessionLine>().Galaxy.GetComponent<AGEformAnchor>().ComputeExtents();

		this.GameSessionsTable.transform.parent.GetComponent<AGEcontrolScrollView>().ResetUp();
		childControl.Visible = true;

		GameSessionLine line = childControl.GetComponent<GameSessionLine>();
		Diagnostics.Assert(null != line, "[JoinGameScreen] InstantiateNewLine: <GameSessionLine> component is null.");
		line.SetContent(steamMatchMaking, steamIDLobby);
		line.SetCompatibility(lobbyCompatibility);

		line.Selection.State = false;
		// Rows start unselected and send their double-click and switch events to this screen's
		// game object.
		line.Selection.OnDoubleClickObject = this.gameObject;
		line.Selection.OnSwitchObject = this.gameObject;

		// Filter player number.
		if (false == line.Complete)
		{
			childControl.Visible = false;
		}

		// Filter full game sessions.
		if (true == line.Players.Text.StartsWith("0"))
		{
			childControl.Visible = false;
		}

		// Not displayed, cleanup.
		if (false == childControl.Visible)
		{
			// Rows that are incomplete, or whose player text starts with 0, are destroyed and
			// taken out of the control list, so they never reach sorting or filtering.
			GameObject.Destroy(child.gameObject);
			this.GameSessionsTable.GetChildrenControls().Remove(childControl);

			return;
		}

		// The friends filter only hides the row, so OnFriendsOnlySwitchCB can reveal it later.
		if ((true == this.FriendsOnly) && (false == line.Friends))
		{
			childControl.Visible = false;
		}
	}

	private void OnServersRefreshComplete(Steamworks.SteamMatchMaking.EMatchMakingServerResponse response)
	{
		Diagnostics.Log("[JoinGameScreen] OnServersRefreshComplete: response = " + response.ToString() + ".");

		if (null != this.RefreshButton)
		{
			this.RefreshButton.Enable = true;
			this.RefreshImageModifier.Reset();
		}
	}

	/// <summary>
	/// Refresh and join are disabled and the selection is dropped while the list reloads. Any
	/// pending call result is disposed first, so only the newest request gets handled.
	/// </summary>
	private void RequestServerList()
	{
		if (null != this.RefreshButton)
		{
			this.RefreshButton.Enable = false;
			this.RefreshImageModifier.StartAnimation();
		}

		if (null != this.JoinButton)
		{
			this.JoinButton.Enable = false;
		}

		this.Selection = null;

		if (null != this.requestLobbyListCallResult)
		{
			this.requestLobbyListCallResult.Dispose();
			this.requestLobbyListCallResult = null;
		}

		Steamworks.SteamMatchMaking steamMatchMaking = Steamworks.SteamAPI.SteamMatchMaking;

		// The worldwide distance filter is added before each request, because lobby-list filters
		// apply to the next RequestLobbyList call.
		steamMatchMaking.AddRequestLobbyListDistanceFilter(Steamworks.SteamMatchMaking.ELobbyDistanceFilter.Worldwide);
		
		UInt64 call = steamMatchMaking.RequestLobbyList();
		// A zero handle means no call was issued, so no call result is registered and
		// requestLobbyListCallResult stays null.
		if (0 != call)
		{
			this.requestLobbyListCallResult = new Steamworks.CallResult(new Steamworks.SteamAPI_RegisterRequestLobbyListDelegate(call, JoinGameScreen.requestLobbyListCallback));
		}
	}

	/// <summary>
	/// A second click on the same header flips the direction, and a new header starts at true. For
	/// example, clicking Host, Host, then Turn gives true, false, true.
	/// </summary>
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

		this.GameSessionsTable.GetChildrenControls().Sort(this);
	}

	/// <summary>
	/// Handles the lobby-list result: each valid lobby at indexes 0 to m_nLobbiesMatching - 1
	/// becomes a row. The call result is then disposed, which lets OnFriendsOnlySwitchCB filter
	/// again, and the refresh button is re-enabled.
	/// </summary>
	private void SteamMatchMaking_CallbackRequestLobbyList(ref Steamworks.RequestLobbyList message, bool ioFailure)
	{
		if (null == this)
		{
			Diagnostics.LogWarning("[JoinGameScreen] SteamMatchMaking_CallbackRequestLobbyList: request complete, " + message.m_nLobbiesMatching + " lobby(ies) found.");
		}

		Diagnostics.Log("[JoinGameScreen] SteamMatchMaking_CallbackRequestLobbyList: request complete, " + message.m_nLobbiesMatching + " lobby(ies) found.");

		Steamworks.SteamMatchMaking steamMatch = Steamworks.SteamAPI.SteamMatchMaking;
		for (int i = 0; i < message.m_nLobbiesMatching; ++i)
		{
			Steamworks.SteamID steamIDLobby = steamMatch.GetLobbyByIndex(i);

			if (true == steamIDLobby.IsValid)
			{
				this.InstantiateNewLine(steamMatch, steamIDLobby);
			}
		}

		if (0 != message.m_nLobbiesMatching)
		{
			this.Refresh();
		}

		if (null != this.requestLobbyListCallResult)
		{
			this.requestLobbyListCallResult.Dispose();
			this.requestLobbyListCallResult = null;
		}

		if (null != this.RefreshButton)
		{
			this.RefreshImageModifier.Reset();
			this.RefreshButton.Enable = true;
		}
	}
	#endregion
}
