/// <summary>
/// The modules that ship designs are made of.
/// </summary>
public class ModuleDatatable : Datatable<Module>
{
}
