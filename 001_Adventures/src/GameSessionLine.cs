using System;
using Steamworks;
using UnityEngine;

public class GameSessionLine : MonoBehaviour
{
	#region Constants
	///  <summary>This is the maximum number of chars shown for a host name</summary>
	public const int MaxAliasChars = 10;

	public enum LobbyCompatibility
	{
		Compatible,
		VanillaRequired,
		ModRequired,
		WrongMod,
		WrongHash,
		ExpansionPackRequired,
		NoDLCRequested
	}
	#endregion

	#region Fields
	public AGEcontrol		HostName;
	public AGEcontrol		Players;
	public AGEcontrol		Galaxy;
	public AGEcontrol		Turn;
	public AGEcontrol		Difficulty;
	public AGEcontrol		Speed;
	public AGEcontrol		Ping;
	public AGEcontrolToggle	Selection;

	public Color			UncompatibleColor;
	#endregion

	#region Properties
	public IComparable			Comparable			{ get; set; }
	public bool					Complete			{ get; private set; }
	public bool					Friends				{ get; private set; }
	public SteamMatchMaking.ServerInfo ServerInfo	{ get; private set; }
	#endregion

	#region Methods
	public void SetContent(SteamMatchMaking steamMatchMaking, SteamID steamIDLobby)
	{
		/// gather the server info
		uint serverIP;
		ushort serverPort;
		SteamID serverId;
		steamMatchMaking.GetLobbyGameServer(steamIDLobby, out serverIP, out serverPort, out serverId);
		// The server info is built from the lobby's game server entry and is kept even when the
		// lobby data later proves incomplete.
		ServerInfo = new SteamMatchMaking.ServerInfo
		{
			m_steamID = (ulong)serverId,
			m_NetAdr = new NetworkAddress
			{
				m_unIP = serverIP,
				m_usConnectionPort = serverPort
			}
		};

		// Complete starts true and is only ever lowered: each Read of a missing key clears it, and
		// the version check below can clear it too.
		Complete = true;

		/// not a friend until the host is checked below
		Friends	= false;

		/// Read host name
		HostName.Text = Read(steamMatchMaking, steamIDLobby, "name");

		/// dissect the name to obtain the alias of the player only
		if (HostName.Text != "-" && HostName.Text.EndsWith("'s"))
		{
			// The trailing two characters ("'s") are stripped before formatting, so "Bob's"
			// becomes "Bob", truncated with '.' to fit the control.
			AGEutils.TruncateStringWithSubst("%OnlineGamesHostNameFormat", "$hostname", HostName.Text.Substring(0, HostName.Text.Length-2), HostName, ref HostName.Text, '.');
		}

		/// dump player count
		Players.Text = Read(steamMatchMaking, steamIDLobby, "players") + "/" + Read(steamMatchMaking, steamIDLobby, "maxplayers");

		/// dump galaxy name
		Galaxy.Text = Read(steamMatchMaking, steamIDLobby, "mapname");

		// if it's a two-faction galaxy name, localize each faction name and concatenate them
		if (Galaxy.Text != "-")
		{
			// A name with a comma holds two faction keys, each localized as "%<key>Title". A name
			// with three or more parts is left as read.
			string[] parts = Galaxy.Text.Split(new[]{','});

			if (parts.Length == 2)
			{
				string faction1 = AGEcontrol.Localiser.LocalizeString("%" + parts[0] + "Title");
				string faction2 = AGEcontrol.Localiser.LocalizeString("%" + parts[1] + "Title");

				Galaxy.Text = string.Format("{0} - {1}", faction1, faction2);
			}
			else if (parts.Length == 1)
			{
				Galaxy.Text = AGEcontrol.Localiser.LocalizeString("%" + parts[0] + "Title");
			}
		}

		// The turn, difficulty and speed values are localized first, so a plain numeric turn
		// passes through unchanged and can be parsed below.
		AGEcontrol.Localiser.LocalizeString(Read(steamMatchMaking, steamIDLobby, "turn"), out Turn.Text);
		AGEcontrol.Localiser.LocalizeString(Read(steamMatchMaking, steamIDLobby, "gamedifficulty"), out Difficulty.Text);
		AGEcontrol.Localiser.LocalizeString(Read(steamMatchMaking, steamIDLobby, "gamespeed"), out Speed.Text);

		/// next code block validates Turn, difficulty and sped datas
		try
		{
			int turn;

			/// turn zero means the game has not started yet
			if (int.TryParse(Turn.Text, out turn))
			{
				if (turn != 0)
				{
					Turn.Text = turn.ToString();
				}
				else
				{
					Turn.Text = "%NewGameTitle";
				}
			}

			/// look up the game difficulty
			{
				IDatatable<GameDifficultyFactor> datatable = _Datatables.GetDatatable<IDatatable<GameDifficultyFactor>>();
				Diagnostics.Assert(datatable != null);
				// The difficulty text is cleared even when no factor matches, so an unknown key
				// shows an empty cell rather than the raw key.
				GameDifficultyFactor factor = datatable.GetValue(Difficulty.Text);
				/// put here the result
				Difficulty.Text = string.Empty;

				/// found the good ID, fill
				if (factor != null && factor._GuiDatatableElement != null)
				{
					AGEcontrol.Localiser.LocalizeString(factor._GuiDatatableElement.Title, out Difficulty.Text);
				}
			}

			/// look up the game speed
			{
				IDatatable<GameSpeedFactor> datatable = _Datatables.GetDatatable<IDatatable<GameSpeedFactor>>();
				Diagnostics.Assert(datatable != null);
				GameSpeedFactor factor = datatable.GetValue(Speed.Text);
				/// put here the result
				Speed.Text = string.Empty;

				/// found the good ID, fill
				if (factor != null && factor._GuiDatatableElement != null)
				{
					AGEcontrol.Localiser.LocalizeString(factor._GuiDatatableElement.Title, out Speed.Text);
				}
			}

			/// Read application version
			string lobbyAppVersion = Read(steamMatchMaking, steamIDLobby, "appversion");
			/// we dont't want a no version game be joinable by anyone !
			if (!string.IsNullOrEmpty(lobbyAppVersion))
			{
				/// Parse the hexadecimal serial
				Version versionBis = new Version(Convert.ToInt64(lobbyAppVersion, 16));
				// A missing or differing application version makes the lobby incomplete. The value
				// is a hexadecimal serial, so an invalid hex string throws into the catch below.
				Complete = (versionBis == Application.Version);
			}
			else
			{
				Complete = false;
			}

			/// Am I and host's friend ?
			string lobbyHost = steamMatchMaking.GetLobbyData(steamIDLobby, "host");
			if (!string.IsNullOrEmpty(lobbyHost))
			{
				/// Parse the 64 bits steam ID
				UInt64	steamIDbis = Convert.ToUInt64(lobbyHost, 16);
				SteamID host = new SteamID(steamIDbis);

				/// is it a valid Steam ID ?
				if (host.IsValid)
				{
					/// then is it a friend ?
					EFriendRelationship friendStatus = SteamAPI.SteamFriends.GetFriendRelationship(host);
					switch (friendStatus)
					{
						// Only a full friend relationship counts. Blocked, pending and other
						// states leave Friends false.
						case EFriendRelationship.k_EFriendRelationshipFriend:
							Friends = true;
							break;
					}
				}
			}
		}
		catch
		{
			// Any parse failure marks the three game cells with "#" and makes the row unjoinable.
			Turn.Text		= "#";
			Difficulty.Text	= "#";
			Speed.Text		= "#";
			/// Incorrect data in the lobby, this can never match a valid game.
			Complete = false;
		}

		/// the server's ping is not queried
		Ping.Text		= "-";
	}

