using System.Collections;

public partial class GameState_FinishTurn_Open : GameState
{
	#region Coroutines

	/// <summary>
	/// Lets every player's controller finish its turn, one after the other.
	/// </summary>
	private IEnumerator RunAsync()
	{
		foreach (Player player in this.SessionService.Players)
		{
			Diagnostics.Assert(null != player.PlayerController);
			yield return player.PlayerController.FinishTurnAsync();
		}
	}

	#endregion
}
