using System;
using System.Xml.Serialization;

/// <summary>
/// Data row for one kind of attitude modifier, the base of the simple (constant trend) and custom
/// (stepped) kinds. The static names are the lookup keys of the modifiers the game pushes.
/// </summary>
[Serializable]
public class AttitudeModifierDatatableElement : IDatatableElement
{
	#region Fields

	/// <summary>
	/// Each key must equal a row's Name in the modifier data; renaming either side alone breaks the
	/// lookup.
	/// </summary>
	public static readonly StaticString Alliance = "DiplomaticAttitudeModifierAlliance";
	public static readonly StaticString AnotherAlliance = "DiplomaticAttitudeModifierAnotherAlliance";
	public static readonly StaticString BrokenExchange = "DiplomaticAttitudeModifierBrokenExchange";
	public static readonly StaticString CeaseFire = "DiplomaticAttitudeModifierCeaseFire";
	public static readonly StaticString CommonEnemy = "DiplomaticAttitudeModifierCommonEnemy";
	public static readonly StaticString CommonFriends = "DiplomaticAttitudeModifierCommonFriends";
	public static readonly StaticString ConnectionSpaceTense = "DiplomaticAttitudeModifierConnectionSpaceTense";
	public static readonly StaticString CooperationAgreementTreaty = "DiplomaticAttitudeModifierCooperationAgreementTreaty";
	public static readonly StaticString CurrentExchanges = "DiplomaticAttitudeModifierCurrentExchanges";
	public static readonly StaticString Donations = "DiplomaticAttitudeModifierDonations";
	public static readonly StaticString LivingSpaceTense = "DiplomaticAttitudeModifierLivingSpaceTense";
	public static readonly StaticString MilitaryBalance = "DiplomaticAttitudeModifierMilitaryBalance";
	public static readonly StaticString MilitaryPowerPity = "DiplomaticAttitudeModifierMilitaryPowerPity";
	public static readonly StaticString MilitaryPowerRespect = "DiplomaticAttitudeModifierMilitaryPowerRespect";
	public static readonly StaticString MilitaryPowerTense = "DiplomaticAttitudeModifierMilitaryPowerTense";
	public static readonly StaticString MilitaryPowerWeakness = "DiplomaticAttitudeModifierMilitaryPowerWeakness";
	public static readonly StaticString OpenBordersTreaty = "DiplomaticAttitudeModifierOpenBordersTreaty";
	public static readonly StaticString OwningLegitimateTerritory = "DiplomaticAttitudeModifierOwningLegitimateTerritory";
	public static readonly StaticString PastExchanges = "DiplomaticAttitudeModifierPastExchanges";
	public static readonly StaticString PastWar = "DiplomaticAttitudeModifierPastWar";
	public static readonly StaticString Peaceful = "DiplomaticAttitudeModifierPeaceful";
	public static readonly StaticString PropositionRefusal = "DiplomaticAttitudeModifierPropositionRefusal";
	public static readonly StaticString ScoreTense = "DiplomaticAttitudeModifierScoreTense";
	public static readonly StaticString SecuringNeighbourhood = "DiplomaticAttitudeModifierSecuringNeighbourhood";
	public static readonly StaticString War = "DiplomaticAttitudeModifierWar";

	#endregion

	/// <summary>
	/// Defaults to the full attitude score range. Rows that leave out LimitMin or LimitMax are
	/// bounded only by Attitude.ScoreMin or Attitude.ScoreMax, because the serializer sets only the
	/// attributes present.
	/// </summary>
	public AttitudeModifierDatatableElement()
	{
		this.LimitMin = Attitude.ScoreMin;
		this.LimitMax = Attitude.ScoreMax;
	}

	#region Properties

	[XmlIgnore]
	public StaticString Name { get; set; }

	/// <summary>
	/// Name is ignored by the serializer. The XML attribute reaches it through this string,
	/// converted in both directions.
	/// </summary>
	[XmlAttribute("Name")]
	public string XmlSerializableName
	{
		get { return this.Name; }
		set { this.Name = value; }
	}

	/// <summary>
	/// The bounds of the value of a modifier of this kind.
	/// </summary>
	[XmlAttribute("LimitMin")]
	public float LimitMin { get; set; }

	[XmlAttribute("LimitMax")]
	public float LimitMax { get; set; }

	#endregion
}
