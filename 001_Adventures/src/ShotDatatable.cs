/// <summary>
/// The shots of the battle cinematics, by name.
/// </summary>
public class ShotDatatable : Datatable<Shot>
{
}
