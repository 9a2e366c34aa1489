/// <summary>
/// TODO
/// </summary>
public class Attitude
{
}
