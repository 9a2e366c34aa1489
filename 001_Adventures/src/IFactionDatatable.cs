/// <summary>
/// The factions, the standard ones and the custom ones that the player makes and saves.
/// </summary>
public interface IFactionDatatable : IDatatable<Faction>
{
	void AddCustomFaction(Faction faction);

	Faction CreateCustomFaction(string affinity, string affinityMapping, string[] traits);

	void RemoveCustomFaction(Faction faction);

	void Serialize(Faction faction);
}
