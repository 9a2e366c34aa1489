using Xunit;

[Collection("Game")]
public class StartTests
{
	[Fact]
	public void TheProgramStartsAndReachesTheMainMenu()
	{
		// Start must leave the program at the main menu, GUI ready.
		GameHost.Start();
		Assert.Equal(ApplicationState_OutGame.Name, global::Application.Instance.FSM.CurrentState.Name);
		Assert.True(_Services.GetService<IGuiService>().Ready);
		Assert.NotNull(Modification.Public);
	}
}
