/// <summary>
/// RemotePlayerController is the player controller for all remote players (whether human or not).
/// </summary>
public class RemotePlayerController : PlayerController
{
    #region Constructors
    /// <summary>
    /// Remote players carry no local logic; their turns are driven by the remote side.
    /// </summary>
    public RemotePlayerController(Player player)
        : base(player)
    {
        // Local players and the host need a local controller; these asserts reject them here.
        Diagnostics.Assert(!player.IsLocal, "[RemotePlayerController] RemotePlayerController: remote player controllers are not designed to be assigned to local players.");
        Diagnostics.Assert(!player.IsHost, "[RemotePlayerController] RemotePlayerController: remote player controllers are not designed to be assigned to host players.");
    }
    #endregion
}
