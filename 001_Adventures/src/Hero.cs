using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

/// <summary>
/// A hero of the academy. Hired from the shared pool, it is assigned to a fleet or to a star system
/// whose simulation it then joins; it can be injured, cloned and, with the right abilities, leech
/// dust and science from the foreign systems its fleet orbits.
/// </summary>
public class Hero : SimulationObjectWrapper
{
	#region Fields

	/// <summary>
	/// One bit per empire that may still draw this hero from the pool.
	/// </summary>
	public BitField PoolRecruitmentBits;

	private Hero.Status heroStatus;

	#endregion

	#region Constructors

	public Hero()
	{
		this.HeroAbilities = new List<HeroAbility>();
		this.CanChangeAssignation = true;
		this.heroStatus = Hero.Status.AvailableForRecruitment;
	}

	#endregion

	#region Events

	public delegate void HeroStatusChangedEventHandler(Hero hero);

	public event HeroStatusChangedEventHandler HeroStatusChanged;

	#endregion

	#region Properties

	/// <summary>
	/// The last id given to a hero, shared by all empires.
	/// </summary>
	public static int LastID { get; set; }

	public int ID { get; set; }

	public HeroProfile HeroProfile { get; set; }

	public string FirstName { get; set; }

	public string LastName { get; set; }

	public string Name
	{
		get
		{
			return this.FirstName + " " + this.LastName + this.GetNameSuffix();
		}
	}

	/// <summary>
	/// 0 for an original hero, the clone's rank for a clone.
	/// </summary>
	public int CloneNumber { get; set; }

	public bool IsClone
	{
		get
		{
			return this.CloneNumber > 0;
		}
	}

	public Empire Empire { get; set; }

	public Fleet Fleet { get; set; }

	public StarSystem StarSystem { get; set; }

	public List<HeroAbility> HeroAbilities { get; private set; }

	public Hero.Status HeroStatus
	{
		get
		{
			return this.heroStatus;
		}

		set
		{
			if (value != this.heroStatus)
			{
				this.heroStatus = value;
				if (this.HeroStatusChanged != null)
				{
					this.HeroStatusChanged(this);
				}
			}
		}
	}

	public bool CanChangeAssignation { get; set; }

	public int TurnBeforeChangeAssignation { get; set; }

	/// <summary>
	/// Turns an injured hero waits before leaving the empire.
	/// </summary>
	public int TurnBeforeLeave { get; set; }

	public bool IsLeeching { get; set; }

	#endregion

	#region Methods

	public string GetNameSuffix()
	{
		return this.IsClone ? " " + Hero.ToRoman(this.CloneNumber + 1) : string.Empty;
	}

	/// <summary>
	/// The fixed cost, plus the variable cost raised to the power of the heroes already hired and
	/// scaled up by the hero's level; extraHeroes counts candidates hired before this one.
	/// </summary>
	public float GetRecruitmentCost(Empire empire, int extraHeroes = 0)
	{
		DepartmentOfEducation education = empire.DepartmentOfEducation;
		int heroCount = ((education.Heroes != null) ? education.Heroes.Count : 0) + extraHeroes;
		float level = this.GetPropertyValue(SimulationObjectProperties.Level);
		float cost = education.FixedHeroRecruitmentCost + education.VariableHeroRecruitmentCost * Mathf.Pow(heroCount + 1, education.PowerHeroCountRecruitmentCost);
		return cost * (1f + level * education.HeroRecruitmentLevelRatio);
	}

	/// <summary>
	/// What healing the hero back to idle costs; the more tired, the dearer.
	/// </summary>
	public float GetToIdleCost()
	{
		DepartmentOfEducation education = this.Empire.DepartmentOfEducation;
		return education.HeroHealingCostConstant + education.HeroHealingCostFatigueCoef * this.GetPropertyValue("Fatigue");
	}

	/// <summary>
	/// The abilities the hero may learn now: not learned yet, and all their dependencies learned.
	/// </summary>
	public void GetUnlockableAbilities(ref List<HeroAbility> unlockableAbilities)
	{
		if (unlockableAbilities == null)
		{
			unlockableAbilities = new List<HeroAbility>();
		}

		IDatatable<HeroAbility> abilityDatatable = _Datatables.GetDatatable<IDatatable<HeroAbility>>();
		if (abilityDatatable == null)
		{
			return;
		}

		foreach (HeroAbility ability in abilityDatatable.GetValues())
		{
			if (this.HeroAbilities.Contains(ability) || unlockableAbilities.Contains(ability))
			{
				continue;
			}

			bool dependenciesLearned = true;
			if (ability.AbilitiesDependencies != null)
			{
				for (int index = 0; index < ability.AbilitiesDependencies.Length; index++)
				{
					if (!this.HeroAbilities.Exists(learned => learned.Name == ability.AbilitiesDependencies[index]))
					{
						dependenciesLearned = false;
						break;
					}
				}
			}

			if (dependenciesLearned)
			{
				unlockableAbilities.Add(ability);
			}
		}
	}

