/*
 * Tracks one empire's war against another empire. It holds the owner's ongoing attacks and the
 * defense zones assigned to this front, ticks and updates those attacks each turn, creates new
 * attacks against the other empire's star systems, and saves or restores the zone list.
 * UpdateUnderWarDefenseZone chooses which of the owner's defense zones face the enemy and moves
 * existing attacks onto them. UpdateAttacks then counts down the preparation delay, drops finished
 * attacks and fills zones up to MaxAttackPerZone. On load, ReadXml keeps the zone indices as text,
 * and PostDeserialize must later be called with the defense zones to rebuild both lists.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;


/// <summary>
/// Represents an war front, that can have multiple offensive and defensive task force.
/// </summary>
public class WarFront
{
	List<Attack> onGoingAttack = new List<Attack>();
	List<DefenseZone> onWarDefenseZones = new List<DefenseZone>();


	/// <summary>
	/// Comma-separated star system indices of the front zones' rally points; set by ReadXml,
	/// consumed by PostDeserialize and rebuilt on each WriteXml.
	/// </summary>
	string deserializedWarDefenseZones = string.Empty;

	/// <summary>
	/// Initializes a new instance of the <see cref="WarFront"/> class.
	/// </summary>
	/// <param name="owner">The owner.</param>
	/// <param name="other">The other.</param>
	/// <param name="turnBeforeAttack">The turn before attack.</param>
	public WarFront(Empire owner, Empire other, int turnBeforeAttack)
	{
		this.Owner = owner;
		this.Other = other;
		this.TurnBeforeAttack = turnBeforeAttack;
	}

	/// <summary>
	/// Gets or sets a value indicating whether this <see cref="WarFront"/> can attack
	/// </summary>
	/// <value>
	///   <c>true</c> if this instance can attack; otherwise, <c>false</c>.
	/// </value>
	public bool CanAttack
	{
		get;
		set;
	}

	/// <summary>
	/// Gets or sets the turn before attack.
	/// </summary>
	/// <value>
	/// The turn before attack.
	/// </value>
	public int TurnBeforeAttack
	{
		get;
		set;
	}

	/// <summary>
	/// Gets the max attack per zone.
	/// </summary>
	/// <value>
	/// The max attack per zone.
	/// </value>
	public int MaxAttackPerZone
	{
		get;
		set;
	}

	/// <summary>
	/// Gets the owner.
	/// </summary>
	/// <value>
	/// The owner.
	/// </value>
	public Empire Owner
	{
		get;
		private set;
	}

	/// <summary>
	/// Gets the other.
	/// </summary>
	/// <value>
	/// The other.
	/// </value>
	public Empire Other
	{
		get;
		private set;
	}

	/// <summary>
	/// Gets the on going attacks.
	/// </summary>
	/// <value>
	/// The on going attacks.
	/// </value>
	public List<Attack> OnGoingAttacks
	{
		get
		{
			return this.onGoingAttack;
		}
	}

	/// <summary>
	/// Disposes this war front. (release every task force)
	/// </summary>
	public void Dispose()
	{
		for (int i = 0; i < this.OnGoingAttacks.Count; i++)
			this.OnGoingAttacks[i].Dispose();
		this.OnGoingAttacks.Clear();
	}

	/// <summary>
	/// Ticks this instance.
	/// </summary>
	public void Tick()
	{
		for (int i = 0; i < this.OnGoingAttacks.Count; i++)
			this.OnGoingAttacks[i].Tick();
	}

	/// <summary>
	/// Registers a fleet into the proper task force.
	/// </summary>
	/// <param name="fleet">The fleet.</param>
	/// <returns></returns>
	public bool FleetAdded(Fleet fleet)
	{
		// Offers the fleet to each attack in list order; the first attack that accepts it ends the
		// search, so one call places the fleet in at most one attack.
		for (int i = 0; i < this.OnGoingAttacks.Count; i++)
		{
			if (this.OnGoingAttacks[i].AssignFleet(fleet))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Unregisters a fleet from the a task force.
	/// </summary>
	/// <param name="fleet">The fleet.</param>
	/// <returns></returns>
	public bool FleetRemoved(Fleet fleet)
	{
		for (int i = 0; i < this.OnGoingAttacks.Count; i++)
		{
			if (this.OnGoingAttacks[i].UnAssignFleet(fleet))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Refreshes the fleets of every task force.
	/// </summary>
	public void RefreshFleets()
	{
		for (int i = 0; i < this.OnGoingAttacks.Count; i++)
			this.onGoingAttack[i].RefreshFleets();
	}

	/// <summary>
	/// Writes into xml.
	/// </summary>
	/// <param name="writer">The writer.</param>
	public void WriteXml(XmlWriter writer)
	{
		writer.WriteStartElement("OnGoingWar");
		writer.WriteAttributeString("Other", Other.Index.ToString());
		writer.WriteAttributeString("TurnBeforeAttack", this.TurnBeforeAttack.ToString());
		// Rebuilt from scratch on every save; for example, zones rallying at systems 4 and 9
		// produce "4,9".
		this.deserializedWarDefenseZones = string.Empty;
		for (int i = 0; i < this.onWarDefenseZones.Count; i++)
		{
			if (i > 0)	
				this.deserializedWarDefenseZones += ",";	
			this.deserializedWarDefenseZones += this.onWarDefenseZones[i].GarnisonRalliementPoint.Index;
		}
		writer.WriteAttributeString("DefenseZones", this.deserializedWarDefenseZones);
		writer.WriteEndElement();
	}

	public void UpdateUnderWarDefenseZone(List<DefenseZone> defenseZones)
	{
		// An empty list is rejected before onWarDefenseZones is cleared, so the previous front
		// zones stay in place.
		if (defenseZones.Count == 0)
		{
			Diagnostics.LogWarning("[WarFront] UpdateUnderWarDefenseZone: invalid empty defenseZones for empire " + this.Owner.Index);
			return;
		}
		this.onWarDefenseZones.Clear();
		// Gathers the other empire's systems whose AI settings for the owner record a closest
		// owner system; these are the contact points of the front.
		List<AIStarSystemSettings> starSystems = new List<AIStarSystemSettings>();
		for (int i = 0; i < this.Other.DepartmentOfTheInterior.StarSystems.Count; i++)
		{
			AIStarSystemSettings entry = this.Other.DepartmentOfTheInterior.StarSystems[i].GetAISettings(this.Owner);
			if (entry.MyEmpireClosestSystem != null)
			{
				starSystems.Add(entry);
			}
		}
		// With no contact point known, the first defense zone becomes the default, so
		// onWarDefenseZones is never left empty.
		if (starSystems.Count == 0)
		{
			this.onWarDefenseZones.Add(defenseZones[0]);
		}
		else
		{
			// Sorted by ascending TurnToReach. The nearest system is always used and the others
			// only when under 5 turns away. For example, with turns 2, 4 and 7, the systems at 2
			// and 4 are used; with 6 and 8, only the system at 6 is used.
			starSystems.Sort((AIStarSystemSettings left, AIStarSystemSettings right) => { return left.TurnToReach.CompareTo(right.TurnToReach); });
			for (int j = 0; j < starSystems.Count; j++)
			{
				if (starSystems[j].TurnToReach >= 5 && j != 0)
				{
					continue;
				}
				// A zone joins the front when one of its interceptions rallies at the owner system
				// closest to that enemy system; the Contains check keeps each zone in the list
				// only once.
				for (int i = 0; i < defenseZones.Count; i++)
				{
					if (this.onWarDefenseZones.Contains(defenseZones[i]))
					{
						continue;
					}
					Interception match = defenseZones[i].Interceptions.Find((Interception entry) => { return entry.GarnisonRalliementPoint == starSystems[j].MyEmpireClosestSystem; });
					if (match != null)
					{
						this.onWarDefenseZones.Add(defenseZones[i]);
					}
				}
			}
			if (this.onWarDefenseZones.Count == 0)
			{
				this.onWarDefenseZones.Add(defenseZones[0]);
			}
		}
		// Second pass over the attacks. Attacks without a rally point, empty attacks, a later
		// attack on an already handled system and attacks on systems the owner now holds are
		// disposed and removed; i-- keeps the index on the element that slid down after RemoveAt.
		List<StarSystem> treatedStarsystems = new List<StarSystem>();
		for (int i = 0; i < this.OnGoingAttacks.Count; i++)
		{
			if (this.OnGoingAttacks[i].GarnisonRalliementPoint == null)
			{
				Diagnostics.LogWarning("[WarFront] UpdateUnderWarDefenseZone : GarnisonRalliementPoint is null");
				this.OnGoingAttacks[i].Dispose();
				this.OnGoingAttacks.RemoveAt(i);
				i--;
			}
			else if (this.OnGoingAttacks[i].IsEmpty == true)
			{
				this.OnGoingAttacks[i].Dispose();
				this.OnGoingAttacks.RemoveAt(i);
				i--;
			}
			else if (treatedStarsystems.Contains(this.OnGoingAttacks[i].GarnisonRalliementPoint))
			{
				Diagnostics.LogWarning("[WarFront] UpdateUnderWarDefenseZone : GarnisonRalliementPoint is null");
				this.OnGoingAttacks[i].Dispose();
				this.OnGoingAttacks.RemoveAt(i);
				i--;
			}
			else
			{
				treatedStarsystems.Add(this.OnGoingAttacks[i].GarnisonRalliementPoint);
				if (this.OnGoingAttacks[i].GarnisonRalliementPoint.Empire == this.Owner)
				{
					this.OnGoingAttacks[i].Dispose();
					this.OnGoingAttacks.RemoveAt(i);
					i--;
				}
				else
				{
					DefenseZone onWarDefenseZone = null;
					if (this.OnGoingAttacks[i].DefenseZone != null)
					{
						// An attack whose zone is already on the front keeps it unchanged.
						if (this.onWarDefenseZones.Contains(this.OnGoingAttacks[i].DefenseZone) == true)
						{
							continue;
						}
						// Otherwise the attack moves to a front zone that has an interception
						// rallying where its old zone rallies, or else to the first front zone. It
						// is removed from the old zone's Attacks and added to the new zone's
						// Attacks once.
						for (int j = 0; j < this.onWarDefenseZones.Count; j++)
						{
							Interception match = this.onWarDefenseZones[j].Interceptions.Find((Interception entry) => { return entry.GarnisonRalliementPoint == this.OnGoingAttacks[i].DefenseZone.GarnisonRalliementPoint; });
							if (match != null)
							{
								onWarDefenseZone = this.onWarDefenseZones[j];
								break;
							}
						}
					}
					if (onWarDefenseZone == null)
					{
						onWarDefenseZone = this.onWarDefenseZones[0];
					}
					if (this.OnGoingAttacks[i].DefenseZone != null)
						this.OnGoingAttacks[i].DefenseZone.Attacks.Remove(this.OnGoingAttacks[i]);
					this.OnGoingAttacks[i].ChangeDefenseZone(onWarDefenseZone);
					if (onWarDefenseZone.Attacks.Contains(this.OnGoingAttacks[i]) == false)
						onWarDefenseZone.Attacks.Add(this.OnGoingAttacks[i]);
				}
			}
		}
	}

	/// <summary>
	/// Updates the attacks.
	/// </summary>
	public void UpdateAttacks()
	{
		// Counts the preparation delay down, stopping at 0.
		if (0 < this.TurnBeforeAttack)
			this.TurnBeforeAttack--;

		// Descending Priority, so higher-priority attacks update first.
		this.OnGoingAttacks.Sort((Attack left, Attack right) => { return -1 * left.Priority.CompareTo(right.Priority); });

		for (int i = 0; i < this.OnGoingAttacks.Count; i++)
		{
			// Every attack is marked as preparing while the delay lasts. An attack that becomes
			// Ready while preparing sets TurnBeforeAttack to 0 and is updated again out of
			// preparation mode, so the attacks after it in this loop are no longer marked as
			// preparing.
			this.OnGoingAttacks[i].IsPreparingWar = this.TurnBeforeAttack > 0;
			this.OnGoingAttacks[i].Update();
			// Attacks with no rally point, or whose target now belongs to the owner, are disposed
			// and dropped.
			if (this.onGoingAttack[i].GarnisonRalliementPoint == null || this.OnGoingAttacks[i].GarnisonRalliementPoint.Empire == this.Owner)
			{
				this.OnGoingAttacks[i].Dispose();
				this.OnGoingAttacks.RemoveAt(i);
				i--;
			}
			else if (this.OnGoingAttacks[i].Ready == true && this.OnGoingAttacks[i].IsPreparingWar == true)
			{
				this.TurnBeforeAttack = 0;
				this.OnGoingAttacks[i].IsPreparingWar = false;
				this.OnGoingAttacks[i].Update();
			}
		}

		// Each front zone holding fewer than MaxAttackPerZone attacks gets at most one new attack
		// per call, aimed at targets[0]. When a zone yields no target the loop stops, and later
		// zones get no new attack this turn. With MaxAttackPerZone left at 0, no attack is
		// created.
		for (int i = 0; i < this.onWarDefenseZones.Count; i++)
		{
			if (this.onWarDefenseZones[i].Attacks.Count < this.MaxAttackPerZone)
			{
				List<AIStarSystemSettings> targets;
				this.GetTargetsFrom(this.onWarDefenseZones[i], out targets);
				if (targets == null || targets.Count == 0)
				{
					break;
				}
				// The new attack is registered both on the front and in its zone, and it starts in
				// preparation mode while a delay remains.
				Attack nouv = new Attack(this.Owner, this.onWarDefenseZones[i], targets[0].StarSystem, this.TurnBeforeAttack > 0);
				this.OnGoingAttacks.Add(nouv);
				this.onWarDefenseZones[i].Attacks.Add(nouv);
			}
		}
	}

	/// <summary>
	/// Posts the deserialize.
	/// </summary>
	/// <param name="defenseZones">The defense zones.</param>
	public void PostDeserialize(List<DefenseZone> defenseZones)
	{
		if (string.IsNullOrEmpty(this.deserializedWarDefenseZones))
		{
			// Backward compatibility: in minisave before onWarDefenseZones was introduced
			Attack attackObj = null;
			// Every attack whose target belongs to the other empire is taken, and each zone
			// holding at least one such attack becomes a front zone.
			bool isAdded = false;
			for (int i = 0; i < defenseZones.Count; i++)
			{
				isAdded = false;
				for (int j = 0; j < defenseZones[i].Attacks.Count; j++)
				{
					attackObj = defenseZones[i].Attacks[j];
					if (attackObj.GarnisonRalliementPoint != null && attackObj.GarnisonRalliementPoint.Empire == this.Other)
					{
						isAdded = true;
						this.onGoingAttack.Add(attackObj);
					}
				}
				if (isAdded == true)
				{
					this.onWarDefenseZones.Add(defenseZones[i]);
				}
			}
		}
		else
		{
			// Each saved index is matched against the zones' rally point indices; a match restores
			// that zone together with all of its attacks.
			string[] tab = this.deserializedWarDefenseZones.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < tab.Length; i++)
			{
				int starSystemIndex = int.Parse(tab[i]);
				for (int j = 0; j < defenseZones.Count; j++)
				{
					if (starSystemIndex == defenseZones[j].GarnisonRalliementPoint.Index)
					{
						this.onWarDefenseZones.Add(defenseZones[j]);
						this.onGoingAttack.AddRange(defenseZones[j].Attacks);
					}
				}
			}
		}
	}

	/// <summary>
	/// Reads the specified from an xml reader.
	/// </summary>
	/// <param name="reader">The reader.</param>
	public void ReadXml(XmlReader reader)
	{
		// A missing or empty attribute leaves TurnBeforeAttack unchanged.
		string attribute = reader.GetAttribute("TurnBeforeAttack");
		if (attribute != null && attribute != string.Empty)
		{
			TurnBeforeAttack = int.Parse(attribute);
		}
		// Kept as text only; GetAttribute returns null when the attribute is absent, and
		// PostDeserialize treats null like an empty string.
		this.deserializedWarDefenseZones = reader.GetAttribute("DefenseZones");

		// The element has no content to read; either the open and close pair or the empty element
		// is consumed, so the reader ends up past it.
		if (!reader.IsEmptyElement)
		{
			reader.ReadStartElement("OnGoingWar");
			reader.ReadEndElement();
		}
		else
		{
			reader.Skip();
		}


	}

	/// <summary>
	/// Keeps the other empire's systems that the owner's alliance has explored (any matching
	/// exploration bit) and that this front is not already attacking.
	/// </summary>
	private void GetTargetsFrom(DefenseZone defenseZone, out List<AIStarSystemSettings> targets)
	{
		bool isDefenseExpert = this.Owner.SimulationObject.Tags.Contains("AffinityHissho");
		targets = new List<AIStarSystemSettings>();
		for (int i = 0; i < Other.DepartmentOfTheInterior.StarSystems.Count; i++)
		{
			if (Other.DepartmentOfTheInterior.StarSystems[i].ExplorationBits.AnyOn((BitField.Flag)Owner.AllianceBits.Bits))
			{
				bool isOnGoingAttackTo = false;
				for (int j = 0; j < this.OnGoingAttacks.Count; j++)
				{
					if (this.OnGoingAttacks[j].GarnisonRalliementPoint == Other.DepartmentOfTheInterior.StarSystems[i])
					{
						isOnGoingAttackTo = true;
						break;
					}
				}
				if (isOnGoingAttackTo == true)
				{
					continue;
				}
				AIStarSystemSettings entry = Other.DepartmentOfTheInterior.StarSystems[i].GetAISettings(Owner);
				// With the tag, unreachable systems (TurnToReach equal to int.MaxValue) are
				// skipped and BushidoScore is invasion defense divided by the zone's orbiting
				// military power, times the turns to reach; for example, 30 / 60 × 4 = 2. Without
				// the tag, only systems with a positive AttackScore qualify.
				if (isDefenseExpert == true)
				{
					if (entry.TurnToReach == int.MaxValue)
					{
						continue;
					}
					entry.BushidoScore = Other.DepartmentOfTheInterior.StarSystems[i].GetPropertyValue(SimulationObjectProperties.SystemInvasionDefense) / defenseZone.OrbitingMilitaryPower * entry.TurnToReach;
				}
				else if (entry.AttackScore <= 0f)
				{
					continue;
				}
				targets.Add(entry);
			}
		}
		if (targets.Count != 0)
		{
			// Sorted by ascending BushidoScore unless the faction trait is at its maximum;
			// otherwise, as in the untagged case, by descending AttackScore. The caller takes
			// targets[0].
			if (isDefenseExpert == true && Owner.DepartmentOfTheInterior.IsCumulableFactionTraitToTheMax("AffinityHisshoInvasionVictory") == false)
			{
				targets.Sort((AIStarSystemSettings left, AIStarSystemSettings right) => { return left.BushidoScore.CompareTo(right.BushidoScore); });
			}
			else
			{
				targets.Sort((AIStarSystemSettings left, AIStarSystemSettings right) => { return -1 * left.AttackScore.CompareTo(right.AttackScore); });
			}
		}
	}

}
