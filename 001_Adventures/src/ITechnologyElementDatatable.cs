/// <summary>
/// The technologies, by name.
/// </summary>
public interface ITechnologyElementDatatable : IDatatable<Technology>
{
}
