/*
 * Victory achievement element with no data of its own; it only sets its category to "Victory".
 */
using System;
using System.Xml.Serialization;

[Serializable, XmlRoot("Victory"), XmlType("Victory")]
public class AchievementDatatableElement_Victory : AchievementDatatableElement
{

    #region Constructors

    public AchievementDatatableElement_Victory()
    {
        Category = "Victory";
    }
    #endregion
}
