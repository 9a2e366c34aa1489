/// <summary>
/// TODO
/// </summary>
public class NetworkMessage
{
}
