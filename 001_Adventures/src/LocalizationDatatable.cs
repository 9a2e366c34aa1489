/// <summary>
/// The localized texts of one language, keyed by their "%Name". The files of a language are those
/// of the repository target "Localization_" + language; a language without files falls back to
/// english.
/// </summary>
public class LocalizationDatatable : ILocalizationDatatable
{
	#region Fields
	public const string DefaultLanguage = "english";
	public const string RepositoryTargetPrefix = "Localization_";

	private Datatable<LocalizationDatatableElement> elements = new Datatable<LocalizationDatatableElement>();
	#endregion

	#region Properties
	public string Language { get; private set; }
	#endregion

	#region Methods
	public void ChangeLanguage(string language)
	{
		// A null or empty language, or one with no files, becomes english. English itself is not
		// checked for files.
		if (string.IsNullOrEmpty(language) || 0 == Modification.FindFilesFor(RepositoryTargetPrefix + language).Count)
			language = DefaultLanguage;

		Diagnostics.Log("[LocalizationDatatable] ChangeLanguage: " + language + ".");
		this.Language = language;
		// A fresh table rather than a cleared one, so no text of the previous language survives
		// the change.
		this.elements = new Datatable<LocalizationDatatableElement>();
		this.elements.DeserializeFromTargetRepository(RepositoryTargetPrefix + language);
	}

	public bool Contains(string name)
	{
		return this.elements.Contains(name);
	}

	public StaticString GetValue(string name)
	{
		LocalizationDatatableElement element;
		if (this.elements.TryGetValue(name, out element))
			return element.Value;
		// Null for an unknown name; the overload with a default or TryGetValue avoids a null
		// check.
		return null;
	}

	public StaticString GetValue(string name, StaticString defaultValue)
	{
		LocalizationDatatableElement element;
		if (this.elements.TryGetValue(name, out element))
			return element.Value;
		return defaultValue;
	}

	public StaticString[] GetValues()
	{
		// The texts come in the order the table returns its elements.
		LocalizationDatatableElement[] values = this.elements.GetValues();
		StaticString[] texts = new StaticString[values.Length];
		for (int index = 0; index < values.Length; ++index)
			texts[index] = values[index].Value;
		return texts;
	}

	public bool TryGetValue(string name, out StaticString value)
	{
		LocalizationDatatableElement element;
		if (this.elements.TryGetValue(name, out element))
		{
			value = element.Value;
			return true;
		}
		value = null;
		return false;
	}
	#endregion
}
