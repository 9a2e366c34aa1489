/*
 * Narrative event type that sets its own category and adds a free-form Value string read as an XML
 * attribute. The static StaticString fields are keys that name narrative events.
 */
using System.Xml.Serialization;

public class AchievementDatatableElement_NarrativeEvent : AchievementDatatableElement_Event
{

	#region Constructors
	public AchievementDatatableElement_NarrativeEvent()
		: base()
	{
			// Set after base() runs, so it replaces the category assigned by the base constructor.
			// Derived constructors such as Tutorial and GameIntroduction overwrite it again.
			Category = "NarrativeEvent";
	}
    #endregion

    #region Embedded Types

        /// <summary>
        /// Each key holds the same text as its field name and is compared as a StaticString.
        /// </summary>
        public static StaticString EmpireDeath = "EmpireDeath";
        public static StaticString FirstColonization = "FirstColonization";
        public static StaticString FirstOutpostToColony = "FirstOutpostToColony";
        public static StaticString FirstColonizingPlanetClass3or4 = "FirstColonizingPlanetClass3or4";
        public static StaticString FirstColonizingPlanetClass5 = "FirstColonizingPlanetClass5";
        public static StaticString FirstEncounterWithOtherFaction = "FirstEncounterWithOtherFaction";
        public static StaticString KnowingXPercentGalaxyStar = "KnowingXPercentGalaxyStar";
        public static StaticString PossessingXPercentGalaxyStar = "PossessingXPercentGalaxyStar";
        public static StaticString FirstHeroLevelX = "FirstHeroLevelX";
        public static StaticString FirstHeroLevelY = "FirstHeroLevelY";
        public static StaticString FirstEncounterPirates = "FirstEncounterPirates";
        public static StaticString FirstMediumShipCreated = "FirstMediumShipCreated";
        public static StaticString FirstLargeShipCreated = "FirstLargeShipCreated";
        public static StaticString TechnoUnlockedWormhole = "TechnoUnlockedWormhole";
        public static StaticString TechnoUnlockedFreeMove = "TechnoUnlockedFreeMove";
	#endregion

	#region Xml serialisable fields

		/// <summary>
		/// Stored as given from the Value attribute. Nothing in this type parses or checks it.
		/// </summary>
		[XmlAttribute]
		public string Value
		{
			get;
			set;
		}

	#endregion


	#region Serialized fields

	#endregion

}