	public void Assign(Fleet fleet, bool withDelay)
	{
		Diagnostics.Assert(fleet != null);
		this.Unassign();
		this.DetachFromEmpire();
		this.Fleet = fleet;
		fleet.Hero = this;
		fleet.SimulationObject.AddObject(this.SimulationObject);
		this.HeroStatus = Hero.Status.AssignedToFleet;
		this.StartAssignationDelay(withDelay);
		this.StartLeech();
		fleet.RefreshProperties(false);
	}

	public void Assign(StarSystem starSystem, bool withDelay)
	{
		Diagnostics.Assert(starSystem != null);
		this.Unassign();
		this.DetachFromEmpire();
		this.StarSystem = starSystem;
		starSystem.Hero = this;
		starSystem.SimulationObject.AddObject(this.SimulationObject);
		this.HeroStatus = Hero.Status.AssignedToStarSystem;
		this.StartAssignationDelay(withDelay);
		starSystem.RefreshProperties(false);
	}

	/// <summary>
	/// Brings the hero back from its fleet or system to the empire, idle.
	/// </summary>
	public void Unassign()
	{
		if (this.Fleet != null)
		{
			this.StopLeech();
			Fleet fleet = this.Fleet;
			fleet.SimulationObject.RemoveObject(this.SimulationObject);
			fleet.Hero = null;
			this.Fleet = null;
			fleet.RefreshProperties(false);
		}
		else if (this.StarSystem != null)
		{
			StarSystem starSystem = this.StarSystem;
			starSystem.SimulationObject.RemoveObject(this.SimulationObject);
			starSystem.Hero = null;
			this.StarSystem = null;
			starSystem.RefreshProperties(false);
		}
		else
		{
			return;
		}

		if (this.Empire != null)
		{
			this.Empire.SimulationObject.AddObject(this.SimulationObject);
			this.Empire.RefreshLocalProperties(false);
		}

		this.HeroStatus = Hero.Status.Idle;
	}

	/// <summary>
	/// Counts the assignation delay down.
	/// </summary>
	public void EndTurn()
	{
		if (this.TurnBeforeChangeAssignation > 0)
		{
			this.TurnBeforeChangeAssignation--;
		}

		if (this.TurnBeforeChangeAssignation <= 0)
		{
			this.CanChangeAssignation = true;
		}
	}

	public void StartLeech()
	{
		this.StartLeech((this.Fleet != null) ? this.Fleet.Orbit : null);
	}

	/// <summary>
	/// The hero leeches when its fleet orbits a system of another empire and it gathers something.
	/// </summary>
	public void StartLeech(StarSystem orbit)
	{
		this.IsLeeching = orbit != null && orbit.Empire != null && orbit.Empire != this.Empire && this.Fleet != null
			&& (this.GetPropertyValue(SimulationObjectProperties.MoneyGatheredByLeech) > 0f || this.GetPropertyValue(SimulationObjectProperties.ScienceGatheredByLeech) > 0f);
	}

	public void StopLeech()
	{
		this.IsLeeching = false;
	}

	public void StopLeech(StarSystem orbit)
	{
		this.IsLeeching = false;
	}

	public void UpdateLeech()
	{
		this.StopLeech();
		this.StartLeech();
	}

	/// <summary>
	/// Takes the leeched dust from the orbited system's owner for the hero's empire.
	/// </summary>
	public void GatheringLeech(StarSystem orbit)
	{
		if (!this.IsLeeching || orbit == null || orbit.Empire == null || orbit.Empire == this.Empire)
		{
			return;
		}

		float money = this.GetPropertyValue(SimulationObjectProperties.MoneyGatheredByLeech);
		if (money > 0f)
		{
			money = Mathf.Min(money, orbit.Empire.DepartmentOfTheTreasury.BankAccount);
			orbit.Empire.DepartmentOfTheTreasury.TransferMoney(-money);
			this.Empire.DepartmentOfTheTreasury.TransferMoney(money);
		}
	}

