
/// <summary>
/// Service that exposes the localization datatable through a read-only property.
/// </summary>
public interface ILocalizationService : IService
{
	ILocalizationDatatable LocalizationDatatable
	{
		get;
	}
}
