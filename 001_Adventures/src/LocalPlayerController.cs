/*
 * Gives every locally controlled player AI for its star systems and runs that AI on the game loop.
 * Binding creates or refreshes an AI_System for each star system and subscribes to changes in the
 * system list; unbinding reverses this. After the turn begins, PostBeginTurnAsync starts the turn
 * AI coroutine, and Update steps it once per call until it is done. Once it has finished, Update
 * starts a tick coroutine every configured interval. Subclasses change what is built and run by
 * overriding CreateAISystem, AiAsync and TickAsync.
 */
using System;
using System.Collections;
using System.Collections.Generic;

// Defines a local player controller.
// The human, AI or local multiplayer player controllers are all local player controllers.

public class LocalPlayerController : PlayerController
{
    #region Fields
    /// <summary>
    /// Shared with subclasses, which store the empire-level AI here for their turn, tick and mail
    /// handling.
    /// </summary>
    protected AI ai = null;
    private Coroutine aiCoroutine;
    private Coroutine tickCoroutine;

    /// <summary>
    /// Seconds of game time between ticks; 3 is only the starting value, since Bind reads the
    /// interval from the game registry.
    /// </summary>
    private float aiTimerMax = 3.0f;
        
    /// <summary>
    /// Game time gathered since the last tick started; it does not grow while a tick or the turn AI
    /// is running.
    /// </summary>
    private float aiTimer = 0.0f;
    private ITimeService timeService = null;
    #endregion


    #region Constructors
    public LocalPlayerController(Player player)
        : base(player)
    { }
    #endregion


    #region Methods
    public override IEnumerator BeginTurnAsync()
    {
        yield return base.BeginTurnAsync();
        if (this.Player.Empire.IsEliminated)
        {
            yield break;
        }
    }

    public override IEnumerator PostBeginTurnAsync()
    {
        yield return base.PostBeginTurnAsync();
        if (this.Player.Empire.IsEliminated)
        {
            yield break;
        }

        // The coroutine is only created here; Update steps it forward.
        aiCoroutine = Coroutine.StartCoroutine(AiCoroutine());
    }
    #endregion

    #region PlayerController Members
    /// <summary>
    /// Binds the player controller to the player.
    /// </summary>
    internal override void Bind(Empire empire)
    {
        base.Bind(empire);

        DepartmentOfTheInterior doti = this.Player.Empire.DepartmentOfTheInterior;
        timeService = _Services.GetService<ITimeService>();

        IGameService gameService = _Services.GetService<IGameService>();
        // The registry value "/Game/AI/TickInterval" gives the seconds between ticks, with 3 used
        // as the default.
        aiTimerMax = gameService.GameInfo.Registry.GetValue<float>("/Game/AI/TickInterval", 3f);

        // Subscribing before the loop means systems gained later get an AI through the handler,
        // while the loop covers the systems already owned.
        doti.StarSystemsCollectionChanged += new System.ComponentModel.CollectionChangeEventHandler(DepartmentOfTheInterior_StarSystemsCollectionChanged);
        for (int i = 0; i < doti.StarSystems.Count; i++)
        {
            // Existing system AIs are kept and only re-read their registry values, so a rebind
            // keeps their state; missing ones are created and bound.
            if (doti.StarSystems[i].SystemAI == null)
            {
                doti.StarSystems[i].SystemAI = CreateAISystem(doti.StarSystems[i]);
                doti.StarSystems[i].SystemAI.Bind();
            }
            else
            {
                doti.StarSystems[i].SystemAI.RefreshRegistryValues();
            }
        }
    }

    /// <summary>
    /// Unbinds the player controller to the player.
    /// </summary>
    internal override void Unbind()
    {
        base.Unbind();

        DepartmentOfTheInterior doti = this.Player.Empire.DepartmentOfTheInterior;
        doti.StarSystemsCollectionChanged -= new System.ComponentModel.CollectionChangeEventHandler(DepartmentOfTheInterior_StarSystemsCollectionChanged);
        for (int i = 0; i < doti.StarSystems.Count; i++)
        {
            // Each system AI is unbound and cleared; a system without an AI would throw here.
            doti.StarSystems[i].SystemAI.Unbind();
            doti.StarSystems[i].SystemAI = null;
        }

        // Dropping the coroutine stops Update from stepping the turn AI any further.
        aiCoroutine = null;
    }

