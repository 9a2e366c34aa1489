using System.Collections;
using System.Collections.Generic;

public class ObserverPlayerController : PlayerController
{
    #region Constructors
    public ObserverPlayerController(Player player)
        : base(player)
    { }
    #endregion

    #region Methods
    /// <summary>
    /// Observers do no turn work; each phase finishes after a single frame.
    /// </summary>
    public override IEnumerator BeginTurnAsync()
    {
        yield return null;
    }

    public override IEnumerator EndTurnAsync()
    {
        yield return null;
    }

    public override IEnumerator FinishTurnAsync()
    {
        yield return null;
    }

    /// <summary>
    /// Orders from an observer are ignored.
    /// </summary>
    public override void PostNewOrder(string name, string parameters)
    { }
    #endregion

    #region PlayerController Members
    /// <summary>
    /// Runs the player controller
    /// </summary>
    /// <remarks>
    /// The basic implementation of this method for an observer player ends turn as soon as possible.
    /// </remarks>
    internal override void Update()
    {
        // EndTurn is requested on every Update call, so an observer never holds up a turn.
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);
        gameService.EndTurn();
    }
    #endregion
}
