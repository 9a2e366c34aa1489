/*
 * Queues, numbers and runs a player's orders, and reacts to mail addressed to that player's
 * empire. Orders enter through PostNewOrder. In single-player sessions they go straight into
 * pendingOrders; in private or public sessions they get a separate number, wait in
 * UnreceivedOrders and are forwarded as a network message, and PostOrder later moves an arriving
 * order into pendingOrders. SessionUpdate drains pendingOrders in number order from Tail, records
 * each order in the history, then dispatches it by name to processors registered through
 * AddOrderProcessor, matched by wildcard and cached per order name. The mailbox handler, attached
 * by Bind, parses semicolon-separated mail bodies to drive encounters, battle choices and contract
 * signing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using ICSharpCode.SharpZipLib.Zip;
using UnityEngine;

/// <summary>
/// 
/// </summary>
public class PlayerController
{
    #region Orders

    /// <summary>
    /// 
    /// </summary>
    [Serializable]
    public delegate void OrderProcessor (string name, string parameters);

    #region Types

    /// <summary>
    /// 
    /// </summary>
    /// <param name="empire"></param>
    /// <param name="name"></param>
    /// <param name="parameters"></param>
    public delegate void LogOrderHandler (
        Empire empire, 
        string name, 
        string parameters
        );

    #endregion

    #region Methods

    /// <summary>
    /// 
    /// </summary>
    /// <param name="name"></param>
    /// <param name="processor"></param>
    public void AddOrderProcessor (string name, OrderProcessor processor)
    {
        // records is keyed by the exact registration name, so processors registered under the same
        // pattern share one list and keep their registration order.
        List<OrderProcessor> processors;
        this.records.TryGetValue (name, out processors);

        // TryGetValue leaves processors null when the name is new, which is the signal to create
        // and store a fresh list.
        if (null == processors)
        {
            processors = new List<OrderProcessor> ();
            this.records.Add (name, processors);
        }

        // A processor added twice under the same name is stored twice and will be invoked twice
        // per matching order.
        processors.Add (processor);

        // cache holds already-resolved processor lists per order name, built lazily by Dispatch.
        // Each cached name that this new pattern matches gets the processor appended, so the cache
        // never needs rebuilding. The arguments go in the same order as in Dispatch: order name
        // first, registration name second.
        foreach (var kvp in this.cache)
        {
            if (String.WildcardCompare (kvp.Key, name, this.IgnoreCase))
                kvp.Value.Add (processor);
        }
    } //AddOrderProcessor

    /// <summary>
    /// 
    /// </summary>
    /// <param name="name"></param>
    /// <param name="processor"></param>
    public void RemoveOrderProcessor (string name, OrderProcessor processor)
    {
        // Mirrors AddOrderProcessor: only a processor actually found under this exact name
        // triggers any change, so removing an unknown pair does nothing.
        List<OrderProcessor> processors;
        this.records.TryGetValue (name, out processors);

        if (null != processors && processors.Remove (processor))
        {
            // The records entry is dropped once its list empties, so Dispatch no longer scans that
            // name when building new cache entries.
            if (0 == processors.Count)
                this.records.Remove (name);

            // Cached lists for every order name matched by this pattern lose the processor too.
            // List.Remove drops only the first occurrence, which matches a single earlier Add.
            foreach (var kvp in this.cache)
            {
                if (String.WildcardCompare (kvp.Key, name, this.IgnoreCase))
                    kvp.Value.Remove (processor);
            }
        }
    } //RemoveOrderProcessor

    #endregion
    #endregion
    #region PlayerController

    #region Constructors

    /// <summary>
    /// 
    /// </summary>
    public
    PlayerController (
        )
    {
        // The mailbox receives this controller as its owner. Every counter starts at zero, so the
        // first order posted in a session is number 0.
        this.Mailbox        = new Mailbox (this);
        this.IgnoreCase     = false;
        this.Interactive    = false;
        this.Opened         = false;
        this.Head           = 0;
        this.Tail           = 0;
        this.NextOrderID    = 0;
    } //PlayerController

    /// <summary>
    /// 
    /// </summary>
    /// <param name="player"></param>
    public
    PlayerController (
        Player player
        )
        : this ()
    {
        // Assigning through the Player property clears the processor records and cache whenever
        // the player changes, so processors must be registered after the player is set.
        this.Player     = player;
    } //PlayerController
    #endregion
    #region Destructors

    /// <summary>
    /// Releases resources held by an instance of the
    /// <see cref="PlayerController"/> class.
    /// </summary>
    ~PlayerController (
        )
    {
        this.Player     = null;
    } //~PlayerController 
    #endregion
    #region Events

    /// <summary>
    /// 
    /// </summary>
    public event LogOrderHandler LogOrder;

    #endregion
    #region Properties

    /// <summary>
    /// 
    /// </summary>
    public StaticString GameState { get; internal set; }

    /// <summary>
    /// 
    /// </summary>
    public bool IgnoreCase { get; set; }

    /// <summary>
    /// 
    /// </summary>
    public bool Interactive { get; set; }

    /// <summary>
    /// 
    /// </summary>
    public Mailbox Mailbox { get; private set; }

    /// <summary>
    /// Backing field for Opened. SessionUpdate processes orders only while it is true.
    /// </summary>
    private bool opened;

    /// <summary>
    /// 
    /// </summary>
    public bool Opened
    {
        get
        {
            return this.opened;
        }
        set
        {
            this.opened = value;
            // Closing the controller is asserted to happen only with no orders still waiting,
            // since SessionUpdate ignores pendingOrders while closed. Opening is never checked.
            Diagnostics.Assert (this.opened || 0 == this.pendingOrders.Count,
                "[PlayerController] Opened: player controller must not have pending orders when being not opened.");
        }
    } //Opened

    /// <summary>
    /// Backing field for Player; it is only written through the property so that a change of player
    /// resets the processor tables.
    /// </summary>
    private Player player;

    /// <summary>
    /// 
    /// </summary>
    public Player Player
    {
        get
        {
            return this.player;
        }
        set
        {
            // Reassigning the same player leaves registered processors untouched; only a different
            // player, including null, clears them.
            if (value != this.player)
            {
                this.player = value;
                this.records.Clear ();
                this.cache.Clear ();
            }
        }
    } //Player
    /// <summary>
    /// 
    /// </summary>
    public bool Ready { get; set; }

    /// <summary>
    /// Read-only view over the processed-order log that Process fills. It covers only orders
    /// processed by this controller since the last turn ended or since TakeOver.
    /// </summary>
    internal ReadOnlyCollection<string> History
    {
        get { return this.history.AsReadOnly (); }
    } //History

    /// <summary>
    /// 
    /// </summary>
    protected int Head { get; private set; }

    /// <summary>
    /// 
    /// </summary>
    protected int Tail { get; private set; }

    /// <summary>
    /// 
    /// </summary>
    protected int NextOrderID { get; private set; }
    #endregion
    #region Methods

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    public virtual IEnumerator BeginTurnAsync ()
    {
        // Each turn step needs a player bound to an empire. The step then yields the empire's own
        // enumerator to whatever drives this coroutine.
        Diagnostics.Assert (null != this.Player);
        Diagnostics.Assert (null != this.Player.Empire);
        yield return this.Player.Empire.BeginTurnAsync ();
    } //BeginTurnAsync

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    public virtual IEnumerator PostBeginTurnAsync ()
    {
        Diagnostics.Assert (null != this.Player);
        Diagnostics.Assert (null != this.Player.Empire);
        yield return this.Player.Empire.PostBeginTurnAsync ();
    }

    public virtual void RefreshPlayerType()
    {
        // Unlike the turn coroutines, this call does not check that Player or its Empire is set
        // first.
        Player.Empire.RefreshPlayerType();
    }

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    public virtual IEnumerator EndTurnAsync ()
    {
        Diagnostics.Assert (null != this.Player);
        Diagnostics.Assert (null != this.Player.Empire);

        // Mail still in the box is dropped before the empire runs its end-of-turn work.
        Mailbox.Clear();

        yield return this.Player.Empire.EndTurnAsync ();

        // By the end of a turn every posted order should have been processed. The counters below
        // restart at zero on that assumption, and an order still waiting would keep a number that
        // no longer lines up with Tail.
        Diagnostics.Assert (0 == this.pendingOrders.Count, 
                            "[PlayerController] EndTurnAsync: list of pending orders should be empty.", 
                            "(player: " + this.Player.Name + " (" + this.Player.Index + "))");
        // Head, Tail and NextOrderID restart together, so the next turn numbers its orders from 0
        // again. historyOrderID is not reset and keeps counting across turns.
        this.Head = 0;
        this.Tail = 0;
        this.NextOrderID = 0;
        this.history.Clear ();
        // historyOffset goes back to zero with the emptied history, so Process's check
        // history.Count + historyOffset == order.Number holds again for order 0.
        this.historyOffset = 0;
    } //EndTurnAsync

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    public virtual IEnumerator FinishTurnAsync ()
    {
        Diagnostics.Assert (null != this.Player);
        Diagnostics.Assert (null != this.Player.Empire);
        yield return this.Player.Empire.FinishTurnAsync ();
    } //FinishTurnAsync

    /// <summary>
    /// 
    /// </summary>
    /// <param name="name"></param>
    /// <param name="parameters"></param>
    public virtual void PostNewOrder (
        string name,
        string parameters
        )
    {
        // The check uses the Player property, while the lines below read the backing field; both
        // refer to the same object.
        Diagnostics.Assert (null != this.Player, "[PlayerController] null player.");

        // Orders posted for an eliminated empire are silently dropped, with no log entry.
        if (player.Empire.IsEliminated)
        {
            // Do not create any orders for eliminated players
            return;
        }

        // Only the turn-start, turn-end and session join, restart and start states accept new
        // orders. BeginTurn_Pending is a server state cast into the game state enumeration so it
        // can be listed here.
        switch (player.LocalGameState)
        {
            case global::GameState.Serials.BeginTurn:
            case (global::GameState.Serials)GameServerStates.BeginTurn_Pending:
            case global::GameState.Serials.EndTurn:
            case global::GameState.Serials.JoinSession:
            case global::GameState.Serials.RestartSession:
            case global::GameState.Serials.StartSession:
                break;
            default:
                // The logged state name comes from the player's replicated game state, read at the
                // moment of rejection.
                var s = Enum.GetName (typeof (global::GameState.Serials), this.Player.Replicated.GameState);
                Diagnostics.LogError ("[PlayerController] PostNewOrder: invalid game state '" + s + "' for posting a new order, discarding...", string.Format("(order={0} player={1})", name, this.Player.Name));
                return;;
        }

        // Posting orders needs an opened session and a local player; the session mode then decides
        // the route the order takes.
        var sm = _Services.GetService<ISessionManagementService> ();
        Diagnostics.Assert (sm.Session.Opened);
        Diagnostics.Assert (this.Player.IsLocal);

        switch (sm.Session.SessionMode)
        {
        case SessionMode.Single:
			{
            	// In single mode Head is both the numbering source and the PostOrder counter.
            	// Orders go straight to pendingOrders, so Head always equals the next free key
            	// there.
            	var order = new Order (this.Head++, this.Player.EmpireIndex, name, parameters);
            	this.pendingOrders.Add (order.Number, order);
			}
			break;
        case SessionMode.Private:
        case SessionMode.Public:
			{
				// Networked orders take their number from NextOrderID, not Head. Head advances
				// only when PostOrder accepts the order back, so a sent order sits in
				// UnreceivedOrders and keeps Update reporting not ready until then.
				var order = new Order (this.NextOrderID++, this.Player.EmpireIndex, name, parameters);
	            this.UnreceivedOrders.Add (order.Number, order);
	            // The message carries the order's text form, "(empire,number)^name^parameters",
	            // which Order.Decode turns back into an Order. Any session mode other than the
	            // three listed posts nothing.
	            sm.Session.ForwardMessage (null, new NetworkMessage.PostOrderMessage { Order = order.ToString () });
			}
			break;
        } //switch
    } //PostNewOrder

    /// <summary>
    /// 
    /// </summary>
    /// <param name="order"></param>
    public void PostOrder (Order order)
    {
        // A null order, such as one Order.Decode rejected, is ignored without advancing Head.
        if (null != order)
        {
            // Orders must arrive in number order: with Head at 4, only order 4 is accepted next,
            // after which Head becomes 5.
            Diagnostics.Assert (order.Number == this.Head);

            // Removing the order from UnreceivedOrders clears the not-ready condition Update
            // checks. Orders posted by other clients were never in this list, so the ContainsKey
            // test guards them.
            if (this.UnreceivedOrders.ContainsKey (order.Number))
                this.UnreceivedOrders.Remove (order.Number);

            this.Head++;
            // SortedList.Add throws if an order with this number is already pending, so a
            // duplicated delivery fails here rather than being queued twice.
            this.pendingOrders.Add (order.Number, order);
        }
    } //PostOrder

    /// <summary>
    /// 
    /// </summary>
    /// <param name="other"></param>
    internal void TakeOver (
        PlayerController other
        )
    {
        Diagnostics.Assert (null != other);
        // Head and Tail are copied unchanged, so processing resumes exactly where the other
        // controller stopped.
        this.Head            = other.Head;
        this.Tail            = other.Tail;
        // NextOrderID takes the larger of the two counters so new network numbers never reuse one
        // already consumed. For example, NextOrderID 3 and Head 5 gives 5.
        this.NextOrderID     = Math.Max(other.NextOrderID, other.Head);
        this.historyOrderID = other.historyOrderID;
        // Assigning Opened runs its setter, and the setter's check reads this controller's own
        // pendingOrders, which are still the old ones at this point.
        this.Opened = other.Opened;

        // Both queues are copied into new sorted lists, so later changes to the other controller's
        // queues do not affect this one; the Order objects themselves are shared.
        this.pendingOrders      = new SortedList<int, Order> (other.pendingOrders);
        this.UnreceivedOrders   = new SortedList<int, Order> (other.UnreceivedOrders);
        Diagnostics.Assert (0 == this.history.Count);
        // This controller's history is expected to be empty, and the offset stands in for the
        // entries the other controller already logged, keeping the Process numbering check valid.
        this.historyOffset      = other.history.Count;
        // The format arguments are indexed by position: {2} is the pending count and {3} is
        // NextOrderID, even though {3} appears first in the text.
        Diagnostics.LogWarning ("[PlayerController] TakeOver: new player controller is taking over.", 
                                string.Format ("(Head = {0}, Tail = {1}, NextOrderID = {3}, {2} order(s) have been copied)", 
                                this.Head, 
                                this.Tail, 
                                this.pendingOrders.Count,
                                this.NextOrderID));
    } //TakeOver

    /// <summary>
    /// Opens the controller for a run of its own, as the lobby does at the end of a countdown.
    /// </summary>
    public void Begin ()
    {
        this.Opened = true;
    }

    /// <summary>
    /// One Run call performs a single Update pass; it does not process pending orders, which is
    /// SessionUpdate's job.
    /// </summary>
    public void Run ()
    {
        this.Update ();
    }

    public void End ()
    {
        // Ending sets Opened to false, whose setter asserts that no orders are still pending.
        this.Opened = false;
    }

    /// <summary>
    /// 
    /// </summary>
    internal virtual void Update ()
    {
        Diagnostics.Assert (null != this.Player);
        Diagnostics.Assert (null != this.Player.Empire);
        // Ready ends up true only when nothing is pending before the empire update and nothing is
        // left unreceived after it.
        this.Ready      = true;

        if (0 < this.pendingOrders.Count)
            this.Ready  = false;

        // The empire updates between the two checks, so the unreceived-orders test sees any state
        // that update changed.
        this.Player.Empire.Update ();

        if (0 < this.UnreceivedOrders.Count)
            this.Ready  = false;
    } //Update

    /// <summary>
    /// 
    /// </summary>
    internal virtual void Bind (
        Empire empire
        )
    {
        // Bind and Unbind must be paired. Each Bind adds another subscription, and a handler bound
        // twice would process every incoming mail twice.
        this.Mailbox.InboxCollectionChange  += new CollectionChangeEventHandler (this.Mailbox_InboxCollectionChange);
    }

    /// <summary>
    /// 
    /// </summary>
    internal virtual void Unbind ()
    {
        // A freshly built delegate still removes the earlier subscription, because delegates
        // compare equal by target and method.
        this.Mailbox.InboxCollectionChange  -= new CollectionChangeEventHandler (this.Mailbox_InboxCollectionChange);
    }

    /// <summary>
    /// 
    /// </summary>
    internal void SessionUpdate ()
    {
        // While the controller is closed, orders stay queued and Tail does not move.
        if (!this.Opened)
            return;
        while (0 != this.pendingOrders.Count)
        {
            // pendingOrders is sorted by number, so index 0 is always the lowest-numbered waiting
            // order.
            var pendingOrder    = this.pendingOrders.Values [0];
            if (pendingOrder.Number == this.Tail)
            {
                // The order is removed before it runs, and Tail advances even when processing
                // throws. A failing order is therefore logged once and skipped, instead of
                // blocking the queue or being retried forever.
                this.pendingOrders.RemoveAt (0);
                try
                {
                    this.Process (pendingOrder);
                }
                catch (Exception e)
                {
                    Diagnostics.LogError ("[PlayerController] SessionUpdate: exception caught.", e.ToString ());
                }
                this.Tail++;
            }
            else
            {
                // A gap stops the drain without touching Tail. With pending numbers 3, 4 and 6 and
                // Tail at 3, orders 3 and 4 run, Tail becomes 5, and order 6 waits until order 5
                // arrives.
                Diagnostics.LogWarning (string.Format ("Missing order detected during SessionUpdate (pendingOrder.Number({0}) != this.Tail({1})).",
                    pendingOrder.Number, this.Tail));
                break;
            }
        }
    } //SessionUpdate

    /// <summary>
    /// 
    /// </summary>
    /// <param name="order"></param>
    protected virtual void Dispatch (
        Order order
        )
    {
        List<OrderProcessor> processors;
        // The first order with a given name builds its processor list by testing every registered
        // pattern. Later orders with the same name reuse that list, which AddOrderProcessor and
        // RemoveOrderProcessor keep current.
        this.cache.TryGetValue (order.Name, out processors);

        if (null == processors)
        {
            processors = new List<OrderProcessor> ();
                    
            // records is a Dictionary, so when several patterns match, their processors are
            // gathered in that dictionary's enumeration order.
            foreach (var kvp in this.records)
            {
                if (String.WildcardCompare (order.Name, kvp.Key, this.IgnoreCase))
                {
                    foreach (var processor in kvp.Value)
                        processors.Add (processor);
                }
            }

            // An empty list is cached too, for names nothing matches. Such a name costs one lookup
            // from then on, and a later matching registration will fill it.
            this.cache.Add (order.Name, processors);
        }

        // A processor that throws stops the remaining processors for this order, and the exception
        // reaches SessionUpdate's catch.
        for (int i = 0; i < processors.Count; i++)
            processors [i].Invoke (order.Name, order.Parameters);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    protected virtual void Mailbox_InboxCollectionChange (object sender, CollectionChangeEventArgs e)
    {
        // Only additions to the inbox are handled, and only when the added element is a Mail.
        switch (e.Action)
        {
            case CollectionChangeAction.Add:
                if (e.Element is Mail)
                {
                    var mail = e.Element as Mail;
                    Diagnostics.Assert (null != this.Player);
                    Diagnostics.Assert (null != this.Player.Empire);
                    // Every mail reaching this handler is expected to be addressed to this
                    // player's empire.
                    Diagnostics.Assert (mail.To == this.Player.Empire.Index);
                    switch (mail.Subject)
                    {
                        // Body of the reply: the request's ID.
                        case "Encounter.Request":
                            var ereq = new Encounter (mail);
                            // Requests this empire sent to itself skip validation and
                            // acknowledgement and are only registered below.
                            if (this.Player.Empire.Index != mail.From)
                            {
                                    var ok = true;
                                    var sn = string.Empty;

                                    // A request is refused if it is broken, or if any target-side
                                    // fleet has no orbit or sits in an orbit other than the
                                    // encounter's. Any exception while checking also counts as a
                                    // refusal.
                                    if (ereq.Broken)
                                    {
                                        ok = false;
                                    } 
                                    else
                                    {
                                        try
                                        {
                                            foreach (var fleet in ereq.Actors[(int)Encounter.Side.Target].Fleets.Keys)
                                            {
                                                if (null == fleet.Orbit)
                                                {
                                                    ok = false;
                                                    break;
                                                }
                                                else if (ereq.Orbit != fleet.Orbit)
                                                {
                                                    ok = false;
                                                    break;
                                                }
                                            } //foreach
                                        }
                                        catch
                                        {
                                            ok = false;
                                        }
                                    }

                                    if (!ok)
                                    {

                                        Diagnostics.LogWarning ("[PlayerController][Mail] Encounter.Request: cannot acknowledge the request.");
                                        // The refusal goes back to the sender as Encounter.Cancel.
                                        // The break leaves the subject switch, so a refused
                                        // encounter is never registered here.
                                        this.Mailbox.Send (new Mail (mail.To, mail.From, "Encounter.Cancel", ereq.ID));
                                        break;
                                    }

                                    Diagnostics.Assert (null != ereq.Orbit);
                                    Diagnostics.Assert (null != ereq.Actors [(int)Encounter.Side.Target].Empire);
                                    var Defender = ereq.Actors [(int)Encounter.Side.Target].Empire;
                                    // If the defender's bit is set in the orbit's encounter bits,
                                    // the IDs of other encounters on that orbit that involve the
                                    // defender are appended. An acknowledgement for E1, where the
                                    // defender is also in E4 and E7, reads "E1;E4;E7".
                                    if (ereq.Orbit.EncounterBits.AllOn (Defender.Bit))
                                    {
                                        foreach (Encounter e_ in ereq.Orbit.Encounters)
                                        {
                                            if (e_.ID == ereq.ID)
                                                continue;
                                            else
                                            {
                                                for (int i = 0; i < e_.Actors.Length; i++)
                                                {
                                                    if (e_.Actors [i].Empire == Defender)
                                                    {
                                                        // One ID is added per encounter, even when the
                                                        // defender holds several actor slots in it.
                                                        sn += ";";
                                                        sn += e_.ID;
                                                        break;
                                                    }
                                                }

                                            } //if
                                        } //foreach
                                    }
                                    this.Mailbox.Send (new Mail (mail.To, mail.From, "Encounter.Acknowledge", ereq.ID + sn));
                            }
                            Diagnostics.Assert (!ereq.Broken);
                            // Both paths that reach here register the encounter: requests from
                            // other empires that were acknowledged, and requests sent by this
                            // empire itself.
                            this.Player.Empire.DepartmentOfDefense.RegisterEncounter (ereq);
                            break;

                        case "Encounter.Cancel":
                            Diagnostics.Assert (!string.IsNullOrEmpty (mail.Body));
                            // Body: the ID of the encounter to unregister.
                            this.Player.Empire.DepartmentOfDefense.UnregisterEncounter (mail.Body);
                            break;

                        case "Encounter.Acknowledge":
                            Diagnostics.Assert (!string.IsNullOrEmpty (mail.Body));
                            // Body: the encounter ID, optionally followed by other encounter IDs,
                            // all separated by ';'. The whole split array, including the first ID,
                            // is passed along.
                            var bodies = mail.Body.Split (new char [] { ';' });
                            var encounterId_acknowledge = bodies [0];
                            this.Player.Empire.DepartmentOfDefense.AcknowledgeEncounter (encounterId_acknowledge, bodies);
                            break;

                        case "Encounter.ActionChoice":
                            Diagnostics.Assert (!string.IsNullOrEmpty (mail.Body));
                            try
                            {
                                // Body: "encounterID;phaseIndex;actionName;actorIndex". A missing
                                // token or an unparsable number throws and is logged by the catch
                                // below.
                                var tokens = mail.Body.Split (new char [] { ';' });
                                Diagnostics.Assert (4 == tokens.Length);
                                var encounterID = tokens [0];
                                var phaseIndex = Convert.ToInt32 (tokens [1]);
                                var actionName = tokens [2];
                                var actorIndex = Convert.ToInt32 (tokens [3]);
                                var encounter = this.Player.Empire.DepartmentOfDefense.FindEncounterByID (encounterID);
                                
                                Diagnostics.Assert (null != encounter, 
                                    "[PlayerController][Mail] Encounter.ActionChoice: encounter null for empire #" + this.Player.Empire.Index + ". Message's body is " + mail.Body
                                );

                                // Actor indices are range-checked against the encounter. The phase
                                // index is not checked, so a bad one throws and ends up in the
                                // catch.
                                if (null == encounter || actorIndex < 0 || actorIndex >= encounter.Actors.Length)
                                {
                                    Diagnostics.LogWarning ("[PlayerController][Mail] Encounter.ActionChoice: invalid message.", mail.Body);
                                    break;
                                }

                                var interaction = encounter.BattleManager.BattleSequence.BattlePhases[phaseIndex].Interactions [actorIndex];

                                // The choice counts as acknowledged even when no action name is
                                // given.
                                interaction.BattleCardAcknowledged = true;

                                // the only scenario where actionName == null is in the case of tactic
                                if (!string.IsNullOrEmpty(actionName))
                                {
                                    // The deck is scanned to the end without stopping, so if
                                    // several cards share the chosen name, the last one becomes
                                    // the interaction's card.
                                    foreach (var battleCard in interaction.Deck)
                                    {
                                        if(battleCard.Name == (StaticString)actionName)
                                        {
                                            interaction.BattleCard = battleCard;
                                            var actor = encounter.Actors [actorIndex].Empire.Index;
                                            Diagnostics.Log("[PlayerController][Mail] Encounter.ActionChoice: empire " + actor + " has chosen action '" + battleCard.Name + "' for phase #" + phaseIndex + ".");
                                        }
                                    }
                                }
                            }
                            catch (Exception exception)
                            {
                                Diagnostics.LogWarning ("[PlayerController][Mail] Encounter.ActionChoice: invalid message.", exception.ToString ());
                            }
                            
                            break;

                        case "Encounter.FleetSortingChoice":
                            Diagnostics.Assert(!string.IsNullOrEmpty(mail.Body));
                            try
                            {
                                // Body: "encounterID;actorIndex;sortingName". Unlike the other
                                // battle messages, the actor comes second here.
                                var bodies_sorting = mail.Body.Split(new char[] { ';' });
                                Diagnostics.Assert(3 == bodies_sorting.Length);
                                var encounterId_sorting = bodies_sorting[0];
                                var sorting = bodies_sorting[2];
                                var actorNumber_sorting = Convert.ToInt32(bodies_sorting[1]);
                                FleetSorting fleetSorting = null;
                                var encounter_sorting = this.Player.Empire.DepartmentOfDefense.FindEncounterByID(encounterId_sorting);
                                if (null == encounter_sorting || actorNumber_sorting < 0 || actorNumber_sorting >= encounter_sorting.Actors.Length)
                                {
                                    Diagnostics.LogWarning("[PlayerController][Mail] Encounter.FleetSortingChoice: invalid message.", mail.Body);
                                    break;
                                }
                                var fleetSortingDatatable = _Datatables.GetDatatable<IFleetSortingDatatable>();
                                Diagnostics.Assert(null != fleetSortingDatatable);
                                // The sorting name is looked up in the fleet sorting datatable,
                                // and the result is stored in the actor's slot of the simulation's
                                // selection.
                                Diagnostics.Assert(fleetSortingDatatable.TryGetValue(sorting, out fleetSorting), string.Format("[PlayerController][Mail] Encounter.FleetSortingChoice: Fleet sorting '{0}' not found", sorting));
                                encounter_sorting.BattleManager.BattleSimulation.SelectedFleetSorting[actorNumber_sorting] = fleetSorting;

                                Diagnostics.Log(string.Format("[PlayerController][Mail] Encounter.FleetSortingChoice: empire {0} has chosen '{1}'.", encounter_sorting.Actors[actorNumber_sorting].Empire.Index, sorting));
                            }
                            catch (Exception exception)
                            {
                                Diagnostics.LogWarning("[PlayerController][Mail] Encounter.FleetSortingChoice: invalid message.", exception.ToString());
                            }
                            break;

                        case "Encounter.FleetTargetingChoice":
                            Diagnostics.Assert(!string.IsNullOrEmpty(mail.Body));
                            try
                            {
                                // Body: "encounterID;phaseIndex;actorIndex;targetingName". The
                                // chosen targeting is stored per phase and per actor.
                                var bodies_targeting = mail.Body.Split(new char[] { ';' });
                                Diagnostics.Assert(4 == bodies_targeting.Length);
                                var encounterId_targeting = bodies_targeting[0];
                                var targeting = bodies_targeting[3];
                                var actorNumber_targeting = Convert.ToInt32(bodies_targeting[2]);
                                var phase = Convert.ToInt32(bodies_targeting[1]);
                                FleetTargeting fleetTargeting = null;
                                var encounter_targeting = this.Player.Empire.DepartmentOfDefense.FindEncounterByID(encounterId_targeting);
                                if (null == encounter_targeting || actorNumber_targeting < 0 || actorNumber_targeting >= encounter_targeting.Actors.Length)
                                {
                                    Diagnostics.LogWarning("[PlayerController][Mail] Encounter.FleetTargetingChoice: invalid message.", mail.Body);
                                    break;
                                }
                                var fleetTargetingDatatable = _Datatables.GetDatatable<IFleetTargetingDatatable>();
                                Diagnostics.Assert(null != fleetTargetingDatatable);
                                Diagnostics.Assert(fleetTargetingDatatable.TryGetValue(targeting, out fleetTargeting), string.Format("[PlayerController][Mail] Encounter.FleetTargetingChoice: Fleet targeting '{0}' not found", targeting));
                                encounter_targeting.BattleManager.BattleSequence.BattlePhases[phase].FleetTargetings[actorNumber_targeting] = fleetTargeting;

                                Diagnostics.Log(string.Format("[PlayerController][Mail] Encounter.FleetTargetingChoice: empire {0} has chosen '{1}' for phase#{2}.", encounter_targeting.Actors[actorNumber_targeting].Empire.Index, targeting, phase));
                            }
                            catch (Exception exception)
                            {
                                Diagnostics.LogWarning("[PlayerController][Mail] Encounter.FleetTargetingChoice: invalid message.", exception.ToString());
                            }

                            break;

                        case "Encounter.PlayBattleAction":
                            Diagnostics.Assert(!string.IsNullOrEmpty(mail.Body));
                            try
                            {
                                // Body has five tokens: encounter ID, phase index, actor index, a
                                // fourth token this handler does not read, and the cost.
                                var tokens_play = mail.Body.Split(new char[] { ';' });
                                Diagnostics.Assert(5 == tokens_play.Length);
                                var encounterID_play = tokens_play[0];
                                var phaseIndex_play = Convert.ToInt32(tokens_play[1]);
                                var actorIndex_play = Convert.ToInt32(tokens_play[2]);
                                var cost = Convert.ToSingle(tokens_play[4]);
                                // Only positive costs are charged, and zero or negative costs skip
                                // the lookup entirely.
                                if (cost > 0.0f)
                                {
                                    var encounter_play = this.Player.Empire.DepartmentOfDefense.FindEncounterByID(encounterID_play);

                                    Diagnostics.Assert(null != encounter_play,
                                        "[PlayerController][Mail] Encounter.PlayBattleAction: encounter null for empire #" + this.Player.Empire.Index + ". Message's body is " + mail.Body
                                    );

                                    if (null == encounter_play || actorIndex_play < 0 || actorIndex_play >= encounter_play.Actors.Length)
                                    {
                                        Diagnostics.LogWarning("[PlayerController][Mail] Encounter.PlayBattleAction: invalid message.", mail.Body);
                                        break;
                                    }

                                    var interaction_play = encounter_play.BattleManager.BattleSequence.BattlePhases[phaseIndex_play].Interactions [actorIndex_play];

                                    var actor = encounter_play.Actors [actorIndex_play].Empire.Index;

                                    // The cost is charged through the treasury as a negative
                                    // transfer, and only when the mail came from the acting empire
                                    // and that actor has a card chosen for the phase.
                                    if(actor == mail.From && interaction_play.BattleCard != null)
                                    {
                                        Player.Empire.DepartmentOfTheTreasury.OrderTransferMoney(-cost);
                                    }
                                }
                            }
                            catch (Exception exception)
                            {
                                Diagnostics.LogWarning("[PlayerController][Mail] Encounter.PlayBattleAction: invalid message.", exception.ToString());
                            }

                            break;

                        case "Encounter.SimulationFinished":
                            Diagnostics.Assert(!string.IsNullOrEmpty(mail.Body));
                            try
                            {
                                // Body: "encounterID;lastPhaseIndex". Int32.Parse throws on a
                                // malformed index, and the catch below logs it.
                                var tokens_sf = mail.Body.Split(new char[] { ';' });
                                Diagnostics.Assert(2 == tokens_sf.Length);
                                var encounterID_sf = tokens_sf[0];
                                var lastPhaseIndex_sf = Int32.Parse(tokens_sf[1]);
                                var encounter_sf = this.Player.Empire.DepartmentOfDefense.FindEncounterByID(encounterID_sf);
                                Diagnostics.Assert(null != encounter_sf);
                                Diagnostics.Assert(null != encounter_sf.BattleManager);
                                if (null != encounter_sf && null != encounter_sf.BattleManager)
                                    encounter_sf.BattleManager.LastPhaseIndex = lastPhaseIndex_sf;
                            }
                            catch (Exception exception)
                            {
                                Diagnostics.LogWarning("[PlayerController][Mail] Encounter.SimulationFinished: invalid message.", exception.ToString());
                            }

                            break;

                        case "Encounter.Mode":
                            Diagnostics.Assert(!string.IsNullOrEmpty(mail.Body));
                            // Body: "encounterID;modeName", where the mode name must match an
                            // Encounter.Mode member name. Parse failures and missing tokens are
                            // swallowed without any log.
                            var bodies_mode = mail.Body.Split(new char[] { ';' });
                            try
                            {
                                var encounterId_mode = bodies_mode[0];
                                var mode = (Encounter.Mode) Enum.Parse(typeof (Encounter.Mode), bodies_mode[1]);
                                this.Player.Empire.DepartmentOfDefense.SetEncounterModeFor(mail.From, encounterId_mode, mode);
                            } catch { }
                            break;

                        case "Encounter.Report":
                            Diagnostics.Assert(!string.IsNullOrEmpty(mail.Body));
                            // Only the first token, the encounter ID, is read here. The full body
                            // is then handed to BattleReport.Decode.
                            var bodies_report = mail.Body.Split(new char[] { ';' });
                            try
                            {
                                var encounterId_report = bodies_report[0];
                                var encounter_report = this.Player.Empire.DepartmentOfDefense.FindEncounterByID(encounterId_report);
                                // The first report received for an encounter is kept, and later
                                // ones are ignored. Decoding errors are swallowed silently.
                                if (null != encounter_report && null == encounter_report.BattleReport)
                                {
                                    encounter_report.BattleReport = BattleReport.Decode(this.Player.Empire, mail.Body);
                                }
                            }
                            catch { }
                            break;

                        case "Event.ContractWithoutNeedAcceptation":
                        {
                            // Contracts that need no acceptance are answered at once with
                            // Event.ContractAccepted carrying the unchanged body.
                            Mail rep = new Mail(mail.To, mail.From, "Event.ContractAccepted", mail.Body);
                            Mailbox.Send(rep);
                            break;
                        }

                        case "Event.ContractAccepted":
                        {
                            if (string.IsNullOrEmpty(mail.Body))
                                break;
                            // The body is split on "##" with empty pieces removed, and the first
                            // piece names the contract to sign with the sender. For example,
                            // "Pact##x" signs "Pact", while a body of only "##" signs nothing.
                            var subjet = mail.Body.Split(new[] { "##" }, StringSplitOptions.RemoveEmptyEntries);
                            if (0 < subjet.Length)
                                Player.Empire.DepartmentOfForeignAffairs.OrderSignContract(mail.From, subjet[0]);
                            break;
                        }

                        // A refused contract needs no action.
                        case "Event.ContractRefused":
                        {
                            break;
                        }

                        case "Encounter.Synchronizing":

                            Diagnostics.Assert(null != this.Player);
                            Diagnostics.Assert(null != this.Player.Empire);
                            Diagnostics.Assert(mail.To == this.Player.Empire.Index);
                            // Body: the encounter ID alone. A found encounter is marked with the
                            // status text "Synchronized".
                            var encounter_sync = this.Player.Empire.DepartmentOfDefense.FindEncounterByID(mail.Body);
                            Diagnostics.Assert(null != encounter_sync);
                            if (null != encounter_sync)
                                encounter_sync.Status = "Synchronized";

                            break;

                    } //switch
                } //if
                break;
        } //switch
    } //Mailbox_InboxCollectionChange

    /// <summary>
    /// 
    /// </summary>
    /// <param name="order"></param>
    protected virtual void Process (Order order)
    {
        
        // Orders must be processed in unbroken sequence. The history length plus the offset
        // inherited through TakeOver has to equal this order's number, which SessionUpdate ensures
        // by processing only at Tail.
        Diagnostics.Assert (this.history.Count + this.historyOffset == order.Number,
            "[PlayerController] Process: corrupted history.");

        // Entries read "empire-historyID:order" with the ID padded to four digits. For empire 2,
        // history ID 7 and order "(2,5)^Player.EndTurn^", the entry is
        // "2-0007:(2,5)^Player.EndTurn^".
        this.history.Add (string.Format ("{2}-{1:D4}:{0}", order.ToString (), this.historyOrderID++, this.Player.EmpireIndex));

        // The order is logged before dispatch, so it stays in the history even if a processor
        // throws.
        this.Dispatch (order);
    } //Process

    /// <summary>
    /// 
    /// </summary>
    /// <param name="str"></param>
    /// <returns></returns>
    protected Order Translate (string str)
    {
        // Returns null for malformed text. PostOrder accepts that null and ignores it.
        return Order.Decode (str);
    }

    #endregion
    #region Fields

    /// <summary>
    /// Number of orders the previous controller had already logged at TakeOver. Adding it keeps
    /// history numbering aligned with order numbers.
    /// </summary>
    private int                            historyOffset;
    /// <summary>
    /// Orders ready for SessionUpdate, keyed and sorted by order number so the drain can stop at
    /// the first gap.
    /// </summary>
    private SortedList<int, Order>         pendingOrders       = new SortedList<int, Order> ();
    /// <summary>
    /// Networked orders this controller has sent but not yet received back through PostOrder. While
    /// it is non-empty, Update reports not ready.
    /// </summary>
    private SortedList<int, Order>         UnreceivedOrders    = new SortedList<int, Order> ();
    /// <summary>
    /// One formatted line per processed order, emptied at the end of each turn.
    /// </summary>
    private List<string>                   history             = new List<string> ();
    /// <summary>
    /// Running counter used only in history entries; only TakeOver changes it apart from Process.
    /// </summary>
    private int                            historyOrderID;
    /// <summary>
    /// Processor lists keyed by the exact name or pattern each was registered under.
    /// </summary>
    private Dictionary<string, List<OrderProcessor>> records           = new Dictionary<string, List<OrderProcessor>> ();
    /// <summary>
    /// Resolved processor lists keyed by concrete order name, built on first dispatch and patched
    /// by AddOrderProcessor and RemoveOrderProcessor.
    /// </summary>
    private Dictionary<string, List<OrderProcessor>> cache             = new Dictionary<string, List<OrderProcessor>> ();
    private static Dictionary<string, int> aad;
    #endregion
    #region Misc

    #region Nested Types

    /// <summary>
    /// 
    /// </summary>
    public static class Orders
    {
        #region Static fields

        /// <summary>
        /// 
        /// </summary>
        public static StaticString EndTurn = "Player.EndTurn";
        #endregion
    } //Orders

    /// <summary>
    /// 
    /// </summary>
    [Serializable]
    public class Order
    {
        #region Constructors

        /// <summary>
        /// 
        /// </summary>
        /// <param name="empireIndex"></param>
        /// <param name="name"></param>
        /// <param name="parameters"></param>
        public Order (
            int number,
            int empireIndex,
            string name,
            string parameters
            )
            : this ()
        {
            // A name is required, while null parameters are normalised to an empty string so
            // ToString never prints them as missing.
            Diagnostics.Assert (!string.IsNullOrEmpty (name), "[Order] invalid null or empty name.");
            this.Name       = name;
            this.Parameters = (null == parameters) ? string.Empty : parameters;
            this.Number     = number;
            this.EmpireIndex = empireIndex;
        } //Order

        /// <summary>
        /// Used only by Decode, which sets every property itself.
        /// </summary>
        private Order ()
        {
        }
        #endregion
        #region Static fields and constants

        /// <summary>
        /// '^' separates the header, name and parameters in an order's text form.
        /// </summary>
        private static char[] separators = new char[] {'^'};
        /// <summary>
        /// Header text such as "(2,5)" splits on these characters, with empty pieces removed, into
        /// the empire index and the order number.
        /// </summary>
        private static char[] headerSeparators = new char[] { '(',')', ','};
        #endregion
        #region Properties

        /// <summary>
        /// 
        /// </summary>
        public int EmpireIndex { get; private set; }

        /// <summary>
        /// 
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// 
        /// </summary>
        public int Number { get; private set; }

        /// <summary>
        /// 
        /// </summary>
        public string Parameters { get; private set; }
        #endregion
        #region Methods

        /// <summary>
        /// 
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        public static Order Decode (string expression)
        {
            // Exactly three fields are required, so a name or parameters containing '^' makes the
            // order undecodable. Empty parameters still work: "(2,5)^Name^" splits into three
            // fields, the last one empty.
            var fields = expression.Split (separators, StringSplitOptions.None);
            if (3 != fields.Length)
            {
                Diagnostics.LogError ("[Order] Decode: invalid order [" + expression + "].", "Wrong number of parts.");
                return null;
            }

            // The header must hold exactly two integers, empire first, then number. "(2,5)" gives
            // empire 2 and order number 5.
            var headerFields = fields [0].Split (headerSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (2 != headerFields.Length)
            {
                Diagnostics.LogError ("[Order] Decode: invalid order [" + expression + "].", "Wrong header.");
                return null;
            }

            int empire     = -1;
            int number      = -1;

            if (!int.TryParse (headerFields [0], out empire) || !int.TryParse(headerFields[ 1], out number))
            {
                Diagnostics.LogError ("[Order] Decode: invalid order [" + expression + "].", "Invalid header.");
                return null;
            }

            // Name and Parameters are taken as-is, with no emptiness check on the name, unlike the
            // public constructor.
            var result          = new Order ();
            result.Name         = fields [1];
            result.Parameters   = fields [2];
            result.EmpireIndex     = empire;
            result.Number       = number;
            return result;
        } //Decode

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public override string ToString ()
        {
            // Produces "(empire,number)^name^parameters", the same layout Decode reads. Empire 2,
            // order 5 named "Player.EndTurn" with no parameters gives "(2,5)^Player.EndTurn^".
            return string.Format ("({0},{3})^{1}^{2}", this.EmpireIndex, this.Name, this.Parameters, this.Number);
        }

        #endregion
    } //Order

    #endregion
    #endregion
    #endregion
} //PlayerController
