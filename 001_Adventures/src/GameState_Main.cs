/*
 * Drives a turn's main phase. Begin lets only local players interact and opens every controller.
 * Run updates every controller on each call. In non-public builds Run also handles two debug keys.
 * Ctrl+E marks every star system explored for the local empire in single player, and F5 starts a
 * quick incremental save into the autosave directory.
 */
using UnityEngine;

public class GameState_Main : GameState
{
    public GameState_Main()
        : base(GameState_Main.Serial, GameState_Main.Name)
    { }

    static GameState_Main()
    {
        GameState_Main.Serial = GameServerStates.Main;
        GameState_Main.Name = "GameState_Main";
    }

    public static short Serial { get; private set; }
    public static StaticString Name { get; private set; }

    public ISessionService SessionService { get; private set; }

    public override void Begin(params object[] parameters)
    {
        const bool True = true;

        base.Begin(parameters);

        this.SessionService = Services.GetService<ISessionService>();
        Diagnostics.Assert(null != this.SessionService);

        foreach (Player player in this.SessionService.Players)
        {
            Diagnostics.Assert(null != player.PlayerController);

            // Interactive is true only for local players, while every controller, local or remote,
            // is opened.
            player.PlayerController.Interactive = player.IsLocal;
            player.PlayerController.Opened = True;
        }
    }

    public override void Run()
    {
        foreach (Player player in this.SessionService.Players)
        {
            Diagnostics.Assert(null != player.PlayerController);

            player.PlayerController.Update();
        }

        if (Application.Version.Public == false)
        {
            // GetKey checks that Ctrl is held and GetKeyDown fires only in the frame E goes down,
            // so the reveal runs once per press.
            if (UnityEngine.Input.GetKey(KeyCode.LeftControl) && UnityEngine.Input.GetKeyDown(KeyCode.E))
            {
                ISessionManagementService sessionManagementService = Services.GetService<ISessionManagementService>();
                if (sessionManagementService.Session.SessionMode == SessionMode.SinglePlayer)
                {
                    ISessionService sessionService = Services.GetService<ISessionService>();
                    Player player = sessionService.LocalPlayer;
                    Galaxy galaxy = player.Empire.Galaxy;
                    // Calls OnSystemExplored for every system in the galaxy, including systems
                    // already explored.
                    foreach (StarSystem starSystem in galaxy.StarSystems)
                    {
                        player.Empire.DepartmentOfTheInterior.OnSystemExplored(starSystem);
                    }
                }
            }

            if (UnityEngine.Input.GetKeyDown(KeyCode.F5))
            {
                Diagnostics.Log("quick save...");
                IGameManagementService gameManagementService = Services.GetService<IGameManagementService>();
               // Rather than being stepped across frames by Run like the state coroutines, the
               // save coroutine has Finish called on it right after it is started.
               Coroutine sas = Coroutine.StartCoroutine(gameManagementService.SaveGameAsync(gameManagementService.AutoSaveGameDirectory, GameSaveOptions.QuickSave | GameSaveOptions.Incremental));
                sas.Finish();
            }
        }
    }
}
