using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// The state of a battle as sent by the host after each phase in the "Encounter.Update" mail:
/// "id;phase,start,duration,total" then one section per side, "empire,result,health,maxHealth,
/// commandPoints,militaryPoints,livingShips,heroID,heroXP,subShips,ships,long[living designs],
/// long[destroyed designs]".
/// </summary>
public class BattleStatistics
{
	#region Properties

	public string BattlePhaseName { get; private set; }

	public Encounter Encounter { get; private set; }

	public FleetStatistics[] Fleets { get; private set; }

	/// <summary>
	/// The side of the decoding empire, or -1 when it does not fight.
	/// </summary>
	public int WhoAmI { get; private set; }

	#endregion

	#region Methods

	public static BattleStatistics Decode(Empire empire, Mail mail)
	{
		Diagnostics.Assert(null != empire);
		Diagnostics.Assert(null != mail);

		BattleStatistics battleStatistics = new BattleStatistics();
		// The body splits into the id, the phase data, then one section per side, so the body
		// needs at least one ';' or the read of sections[1] fails.
		string[] sections = mail.Body.Split(';');
		// The encounter may not be found. Every side is still decoded, but the Fleet of each stays
		// null.
		battleStatistics.Encounter = empire.DepartmentOfDefense.FindEncounterByID(sections[0]);
		battleStatistics.BattlePhaseName = sections[1].Split(',')[0];
		battleStatistics.WhoAmI = -1;
		// Each section from the third one on becomes one side. Its position in this array is the
		// side index used by WhoAmI and Encounter.Actors.
		battleStatistics.Fleets = new FleetStatistics[sections.Length - 2];
		for (int index = 2; index < sections.Length; index++)
		{
			FleetStatistics fleetStatistics = FleetStatistics.Decode(empire, sections[index]);
			// Sides are matched with actors by position. A section beyond the last actor keeps a
			// null Fleet.
			if (null != battleStatistics.Encounter && index - 2 < battleStatistics.Encounter.Actors.Length)
			{
				// Only the first fleet key of the actor is kept.
				foreach (Fleet fleet in battleStatistics.Encounter.Actors[index - 2].Fleets.Keys)
				{
					fleetStatistics.Fleet = fleet;
					break;
				}
			}
			// If the empire is named in several sections, the last one sets WhoAmI.
			if (null != fleetStatistics.Empire && fleetStatistics.Empire.Index == empire.Index)
			{
				battleStatistics.WhoAmI = index - 2;
			}
			battleStatistics.Fleets[index - 2] = fleetStatistics;
		}
		return battleStatistics;
	}

	#endregion

	#region Nested types

	public class FleetStatistics
	{
		public FleetStatistics()
		{
			this.RemainingShipsByShipDesign = new Dictionary<ShipDesign, int>();
			this.ShipsLostByShipDesign = new Dictionary<ShipDesign, int>();
			this.ShipStatisticsByShipIndex = new Dictionary<int, ShipStatistics>();
			this.Statistics = new BattleSimulation_Ship.Statistics();
			this.StatisticsByWeaponClass = new Dictionary<StaticString, BattleSimulation_Ship.Statistics>();
		}

		#region Properties

		public Empire Empire { get; private set; }

		public Fleet Fleet { get; set; }

		public Hero Hero { get; private set; }

		public int HeroExperience { get; private set; }

		public float RemainingCommandPoints { get; private set; }

		public float RemainingHealth { get; private set; }

		public float RemainingMaxHealth { get; private set; }

		public float RemainingMilitaryPower { get; private set; }

		public int RemainingShips { get; private set; }

		public Dictionary<ShipDesign, int> RemainingShipsByShipDesign { get; private set; }

		public BattleReport.Result Result { get; private set; }

		public int ShipsLost { get; private set; }

		public Dictionary<ShipDesign, int> ShipsLostByShipDesign { get; private set; }

		public Dictionary<int, ShipStatistics> ShipStatisticsByShipIndex { get; private set; }

		public BattleSimulation_Ship.Statistics Statistics { get; private set; }

		public Dictionary<StaticString, BattleSimulation_Ship.Statistics> StatisticsByWeaponClass { get; private set; }

		#endregion

		#region Methods

