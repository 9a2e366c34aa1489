/*
 * Tutorial step data read from XML. Each tutorial holds an ordered array of frames and the name of
 * the tutorial that follows it. A frame is an image, a title, a text and positioned items. The
 * static fields list the tutorial keys.
 */
using System;
using UnityEngine;
using System.Xml;
using System.Xml.Serialization;



/// <summary>
/// Derives from NarrativeEvent, so it also carries the Value attribute, and its category is
/// overwritten to "Tutorial".
/// </summary>
public class AchievementDatatableElement_Tutorial : AchievementDatatableElement_NarrativeEvent
{
	#region Constructors
	 public AchievementDatatableElement_Tutorial()
            : base()
        {
            Category = "Tutorial";
            this._GuiDatatableElement = new _GuiDatatableElement();
            // Starts as an empty array rather than null, so a tutorial built without Frame
            // elements still has a zero-length array.
            Frames = new Frame[0];
        }
    #endregion
    #region Xml serialisable fields
		/// <summary>
		/// Each Frame child element becomes one entry, in document order.
		/// </summary>
		[XmlElement(Type = typeof(Frame), ElementName = "Frame")]
		public Frame[] Frames { get; set; }

		/// <summary>
		/// Name of the tutorial to show next, read from the Next attribute. No lookup or check
		/// happens on it here.
		/// </summary>
		[XmlAttribute("Next")]
		public string NextAchievement { get; set; }

	#endregion
    #region Serialized fields


    #endregion
    #region Private Types

    /// <summary>
    /// One tutorial screen, made of image, title and text attributes plus Item children.
    /// </summary>
    [Serializable]
    public class Frame
    {

        #region Constructors

        public Frame()
        {
        }

        #endregion

        #region Serialized fields

        #endregion

        #region Xml serializable fields

            [XmlAttribute]
            public string Image { get; set; }

            /// <summary>
            /// Filled from the Item child elements, in document order.
            /// </summary>
            [XmlElement(Type = typeof(Item), ElementName = "Item")]
            public Item[] Items { get; set; }

            [XmlAttribute]
            public string Text { get; set; }

            [XmlAttribute]
            public string Title { get; set; }
    
        #endregion

        #region Public methods

        #endregion

        #region Private methods

        #endregion
    }

    /// <summary>
    /// A numbered piece of text placed at X, Y. Index, X and Y are integer attributes, so
    /// non-numeric values fail deserialization.
    /// </summary>
    [Serializable]
    public class Item
    {

        #region Constructors

        public Item()
        {

        }

        #endregion

        #region Xml serializable fields

        [XmlAttribute]
        public int Index { get; set; }

        [XmlAttribute]
        public string Text { get; set; }

        /// <summary>
        /// X and Y are stored as given; this type applies no unit or range to them.
        /// </summary>
        [XmlAttribute]
        public int X { get; set; }

        [XmlAttribute]
        public int Y { get; set; }

        #endregion
    }
    #endregion
    #region Static Tutorial's achievements names
        /// <summary>
        /// Keys for tutorial achievements, each built from the same text as its field name.
        /// FactionMovieIntroduction is listed with them.
        /// </summary>
        public static StaticString TutorialWelcome = new StaticString("TutorialWelcome");
        public static StaticString TutorialGalaxyView = new StaticString("TutorialGalaxyView");
        public static StaticString TutorialSystemView = new StaticString("TutorialSystemView");
        public static StaticString TutorialSystemViewContinued = new StaticString("TutorialSystemViewContinued");
        public static StaticString TutorialPlanetView = new StaticString("TutorialPlanetView");
        public static StaticString TutorialPlanetViewContinued = new StaticString("TutorialPlanetViewContinued");
        public static StaticString TutorialFleetControlPanel = new StaticString("TutorialFleetControlPanel");
        public static StaticString TutorialEmpireView = new StaticString("TutorialEmpireView");
        public static StaticString TutorialEmpireViewContinued = new StaticString("TutorialEmpireViewContinued");
        public static StaticString TutorialResearchView = new StaticString("TutorialResearchView");
        public static StaticString TutorialResearchViewContinued = new StaticString("TutorialResearchViewContinued");
        public static StaticString TutorialMilitaryView = new StaticString("TutorialMilitaryView");
        public static StaticString TutorialMilitaryViewContinued = new StaticString("TutorialMilitaryViewContinued");
        public static StaticString TutorialShipDesignView = new StaticString("TutorialShipDesignView");
        public static StaticString TutorialShipDesignViewContinued = new StaticString("TutorialShipDesignViewContinued");
        public static StaticString TutorialDiplomacyView = new StaticString("TutorialDiplomacyView");
        public static StaticString TutorialNegotiationView = new StaticString("TutorialNegotiationView");
        public static StaticString TutorialEmpireInformationView = new StaticString("TutorialEmpireInformationView");
        public static StaticString TutorialAcademyView = new StaticString("TutorialAcademyView");
        public static StaticString TutorialHeroInspectionView = new StaticString("TutorialHeroInspectionView");
        public static StaticString TutorialEncounterPanel = new StaticString("TutorialEncounterPanel");
        public static StaticString TutorialBattleView = new StaticString("TutorialBattleView");
        public static StaticString TutorialBattleViewContinued = new StaticString("TutorialBattleViewContinued");
        public static StaticString TutorialActionChoicePanel = new StaticString("TutorialActionChoicePanel");
        public static StaticString TutorialEncounterPanelReport = new StaticString("TutorialEncounterPanelReport");
        public static StaticString TutorialEmpireExpansion = new StaticString("TutorialEmpireExpansion");
        public static StaticString FactionMovieIntroduction = new StaticString("FactionMovieIntroduction");
    #endregion
}
