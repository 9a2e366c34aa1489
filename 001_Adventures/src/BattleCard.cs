using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// A battle action a fleet may play in a battle phase. Its family and the family it counters
/// decide whether it plays countered, regular or as a counter; each outcome has its own pack of
/// actions, named after the runtime tag of the outcome.
/// </summary>
[Serializable]
[XmlType("BattleCard")]
public class BattleCard : BaseElement, ICloneable
{
	public BattleCard()
	{
		this.Tags = new Tags();
		this.RuntimeTags = new Tags();
		this.Actions = new BattleCard.Pack[0];
	}

	#region Properties

	public static BattleCardFamily[] Families { get; set; }

	[XmlElement("Pack")]
	public BattleCard.Pack[] Actions { get; set; }

	/// <summary>
	/// The family this card counters.
	/// </summary>
	[XmlIgnore]
	public StaticString Counter { get; set; }

	/// <summary>
	/// Interpreter path on the fleet telling whether the card can be played now.
	/// </summary>
	[XmlElement("EnablePathsPrerequisites")]
	public string EnablePathsPrerequisites { get; set; }

	[XmlIgnore]
	public StaticString Family { get; set; }

	[XmlIgnore]
	public Tags RuntimeTags { get; set; }

	[XmlIgnore]
	public Tags Tags { get; set; }

	[XmlAttribute("Counter")]
	public string XmlSerializableCounter
	{
		get { return this.Counter; }
		set { this.Counter = value; }
	}

	[XmlAttribute("Family")]
	public string XmlSerializableFamily
	{
		get { return this.Family; }
		set { this.Family = value; }
	}

	[XmlElement("Tags")]
	public string XmlSerializableTags
	{
		get { return this.Tags != null ? this.Tags.ToString() : string.Empty; }
		set { this.Tags = new Tags(value, ';'); }
	}

	#endregion

	#region Methods

	/// <summary>
	/// The cards of the datatable that the fleet's empire has unlocked and whose prerequisites the
	/// fleet meets.
	/// </summary>
	public static BattleCard[] Deck(Fleet fleet)
	{
		Diagnostics.Assert(null != fleet);
		IDatatable<BattleCard> datatable = _Datatables.GetDatatable<IDatatable<BattleCard>>();
		Diagnostics.Assert(null != datatable);

		List<BattleCard> deck = new List<BattleCard>();
		InterpreterContext interpreterContext = new InterpreterContext(fleet.SimulationObject);
		foreach (BattleCard battleCard in datatable.GetValues())
		{
			if (battleCard.CheckUnlocked(fleet.Empire.DepartmentOfScience) && battleCard.CheckPrerequisites(fleet.Empire, fleet.SimulationObject, interpreterContext))
			{
				deck.Add(battleCard);
			}
		}
		return deck.ToArray();
	}

	public bool CheckEnablePrerequisites(SimulationObject context)
	{
		if (string.IsNullOrEmpty(this.EnablePathsPrerequisites))
		{
			return true;
		}

		string[] infix = global::Interpreter.InfixTransform(this.EnablePathsPrerequisites);
		object result = global::Interpreter.Execute(infix, new InterpreterContext(context));
		if (result is bool)
		{
			return (bool)result;
		}

		Diagnostics.LogWarning("[BattleCard] CheckEnablePrerequisites: path check does not return a boolean value (" + this.Name + ").");
		return true;
	}

	public object Clone()
	{
		BattleCard battleCard = (BattleCard)this.MemberwiseClone();
		battleCard.RuntimeTags = new Tags();
		return battleCard;
	}

	public bool DoesCounter(BattleCard battleCard)
	{
		return null != battleCard && !string.IsNullOrEmpty(this.Counter) && this.Counter == battleCard.Family;
	}

	public bool DoesGetCounteredBy(BattleCard battleCard)
	{
		return null != battleCard && battleCard.DoesCounter(this);
	}

	/// <summary>
	/// The card's cost with the bonuses of the hero leading the fleet, or of the empire without
	/// one.
	/// </summary>
	public float GetCost(Empire empire, Hero hero)
	{
		SimulationObjectWrapper context = (null != hero) ? (SimulationObjectWrapper)hero : empire;
		return this.GetCost(empire, context);
	}

	#endregion

	#region Nested types

	/// <summary>
	/// The actions played for one outcome of the card.
	/// </summary>
	[Serializable]
	public class Pack
	{
		[XmlElement(Type = typeof(BattleAction_Effect), ElementName = "Effect")]
		[XmlElement(Type = typeof(BattleAction_Descriptor), ElementName = "Descriptor")]
		[XmlElement(Type = typeof(BattleAction_Retreat), ElementName = "Retreat")]
		public BattleAction[] BattleActions { get; set; }

		[XmlAttribute("Name")]
		public string Name { get; set; }
	}

	#endregion
}
