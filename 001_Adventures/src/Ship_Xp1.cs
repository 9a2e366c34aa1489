/// <summary>
/// The ship of the expansion, created in place of a plain ship when the expansion is activated.
/// </summary>
public class Ship_Xp1 : Ship
{
}
