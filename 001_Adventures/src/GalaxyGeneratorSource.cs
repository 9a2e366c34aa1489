/// <summary>
/// Where the galaxy comes from: an XML description, or the external generator.
/// </summary>
public enum GalaxyGeneratorSource
{
	Xml,
	External,
}
