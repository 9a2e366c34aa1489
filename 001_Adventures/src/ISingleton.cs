/// <summary>
/// Marks a class of which only one instance is expected.
/// </summary>
public interface ISingleton
{
}
