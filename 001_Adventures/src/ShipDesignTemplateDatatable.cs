/// <summary>
/// The templates that the AI designs its ships from, read from the repository target
/// "ShipDesignTemplate".
/// </summary>
public class ShipDesignTemplateDatatable : Datatable<ShipDesignTemplate>
{
}
