/*
 * Localization datatable of static strings, with a ChangeLanguage call that takes a language name.
 */
using System.Runtime.CompilerServices;

public interface ILocalizationDatatable : IDatatable<StaticString>
{
	void ChangeLanguage(string language);
}
