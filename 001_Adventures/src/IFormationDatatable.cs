/// <summary>
/// Gives the formation table a type of its own; it adds no members.
/// </summary>
public interface IFormationDatatable : IDatatable<Formation>
{
}
