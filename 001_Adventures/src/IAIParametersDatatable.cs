/// <summary>
/// The AI parameters of the game elements, by element name.
/// </summary>
public interface IAIParametersDatatable : IDatatable<AIParametersDatatableElement>
{
}
