/// <summary>
/// The battle cards, by name.
/// </summary>
public interface IBattleCardsDatatable : IDatatable<BattleCard>
{
}
