/// <summary>
/// The game settings when the expansion is active; the setup screen of the expansion lists them.
/// </summary>
public class GameSettingsXp1 : GameSettings
{
}
