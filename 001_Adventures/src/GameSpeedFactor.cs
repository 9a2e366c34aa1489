using System.Xml.Serialization;

/// <summary>
/// A game speed: the factor (descriptors, registry values, personalities) that every empire gets
/// for the speed chosen for the game.
/// </summary>
[XmlRoot("GameSpeed")]
[XmlType("GameSpeed")]
public class GameSpeedFactor : GameFactor
{
	public GameSpeedFactor()
	{
	}
}
