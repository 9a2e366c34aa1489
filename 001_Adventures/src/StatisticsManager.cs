using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

/// <summary>
/// Takes a snapshot of the game at each turn: the empires' scores and victories, and the players.
/// The snapshots stay after the game is unloaded, for the end game screens, and are cleared when
/// the next game loads.
/// </summary>
public class StatisticsManager : _Manager, IService, IStatisticsService
{
	#region Fields
	private readonly List<GameSnapshot> gameSnapshots = new List<GameSnapshot>();
	#endregion

	#region Constructors
	public StatisticsManager()
	{
		this.Name = new StaticString("StatisticsManager");
	}
	#endregion

	#region Properties
	public ReadOnlyCollection<GameSnapshot> GameSnapshots
	{
		// A read-only view over the list, not a copy, so it also shows snapshots taken after it
		// was read; callers cannot add or remove any.
		get { return this.gameSnapshots.AsReadOnly(); }
	}

	public PlayerSnapshot[] PlayersSnapshot { get; private set; }

	bool IService.Ready
	{
		get { return base.Ready; }
	}
	#endregion

	#region Methods
	public override void LoadGame()
	{
		base.LoadGame();
		this.gameSnapshots.Clear();
		// An empty array rather than null, so readers between loading and the first snapshot find
		// no players instead of failing.
		this.PlayersSnapshot = new PlayerSnapshot[0];
	}

	public void TakeSnapshot(Session session, GameInfo gameInfo, Game game)
	{
		List<PlayerSnapshot> players = new List<PlayerSnapshot>();
		foreach (Player player in session.Players)
		{
			// Null players are skipped, so positions in PlayersSnapshot need not match slots in
			// session.Players; use EmpireId to find an empire.
			if (null != player)
				players.Add(new PlayerSnapshot(player));
		}
		// Only the latest turn's players are kept, while a game snapshot is added every turn.
		this.PlayersSnapshot = players.ToArray();
		this.gameSnapshots.Add(new GameSnapshot(gameInfo.Turn, game.Galaxy.Empires));
	}

	protected override IEnumerator BindServices()
	{
		_Services.AddService<IStatisticsService>(this);
		return base.BindServices();
	}
	#endregion

	#region Nested types
	public class GameSnapshot
	{
		public GameSnapshot(int turn, Empire[] empires)
		{
			this.Turn = turn;
			this.Empires = new EmpireSnapshot[empires.Length];
			for (int index = 0; index < empires.Length; ++index)
				this.Empires[index] = (null != empires[index]) ? new EmpireSnapshot(this, empires[index]) : null;
		}

		public EmpireSnapshot[] Empires { get; private set; }

		public int Turn { get; private set; }
	}

	public class EmpireSnapshot
	{
		private readonly GameSnapshot gameSnapshot;

		/// <summary>
		/// VictoryTargets holds, for the empire's victory, each condition's target.
		/// </summary>
		public EmpireSnapshot(GameSnapshot gameSnapshot, Empire empire)
		{
			this.gameSnapshot = gameSnapshot;
			this.PlayerType = empire.EmpirePlayerType;
			this.Score = empire.Scoring.GetScoreCopy();
			this.VictoryDescriptor = VictoryController.GetVictoryDescriptor(empire);
			this.VictoryTargets = new Dictionary<string, float>();

			IAchievementElementDatatable achievements = _Datatables.GetDatatable<IAchievementElementDatatable>();
			AchievementDatatableElement victory;
			// VictoryTargets stays empty when the empire has no victory, the datatable is missing,
			// or the victory has no entry or conditions.
			if (null != this.VictoryDescriptor && null != achievements && achievements.TryGetValue(this.VictoryDescriptor.Name, out victory) && null != victory.Conditions)
			{
				foreach (Condition condition in victory.Conditions)
					this.VictoryTargets[condition.Name] = condition.CurrentTarget;
			}
		}

		public Empire.PlayerType PlayerType { get; private set; }

		public Scoring.Score Score { get; private set; }

		public SimulationObjectDescriptor VictoryDescriptor { get; private set; }

		public Dictionary<string, float> VictoryTargets { get; private set; }

		/// <summary>
		/// The rank, from 0, among the empires of human and AI players by the base score; ties go
		/// to the lower empire index.
		/// </summary>
		public int GetRank(StaticString scoreName)
		{
			float score = this.Score.GetBaseScore(scoreName);
			// Ranks only within this snapshot's turn. For example, base scores 10, 20 and 20 at
			// indexes 0, 1 and 2 give ranks 2, 0 and 1.
			int index = System.Array.IndexOf(this.gameSnapshot.Empires, this);
			int rank = 0;
			for (int other = 0; other < this.gameSnapshot.Empires.Length; ++other)
			{
				EmpireSnapshot empire = this.gameSnapshot.Empires[other];
				// Pirates and unknown empires are never counted above another empire, but such an
				// empire still gets a rank of its own.
				if (null == empire || empire == this || Empire.PlayerType.Pirates == empire.PlayerType || Empire.PlayerType.Unknown == empire.PlayerType)
					continue;

				float otherScore = empire.Score.GetBaseScore(scoreName);
				if (otherScore > score || (otherScore == score && other < index))
					++rank;
			}
			return rank;
		}
	}

	public class PlayerSnapshot
	{
		public PlayerSnapshot(Player player)
		{
			this.Color = player.Color;
			this.EmpireId = player.EmpireIndex;
			this.Faction = player.Faction;
			this.IsLocalPlayer = player.IsLocal;
			this.Name = player.Name;
			this.PlayerType = (null != player.Empire) ? player.Empire.EmpirePlayerType : Empire.PlayerType.Unknown;
		}

		public Color Color { get; private set; }

		public int EmpireId { get; private set; }

		public Faction Faction { get; private set; }

		public bool IsLocalPlayer { get; private set; }

		public string Name { get; private set; }

		public Empire.PlayerType PlayerType { get; private set; }
	}
	#endregion
}
