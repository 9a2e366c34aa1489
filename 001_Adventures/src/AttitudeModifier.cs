/// <summary>
/// TODO
/// </summary>
public class AttitudeModifier
{
}
