/// <summary>
/// TODO
/// </summary>
public class AttitudeModifierDatatableElement : IDatatableElement
{
}
