/// <summary>
/// TODO
/// </summary>
public class Commando
{
}