		internal static FleetStatistics Decode(Empire empire, string section)
		{
			FleetStatistics fleetStatistics = new FleetStatistics();
			string[] fields = section.Split(',');
			// The first field is used directly as an index into Galaxy.Empires.
			fleetStatistics.Empire = empire.Galaxy.Empires[int.Parse(fields[0])];
			fleetStatistics.Result = (BattleReport.Result)int.Parse(fields[1]);
			// The invariant culture keeps '.' as the decimal mark. A comma would collide with the
			// ',' field separator.
			fleetStatistics.RemainingHealth = float.Parse(fields[2], CultureInfo.InvariantCulture);
			fleetStatistics.RemainingMaxHealth = float.Parse(fields[3], CultureInfo.InvariantCulture);
			fleetStatistics.RemainingCommandPoints = float.Parse(fields[4], CultureInfo.InvariantCulture);
			fleetStatistics.RemainingMilitaryPower = float.Parse(fields[5], CultureInfo.InvariantCulture);
			fleetStatistics.RemainingShips = int.Parse(fields[6]);
			// A hero id of -1 means no hero, and Hero stays null.
			int heroID = int.Parse(fields[7]);
			if (-1 != heroID)
			{
				fleetStatistics.Hero = fleetStatistics.Empire.DepartmentOfEducation.FindHeroByID(heroID);
			}
			fleetStatistics.HeroExperience = int.Parse(fields[8]);

			// The subShips field is skipped. Ships end with '/', so the empty entry after the last
			// one is dropped. If an index appears twice, the later ship replaces the earlier one.
			foreach (string ship in fields[10].Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
			{
				ShipStatistics shipStatistics = ShipStatistics.Decode(fleetStatistics.Empire, ship);
				fleetStatistics.ShipStatisticsByShipIndex[shipStatistics.Index] = shipStatistics;
			}

			// The designs of the living ships, then those of the destroyed ones.
			for (int isLiving = 0; isLiving < 2 && 11 + isLiving < fields.Length; isLiving++)
			{
				Dictionary<ShipDesign, int> shipsByShipDesign = (0 == isLiving) ? fleetStatistics.RemainingShipsByShipDesign : fleetStatistics.ShipsLostByShipDesign;
				string designs = fields[11 + isLiving];
				// This strips "long[" and "]". For example, "long[A#2]" has length 9, giving
				// Substring(5, 3) = "A#2".
				designs = designs.Substring("long[".Length, designs.Length - "long[]".Length);
				foreach (string design in designs.Split(new string[] { "##" }, StringSplitOptions.RemoveEmptyEntries))
				{
					// Each design reads serial#count, then one
					// "class|salvosFired|damageFired|salvosReceived|damageReceived" group per
					// weapon class.
					string[] parts = design.Split('#');
					ShipDesign shipDesign = fleetStatistics.Empire.DepartmentOfDefense.GetShipDesignBySerial(parts[0]);
					int count = int.Parse(parts[1]);
					// Destroyed ships are counted even when their design serial is unknown.
					if (1 == isLiving)
					{
						fleetStatistics.ShipsLost += count;
					}
					// An unknown design is left out of the per-design counts, but its weapon
					// statistics are still read.
					if (null != shipDesign)
					{
						int previous;
						shipsByShipDesign.TryGetValue(shipDesign, out previous);
						shipsByShipDesign[shipDesign] = previous + count;
					}

					for (int index = 2; index < parts.Length; index++)
					{
						string[] values = parts[index].Split('|');
						BattleSimulation_Ship.Statistics statistics = new BattleSimulation_Ship.Statistics();
						statistics.NumberOfSalvosFired = int.Parse(values[1]);
						statistics.DamageFired = int.Parse(values[2]);
						statistics.NumberOfSalvosReceived = int.Parse(values[3]);
						statistics.DamageReceived = int.Parse(values[4]);

						StaticString weaponClass = values[0];
						BattleSimulation_Ship.Statistics total;
						// Totals per weapon class add up across designs and across the living and
						// destroyed lists.
						if (fleetStatistics.StatisticsByWeaponClass.TryGetValue(weaponClass, out total))
						{
							statistics = total + statistics;
						}
						fleetStatistics.StatisticsByWeaponClass[weaponClass] = statistics;
						fleetStatistics.Statistics += statistics;
					}
				}
			}
			return fleetStatistics;
		}

		#endregion

		/// <summary>
		/// The last known state of a ship; a destroyed ship has a health of -1.
		/// </summary>
		public class ShipStatistics
		{
			public ShipStatistics(int index, float health, float healthMax, float level, ShipDesign design)
			{
				this.Index = index;
				this.Health = health;
				this.HealthMax = healthMax;
				this.Level = level;
				this.Design = design;
			}

			public ShipDesign Design { get; private set; }

			public float Health { get; private set; }

			public float HealthMax { get; private set; }

			public int Index { get; private set; }

			public float Level { get; private set; }

			/// <summary>
			/// "index:health:maxHealth:level:designSerial/", free of the separators of the mail.
			/// </summary>
			public string Encode()
			{
				// The result uses ':' and '/', which are free of the ',', ';' and '#' separators
				// of the mail.
				return string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}:{3}:{4}/", this.Index, this.Health, this.HealthMax, this.Level, (null != this.Design) ? this.Design.Serial : string.Empty);
			}

			internal static ShipStatistics Decode(Empire empire, string value)
			{
				// This reads the layout written by Encode. The caller's split has already removed
				// the trailing '/'.
				string[] fields = value.Split(':');
				ShipDesign design = empire.DepartmentOfDefense.GetShipDesignBySerial(fields[4]);
				return new ShipStatistics(int.Parse(fields[0]), float.Parse(fields[1], CultureInfo.InvariantCulture), float.Parse(fields[2], CultureInfo.InvariantCulture), float.Parse(fields[3], CultureInfo.InvariantCulture), design);
			}
		}
	}

	#endregion
}
