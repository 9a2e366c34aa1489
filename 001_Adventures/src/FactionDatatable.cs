using System;
using System.IO;
using System.Xml.Serialization;

/// <summary>
/// The factions: the standard ones of the repository target "Faction", and the custom ones that
/// the players make, each saved as its own file in the user's custom factions folder.
/// </summary>
public class FactionDatatable : Datatable<Faction>, IFactionDatatable
{
	#region Properties
	public static string CustomFactionsDirectory
	{
		get { return Application.UserDirectory + "Custom Factions/"; }
	}
	#endregion

	#region Methods
	public void AddCustomFaction(Faction faction)
	{
		this.AddElement(faction);
	}

	/// <summary>
	/// The name is the first free "CustomFaction" + number.
	/// </summary>
	public Faction CreateCustomFaction(string affinity, string affinityMapping, string[] traits)
	{
		int index = 1;
		while (this.Contains("CustomFaction" + index))
			++index;

		return new Faction
		{
			Name = new StaticString("CustomFaction" + index),
			Affinity = new StaticString(affinity),
			AffinityMapping = new StaticString(affinityMapping),
			Traits = (null != traits) ? (string[]) traits.Clone() : new string[0],
			Editable = true,
			Standard = false,
			IsValid = true,
			FileName = string.Empty
		};
	}

	/// <summary>
	/// Reads the custom factions saved in the custom factions folder; a file that does not read is
	/// skipped.
	/// </summary>
	public void LoadCustomFactions()
	{
		if (!Directory.Exists(FactionDatatable.CustomFactionsDirectory))
			return;

		XmlSerializer serializer = new XmlSerializer(typeof(Faction));
		foreach (string fileName in Directory.GetFiles(FactionDatatable.CustomFactionsDirectory, "*.xml"))
		{
			try
			{
				using (Stream stream = File.OpenRead(fileName))
				{
					Faction faction = (Faction) serializer.Deserialize(stream);
					faction.FileName = fileName;
					faction.IsValid = true;
					this.AddElement(faction);
				}
			}
			catch (Exception exception)
			{
				Diagnostics.LogWarning("[FactionDatatable] LoadCustomFactions: cannot read the faction file '" + fileName + "'.", exception.ToString());
			}
		}
	}

	/// <summary>
	/// The faction's file goes too, unless its file name was cleared.
	/// </summary>
	public void RemoveCustomFaction(Faction faction)
	{
		this.Remove(faction.Name);
		if (!string.IsNullOrEmpty(faction.FileName) && File.Exists(faction.FileName))
			File.Delete(faction.FileName);
	}

	/// <summary>
	/// Writes the faction to its file, named after the faction when it has none yet.
	/// </summary>
	public void Serialize(Faction faction)
	{
		if (string.IsNullOrEmpty(faction.FileName))
			faction.FileName = FactionDatatable.CustomFactionsDirectory + (string) faction.Name + ".xml";

		Directory.CreateDirectory(FactionDatatable.CustomFactionsDirectory);
		using (Stream stream = File.Create(faction.FileName))
			new XmlSerializer(typeof(Faction)).Serialize(stream, faction);
	}
	#endregion
}