	public void SetCompatibility(LobbyCompatibility compatibility)
	{
		// An incompatible row is only recoloured and disabled. A compatible row does not restore
		// colour or enable state, so a reused line keeps its earlier look.
		if (compatibility != LobbyCompatibility.Compatible)
		{
			SetLineColor(UncompatibleColor);

			/// the command button shouldn't be enabled
			Selection.Enable = false;
		}

		string temp = string.Empty;

		switch (compatibility)
		{
			case LobbyCompatibility.ModRequired:
				Selection.Tooltip = "General:LobbyCompatibility.ModRequired";
				break;

			case LobbyCompatibility.VanillaRequired:
				Selection.Tooltip = "General:LobbyCompatibility.VanillaRequired";
				break;

			case LobbyCompatibility.WrongMod:
				Selection.Tooltip = "General:LobbyCompatibility.WrongMod";
				break;

			case LobbyCompatibility.WrongHash:
				Selection.Tooltip = "General:LobbyCompatibility.WrongHash";
				break;

			case LobbyCompatibility.ExpansionPackRequired:
				AGEcontrol.Localiser.LocalizeString("%LobbyCompatibility.ExpansionPackRequiredDescription", out temp);
				temp = temp.Replace("$DLCName", DLC.ExpansionPack.Name);
				Selection.Tooltip = "Event:" + temp;
				break;

			// Compatible has no tooltip case, so any earlier tooltip stays on the row.
			case LobbyCompatibility.NoDLCRequested:
				Selection.Tooltip = "General:LobbyCompatibility.NoDLCRequested";
				break;
		}
	}

	private void SetLineColor(Color color)
	{
		HostName.LocalColor		= color;
		Players.LocalColor		= color;
		Galaxy.LocalColor		= color;
		Turn.LocalColor			= color;
		Difficulty.LocalColor	= color;
		Speed.LocalColor		= color;
		Ping.LocalColor			= color;
	}

	private string Read(SteamMatchMaking steamMatchMaking, SteamID steamIDLobby, string key)
	{
		string data = steamMatchMaking.GetLobbyData(steamIDLobby, key);
		// A missing key both lowers Complete and displays as "-". Later checks compare against "-"
		// to skip absent data.
		Complete &= !string.IsNullOrEmpty(data);
		return string.IsNullOrEmpty(data) ? "-" : data;
	}
	#endregion
}
