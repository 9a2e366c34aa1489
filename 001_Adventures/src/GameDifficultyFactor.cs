/*
 * Difficulty option read by XmlSerializer as a GameDifficulty element, adding a score multiplier
 * attribute and nested Parameters factors.
 */
using System.Xml.Serialization;


[XmlRoot("GameDifficulty")]
[XmlType("GameDifficulty")]
public class GameDifficultyFactor : GameFactor
{
    public GameDifficultyFactor()
    {
    }

    [XmlAttribute("ScoreMultiplierBonus")]
    public float ScoreMultiplierBonus { get; set; }

    [XmlElement("Parameters")]
    public GameFactor[] GameFactors { get; set; }
};