    /// <summary>
    /// Runs the player controller
    /// </summary>
    /// <remarks>
    /// The basic implementation of this method for local players, especially the "human" local player, merely checks the state of
    /// the game.
    /// </remarks>
    internal override void Update()
    {
        base.Update();
        // Escape if this player controller is not interactive at the moment
        if (!this.Interactive) return;
        if (this.Player.Empire.IsEliminated) return;

        // The turn AI comes first: while it runs, each call advances it one step and Ready can
        // only become false, staying false until the coroutine finishes.
        if (aiCoroutine != null && !aiCoroutine.Finished)
        {
            aiCoroutine.Run();
            Ready &= aiCoroutine.Finished;
        }
        else if (tickCoroutine == null)
        {
            // With a 3 second interval and a 0.5 second game delta, six calls bring the timer to
            // 3.0, and the seventh starts a tick and resets the timer.
            if (aiTimer >= aiTimerMax)
            {
                tickCoroutine = Coroutine.StartCoroutine(TickAsync());
                aiTimer = 0;
            }
            else
                aiTimer += timeService[Timers.Game].Delta;
        }
        else
        {
            // A running tick is stepped once per call and cleared when it finishes, which lets the
            // timer start counting again.
            tickCoroutine.Run();
            if (tickCoroutine.Finished)
            {
                tickCoroutine = null;
            }
        }
    }
    #endregion

    #region Methods
    /// <summary>
    /// Creates an AI_System
    /// </summary>
    /// <param name="starSystem">The faction of this AI</param>
    /// <returns>Returns the new AI</returns>
    protected virtual AI_System CreateAISystem(StarSystem starSystem)
    {
        AI_System starAI = new AI_System(starSystem);
        starAI.Enable = true;
        return starAI;
    }

    /// <summary>
    /// Processes AI of empire and all its Star systems.
    /// </summary>
    protected virtual IEnumerator AiAsync()
    {
        DepartmentOfTheInterior doti = this.Player.Empire.DepartmentOfTheInterior;
        for (int i = 0; i < doti.StarSystems.Count; i++)
        {
            if (doti.StarSystems[i].SystemAI != null)
            {
                doti.StarSystems[i].SystemAI.TurnUpdate();
                yield return doti.StarSystems[i].SystemAI.ProcessAsync();
            }
        }
    }

    /// <summary>
    /// Processes regular AI of empire and all its Star systems.
    /// </summary>
    protected virtual IEnumerator TickAsync()
    {
        yield break;
    }
    #endregion

    #region Event Handlers
    void DepartmentOfTheInterior_StarSystemsCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs e)
    {
        switch (e.Action)
        {
            case System.ComponentModel.CollectionChangeAction.Add:
                if (e.Element is StarSystem)
                {
                    StarSystem starSystem = e.Element as StarSystem;

                    starSystem.SystemAI = this.CreateAISystem(starSystem);
                    starSystem.SystemAI.Bind();

                    // A system gained during the begin-turn, main or open finish-turn state is
                    // processed at once, instead of waiting for the next turn.
                    if (this.GameState == GameState_BeginTurn.Name
                                || this.GameState == GameState_Main.Name
                                || this.GameState == GameState_FinishTurn_Open.Name)
                    {
                        starSystem.SystemAI.Process();
                    }
                }
                break;
            case System.ComponentModel.CollectionChangeAction.Remove:
                if (e.Element is StarSystem)
                {
                    StarSystem starSystem = e.Element as StarSystem;

                    // Removal only clears the system's AI reference.
                    starSystem.SystemAI = null;
                }
                break;
            default:
                break;
        }
    }
    #endregion

    #region Coroutine Entrypoints
    /// <summary>
    /// Wraps AiAsync so that the subclass override chosen at run time is the one that gets
    /// executed.
    /// </summary>
    IEnumerator AiCoroutine()
    {
        yield return this.AiAsync();
    }
    #endregion

}