	public override void WriteOuterXml(XmlWriter writer, string elementName = null)
	{
		writer.WriteStartElement(string.IsNullOrEmpty(elementName) ? "Hero" : elementName);
		writer.WriteAttributeString("Profile", (this.HeroProfile != null) ? this.HeroProfile.Name.ToString() : string.Empty);
		writer.WriteAttributeString("ID", this.ID.ToString());
		writer.WriteAttributeString("Status", ((int)this.HeroStatus).ToString());
		writer.WriteAttributeString("FirstName", this.FirstName);
		writer.WriteAttributeString("LastName", this.LastName);
		writer.WriteAttributeString("CloneNumber", this.CloneNumber.ToString());
		writer.WriteAttributeString("CanChangeAssignation", XmlConvert.ToString(this.CanChangeAssignation));
		writer.WriteAttributeString("TurnBeforeChangeAssignation", this.TurnBeforeChangeAssignation.ToString());
		writer.WriteAttributeString("TurnBeforeLeave", this.TurnBeforeLeave.ToString());
		writer.WriteAttributeString("PoolBits", "0x" + this.PoolRecruitmentBits.ToStringHexadecimal());
		string[] abilities = new string[this.HeroAbilities.Count];
		for (int index = 0; index < abilities.Length; index++)
		{
			abilities[index] = this.HeroAbilities[index].Name;
		}

		writer.WriteAttributeString("Abilities", string.Join(",", abilities));
		this.WriteXml(writer);
		writer.WriteEndElement();
	}

	/// <summary>
	/// Reads what WriteOuterXml writes, over a hero made from its profile.
	/// </summary>
	public override void ReadXml(XmlReader reader)
	{
		this.ID = int.Parse(reader.GetAttribute("ID"));
		this.heroStatus = (Hero.Status)int.Parse(reader.GetAttribute("Status"));
		this.FirstName = reader.GetAttribute("FirstName");
		this.LastName = reader.GetAttribute("LastName");
		this.CloneNumber = int.Parse(reader.GetAttribute("CloneNumber"));
		this.CanChangeAssignation = XmlConvert.ToBoolean(reader.GetAttribute("CanChangeAssignation"));
		this.TurnBeforeChangeAssignation = int.Parse(reader.GetAttribute("TurnBeforeChangeAssignation"));
		this.TurnBeforeLeave = int.Parse(reader.GetAttribute("TurnBeforeLeave"));
		this.PoolRecruitmentBits.Bits = Convert.ToUInt32(reader.GetAttribute("PoolBits"), 16);
		string abilities = reader.GetAttribute("Abilities");
		this.HeroAbilities.Clear();
		if (!string.IsNullOrEmpty(abilities))
		{
			IDatatable<HeroAbility> abilityDatatable = _Datatables.GetDatatable<IDatatable<HeroAbility>>();
			foreach (string abilityName in abilities.Split(','))
			{
				HeroAbility ability;
				if (abilityDatatable.TryGetValue(abilityName, out ability))
				{
					this.HeroAbilities.Add(ability);
				}
			}
		}

		if (reader.IsEmptyElement)
		{
			reader.Skip();
			return;
		}

		reader.ReadStartElement();
		reader.MoveToContent();
		while (reader.NodeType == XmlNodeType.Element)
		{
			if (reader.Name == "Simulation")
			{
				base.ReadXml(reader);
			}
			else
			{
				reader.Skip();
			}

			reader.MoveToContent();
		}

		reader.ReadEndElement();
	}

	private void DetachFromEmpire()
	{
		if (this.Empire != null && this.SimulationObject.Parent != null)
		{
			this.Empire.SimulationObject.RemoveObject(this.SimulationObject);
			this.Empire.RefreshLocalProperties(false);
		}
	}

	private void StartAssignationDelay(bool withDelay)
	{
		if (withDelay)
		{
			this.TurnBeforeChangeAssignation = Mathf.Max(1, Mathf.RoundToInt(this.GetPropertyValue("AssignationDelay", 1f)));
			this.CanChangeAssignation = false;
		}
	}

	private static string ToRoman(int number)
	{
		string[] numerals = new string[] { "X", "IX", "V", "IV", "I" };
		int[] values = new int[] { 10, 9, 5, 4, 1 };
		string result = string.Empty;
		for (int index = 0; index < values.Length; index++)
		{
			while (number >= values[index])
			{
				result += numerals[index];
				number -= values[index];
			}
		}

		return result;
	}

	#endregion

	#region Nested types

	public enum Status
	{
		Ok = 0,
		Idle = 1,
		Injured = 2,
		AssignedToFleet = 3,
		AssignedToStarSystem = 4,
		AvailableForRecruitment = 5,
		ReadyToAssign = 6,
	}

	#endregion
}
