/// <summary>
/// Loads the localized texts, in english until the localization manager picks the language.
/// </summary>
public class LocalizationDatabase : _Database
{
	private LocalizationDatatable localization = new LocalizationDatatable();

	protected override void LoadDatatables()
	{
		this.localization.ChangeLanguage(LocalizationDatatable.DefaultLanguage);
		this._Datatables.AddDatatable<ILocalizationDatatable>(this.localization);
	}
}
