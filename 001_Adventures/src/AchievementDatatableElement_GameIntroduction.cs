/*
 * Narrative event for the game introduction. It adds no data and no behaviour, and only replaces
 * the inherited category with "GameIntroduction".
 */
using UnityEngine;
using Xml = System.Xml;
using System.Xml.Serialization;

public class AchievementDatatableElement_GameIntroduction : AchievementDatatableElement_NarrativeEvent
{
   #region Constructors
        public AchievementDatatableElement_GameIntroduction()
            : base()
        {
            Category = "GameIntroduction";
        }
   #endregion
    #region Serialized fields

    #endregion
    #region Private fields

    #endregion
}
