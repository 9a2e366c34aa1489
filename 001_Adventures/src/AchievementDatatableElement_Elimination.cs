/*
 * Puts an achievement entry in the Elimination category; it adds no behaviour of its own.
 */
using System;
using System.Xml.Serialization;

[XmlRoot("Elimination")]
[XmlType("Elimination")]
[System.Serializable]
public class AchievementDatatableElement_Elimination : AchievementDatatableElement
{
	public AchievementDatatableElement_Elimination()
	{
		Category = "Elimination";
	}
}
