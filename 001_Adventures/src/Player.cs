using System;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

/// <summary>
/// A seat of the session: a person, an AI or a remote peer. It plays an empire through its player
/// controller, with the faction and colour chosen in the lobby, and replicates the game state it
/// has reached to the other peers.
/// </summary>
public class Player : IDisposable
{
	#region Fields

	private readonly Dictionary<string, string> richPresence = new Dictionary<string, string>();

	private PlayerController playerController;

	#endregion

	#region Constructors

	public Player()
	{
		this.Index = -1;
		this.EmpireIndex = -1;
		this.Tags = new Tags();
		this.Replicated = new Player.ReplicatedState();
		this.Name = string.Empty;
		this.AssociatedSteamID = string.Empty;
		this.Transition = string.Empty;
	}

	#endregion

	#region Properties

	public int Index { get; set; }

	public string Name { get; set; }

	public bool IsHost { get; set; }

	public bool IsLocal { get; set; }

	public bool Locked { get; set; }

	public bool Ready { get; set; }

	/// <summary>
	/// Set while the player must validate a change made for it (a colour taken by another).
	/// </summary>
	public bool ValidationRequired { get; set; }

	/// <summary>
	/// A pending change of connection, such as "PendingConnection"; empty when there is none.
	/// </summary>
	public string Transition { get; set; }

	/// <summary>
	/// The Steam user of a saved seat, as a string; empty when the seat is free.
	/// </summary>
	public string AssociatedSteamID { get; set; }

	public Tags Tags { get; private set; }

	public Faction Faction { get; set; }

	public Trait[] Traits { get; set; }

	public int ColorIndex { get; set; }

	public Color Color
	{
		get
		{
			if (Faction.Colors == null || Faction.Colors.Length == 0)
			{
				return Color.white;
			}

			return Faction.Colors[Mathf.Clamp(this.ColorIndex, 0, Faction.Colors.Length - 1)];
		}
	}

	/// <summary>
	/// A player is tagged "AI" while an AI player controller plays it.
	/// </summary>
	public PlayerController PlayerController
	{
		get
		{
			return this.playerController;
		}

		set
		{
			this.playerController = value;
			if (value is AIPlayerController)
			{
				this.Tags.AddTag("AI");
			}
			else
			{
				this.Tags.RemoveTag("AI");
			}
		}
	}

	/// <summary>
	/// Another name of PlayerController.
	/// </summary>
	public PlayerController Controller
	{
		get { return this.PlayerController; }
		set { this.PlayerController = value; }
	}

	public NetworkConnection NetworkConnection { get; set; }

	public Empire Empire { get; private set; }

	public int EmpireIndex { get; set; }

	/// <summary>
	/// What a saved session remembers of the empire: whether it was eliminated, and its score.
	/// </summary>
	public bool EmpireIsEliminated { get; set; }

	public float EmpireScore { get; set; }

	/// <summary>
	/// The state as the other peers know it.
	/// </summary>
	public Player.ReplicatedState Replicated { get; private set; }

	/// <summary>
	/// The serial of the game state the player is in on this machine.
	/// </summary>
	public GameState.Serials LocalGameState { get; set; }

	#endregion

	#region Methods

	public void Bind(Empire empire)
	{
		Diagnostics.Assert(empire != null);
		this.Empire = empire;
		this.EmpireIndex = empire.Index;
		if (!empire.Bind(this))
		{
			Diagnostics.LogError("[Player] Bind: the empire #" + empire.Index + " refused the player '" + this.Name + "'.");
		}

		if (this.PlayerController != null)
		{
			this.PlayerController.Bind(empire);
		}
	}

	public void Unbind()
	{
		if (this.PlayerController != null && this.Empire != null)
		{
			this.PlayerController.Unbind();
		}

		this.Empire = null;
	}

	/// <summary>
	/// Keeps the colour when it is valid and no other seat has it; otherwise takes the first free
	/// one.
	/// </summary>
	/// <returns>False when the colour had to change.</returns>
	public bool CheckColor()
	{
		if (Faction.Colors == null || Faction.Colors.Length == 0)
		{
			return true;
		}

		List<int> takenColors = new List<int>();
		ISessionManagementService sessionManagementService = _Services.GetService<ISessionManagementService>();
		if (sessionManagementService != null && sessionManagementService.Session != null)
		{
			foreach (Player other in sessionManagementService.Session.Players)
			{
				if (other != null && other != this)
				{
					takenColors.Add(other.ColorIndex);
				}
			}
		}

		if (this.ColorIndex >= 0 && this.ColorIndex < Faction.Colors.Length && !takenColors.Contains(this.ColorIndex))
		{
			return true;
		}

		for (int colorIndex = 0; colorIndex < Faction.Colors.Length; colorIndex++)
		{
			if (!takenColors.Contains(colorIndex))
			{
				this.ColorIndex = colorIndex;
				return false;
			}
		}

		this.ColorIndex = Mathf.Clamp(this.ColorIndex, 0, Faction.Colors.Length - 1);
		return false;
	}

	public T GetFirstController<T>() where T : PlayerController
	{
		return this.PlayerController as T;
	}

	/// <summary>
	/// Keeps what the player shows to its Steam friends; the local player's goes to Steam too.
	/// </summary>
	public void SetRichPresence(string key, string value)
	{
		this.richPresence[key] = value;
		if (this.IsLocal && SteamAPI.SteamFriends != null)
		{
			SteamAPI.SteamFriends.SetRichPresence(key, value);
		}
	}

	/// <returns>Null when the player shows nothing under that key.</returns>
	public string GetRichPresence(string key)
	{
		string value;
		return this.richPresence.TryGetValue(key, out value) ? value : null;
	}

	/// <summary>
	/// Lets go of the player's empire and controller once the session no longer holds it.
	/// </summary>
	public void Release()
	{
		this.Unbind();
		this.PlayerController = null;
		this.NetworkConnection = null;
	}

	public void Dispose()
	{
		this.Release();
		this.richPresence.Clear();
	}

	#endregion

	#region Nested types

	public class ReplicatedState
	{
		public short GameState;
		public int Turn;
	}

	/// <summary>
	/// The registry keys of the choices remembered from a game to the next.
	/// </summary>
	public static class Preferences
	{
		public static readonly StaticString RE_Faction = "Preferences/Player/Faction";
		public static readonly StaticString RE_Color = "Preferences/Player/Color";
	}

	#endregion
}
