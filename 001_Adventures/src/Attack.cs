/// <summary>
/// TODO
/// </summary>
public class Attack
{
}
