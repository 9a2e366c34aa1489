/*
 * Keeps one construction queue per star system the empire owns, and drives those queues from
 * player requests, from end of turn and from saves. Each public Order method checks the request
 * against local state and posts a comma-separated order string through PlayerController. Bind
 * registers a matching private processor for each order name; the processor parses the string,
 * finds the star system by its galaxy index and changes that system's queue. Started, Completed
 * and Cancelled events then go to handlers registered for the element's exact runtime type.
 * EndTurn pass 1 spends production on queue heads, pass 2 recycles or razes the systems those
 * completions flagged, and pass 3 checks one achievement. The queues dictionary follows the
 * interior department's star-system collection, and WriteXml and ReadXml persist it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Xml;
using UnityEngine;

// This department manages buildings and ships construction.
public class DepartmentOfIndustry : Agency, System.Xml.Serialization.IXmlSerializable
{
    #region Fields

    /// <summary>
    /// Loaded in the constructor and used to resolve elements by name or category.
    /// ResolveConstructibleElementByName reloads it when it is null, and Dispose sets it to null.
    /// </summary>
    private IConstructibleElementDatatable constructibleDatatable;
    /// <summary>
    /// Persisted under the ShipsWithWeaponsBuilt element. ReadXml sets it to 1 before parsing, so a
    /// save without that element leaves it at 1, and a Count attribute that cannot be parsed leaves
    /// it at 0.
    /// </summary>
    private int numberOfShipsWithWeaponBuilt;
    /// <summary>
    /// One queue per owned star system, keyed by the StarSystem instance. Bind fills it for the
    /// systems owned at that point, the StarSystemsCollectionChanged handler adds and removes
    /// entries later, and ReadXml fills it from a save. Every processor looks its system up here
    /// and does nothing but log when the system has no entry.
    /// </summary>
    private Dictionary<StarSystem, ConstructionQueue> queues = new Dictionary<StarSystem, ConstructionQueue>();
    /// <summary>
    /// Handlers keyed by the exact runtime type of a constructible element. OnConstructionChanged
    /// looks up GetType(), so a handler registered for a base type is not called for elements of a
    /// derived type.
    /// </summary>
    private Dictionary<Type, List<ConstructionEventHandler>> typeHandlers = new Dictionary<Type, List<ConstructionEventHandler>>();
    /// <summary>
    /// Holds at most one infrastructure per exploitation type, the highest level unlocked so far.
    /// UnlockPlanetInfrastructure maintains it; it is rebuilt on Bind and updated when research
    /// completes.
    /// </summary>
    private Dictionary<string, ConstructibleElement_PlanetInfrastructure> availablePlanetInfrastructures = new Dictionary<string, ConstructibleElement_PlanetInfrastructure>();
    /// <summary>
    /// Scratch map from star system to element names, used to build mail bodies for auto moon
    /// survey, auto anomaly reduction and auto scrap. It is cleared only after a mail is sent, so
    /// entries recorded by a call that sends no mail stay until a later call sends one.
    /// </summary>
    private Dictionary<StarSystem, List<string>> tmpBuildingListPerStarSystem = new Dictionary<StarSystem, List<string>>();
    /// <summary>
    /// Filled by OnConstructionComplete during EndTurn pass 1 and emptied in pass 2. An entry is
    /// null when the completed system is not a StarSystemXp1, because of the as-cast; pass 2 skips
    /// such entries.
    /// </summary>
    private List<StarSystemXp1> systemsToRecycle = new List<StarSystemXp1>();
    /// <summary>
    /// Works like systemsToRecycle but for the raze element; pass 2 razes each entry still owned by
    /// this empire, then clears the list.
    /// </summary>
    private List<StarSystemXp1> systemsToRaze = new List<StarSystemXp1>();
    /// <summary>
    /// Set by OnConstructionComplete for every completion other than recycle or raze, read by
    /// EndTurn pass 3 for the achievement check, and reset at the end of that pass.
    /// </summary>
    private bool constructionTerminatedDuringThisTurn;

    #region Cheats
    /// <summary>
    /// Public read and write access to the weapon-ship counter; ReadXml parses into the field
    /// directly, while WriteXml reads it through this property.
    /// </summary>
    public int NumberOfShipsWithWeaponBuilt
    {
        get { return numberOfShipsWithWeaponBuilt; }
        set { numberOfShipsWithWeaponBuilt = value; }
    }
    #endregion

    /// <summary>
    /// Opportunity to tweak dust cost on buildings and ships purchases from the engine
    /// </summary>
    private float dustFundingFactor = 1.0f;
    #endregion

    #region Class ConstructionEventArgs
    /// <summary>
    /// Payload handed to construction event handlers, built by OnConstructionChanged.
    /// </summary>
    public class ConstructionEventArgs
    {
        #region Constructor

        /// <summary>
        /// The params array becomes Parameters as given. OnConstructionChanged passes the star
        /// system alone, or the star system followed by the planet when the construction targets a
        /// planet.
        /// </summary>
        public ConstructionEventArgs(ConstructibleElement constructibleElement, Tags constructionTags, params object[] parameters)
        {
            this.ConstructibleElement = constructibleElement;
            this.Parameters = parameters;
            this.ConstructionTags = constructionTags;
        }

        #endregion

        #region Properties
        /// <summary>
        /// Tags of the construction the event is about; the same instance is passed to every
        /// handler for that event.
        /// </summary>
        public Tags ConstructionTags
        {
            get;
            private set;
        }

        public ConstructibleElement ConstructibleElement
        {
            get;
            private set;
        }

        /// <summary>
        /// Index 0 holds the StarSystem. Index 1, when present, holds the Planet; handlers must
        /// check the length before reading it.
        /// </summary>
        public object[] Parameters
        {
            get;
            private set;
        } 
        #endregion
    }
    #endregion

    #region Enum ConstructionEventAction

    /// <summary>
    /// Started is raised after an element is queued or inserted. Completed is raised at the start
    /// of OnConstructionComplete. Cancelled is raised by the cancel, clear and evacuation paths; a
    /// star system leaving the empire raises none of them.
    /// </summary>
    public enum ConstructionEventAction
    {
        Started,
        Completed,
        Cancelled
    }

    #endregion

    #region Delegates

    /// <summary>
    /// The sender is the DepartmentOfIndustry raising the event; handlers are called one after
    /// another on the calling thread, in the order they were added.
    /// </summary>
    public delegate void ConstructionEventHandler(object sender, ConstructionEventArgs e, ConstructionEventAction action);

    #endregion

    #region Orders

    /// <summary>
    /// Base order names. Each name goes through Format both when an order is posted and when Bind
    /// registers its processor, so the two sides agree on the final key.
    /// </summary>
    public static class Orders
    {
        /// <summary>
        /// Parameter string: the star system's galaxy index only.
        /// </summary>
        public static StaticString ClearQueue = new StaticString("Construction.Clear");

        /// <summary>
        /// Parameter string: element name, galaxy index of the system, planet index or -1, then tag
        /// text.
        /// </summary>
        public static StaticString QueueConstruction = new StaticString("Construction.Queue");

        /// <summary>
        /// Parameter string: element name, queue index, system galaxy index, planet index or -1,
        /// then tag text. The index comes second here, unlike the queue order.
        /// </summary>
        public static StaticString InsertConstruction = new StaticString("Construction.Insert");

        public static StaticString CancelConstruction = new StaticString("Construction.Cancel");

        public static StaticString BoostConstruction = new StaticString("Construction.Boost");

        /// <summary>
        /// Parameter string: galaxy index, queue index, and the UID of the construction at that
        /// index when the order was posted.
        /// </summary>
        public static StaticString BuyConstruction = new StaticString("Construction.Buy");

        public static StaticString DestroyConstruction = new StaticString("Construction.Destroy");

        /// <summary>
        /// Parameter string: galaxy index, source index, destination index.
        /// </summary>
        public static StaticString MoveConstruction = new StaticString("Construction.Move");

        public static StaticString UpgradeShipDesignUnderConstruction = new StaticString("Construction.UpgradeShipDesign");

        public static StaticString UpgradeAllShipDesignsUnderConstruction = new StaticString("Construction.UpgradeAllShipDesigns");

        /// <summary>
        /// This order and AutoAnomalyReduction carry an empty parameter string; their processors
        /// scan every owned system themselves.
        /// </summary>
        public static StaticString AutoMoonSurvey = new StaticString("AutoMoonsurvey");

        public static StaticString AutoAnomalyReduction = new StaticString("AutoAnomalyReduction");
    }

    #endregion

    #region Constructor
    /// <summary>
    /// Loads the datatable once and starts the construction UID counter at 0; ReadXml later
    /// replaces that counter with the value stored in the save.
    /// </summary>
    public DepartmentOfIndustry()
    {
        constructibleDatatable = _Datatables.GetDatatable<IConstructibleElementDatatable>();
        ResetConstructionUID();
    }

    #endregion

    #region Method

    /// <summary>
    /// Validates the request, locks the construction and reserves its price before posting the
    /// order. The reservation is subtracted from PendingMoneyTransfer now, and
    /// BuyConstructionProcessor adds the recomputed cost back whether the purchase succeeds or not.
    /// The method returns false without posting anything when the controller, the queue or the
    /// index is missing, or when the construction is already locked.
    /// </summary>
    public bool OrderBuyConstructionAt(StarSystem starSystem, int index = 0)
    {
        Diagnostics.Assert(null != starSystem, "[DepartmentOfIndustry] OrderBuyConstructionAt: invalid null star system parameter.");
        Diagnostics.Assert(0 <= index, "[DepartmentOfIndustry] OrderBuyConstructionAt: given index value must be positive.");
        if (this.PlayerController == null)
        {
            Diagnostics.LogError("[DepartmentOfIndustry] OrderBuyConstructionAt: invalid null PlayerController.");
            return false;
        }
        ConstructionQueue queue;

        if (queues.TryGetValue(starSystem, out queue) == false)
        {
            Diagnostics.LogWarning("[DepartmentOfIndustry] OrderBuyConstructionAt: there is no construction queue on star system (" +
                starSystem.Index.ToString() + ", " + starSystem.LocalizedName + ").");
            return false;
        }

        if (queue.Length <= index)
        {
            Diagnostics.LogWarning(string.Format("[DepartmentOfIndustry] OrderBuyConstructionAt: attempt to cancel construction at ({0}) but the queue is of length ({1}).",
                    index, queue.Length));

            return false;
        }

        // A locked construction already has a buy or cancel order in flight; refusing a second one
        // keeps money from being reserved twice for the same item.
        if (queue.PeekAt(index).Locked)
        {
            Diagnostics.LogWarning("[DepartmentOfIndustry] Construction is locked. Exiting buy out order. " + queue.PeekAt(index).ConstructibleElement.Name.ToString());
            return false;
        }

        // The UID travels with the order so the processor can still find the construction if
        // earlier entries finish or move before the order is applied.
        int cuid = queue.PeekAt(index).UID;

        //Lock construction until it is processed (UI will be notified through CollectionChange event)
        queue.PeekAt(index).Locked = true;

        //Lock money until it is processed
        this.Empire.DepartmentOfTheTreasury.PendingMoneyTransfer -= this.GetConstructionBuyCost(queue.PeekAt(index));

        this.PlayerController.PostNewOrder(this.Format(Orders.BuyConstruction), string.Format("{0},{1},{2}", starSystem.Index, index, cuid));
        return true;
    }

    /// <summary>
    /// Unlike buy and cancel, boosting neither locks the construction nor reserves money; the cost
    /// is charged only when BoostConstructionProcessor runs.
    /// </summary>
    public bool OrderBoostConstructionAt(StarSystem starSystem, int index = 0)
    {
        Diagnostics.Assert(null != starSystem, "[DepartmentOfIndustry] OrderBoostConstructionAt: invalid null star system parameter.");
        Diagnostics.Assert(0 <= index, "[DepartmentOfIndustry] OrderBoostConstructionAt: given index value must be positive.");
        if (this.PlayerController == null)
        {
            Diagnostics.LogError("[DepartmentOfIndustry] OrderBoostConstructionAt: invalid null PlayerController.");
            return false;
        }
        ConstructionQueue queue;

        if (queues.TryGetValue(starSystem, out queue) == false)
        {
            Diagnostics.LogWarning("[DepartmentOfIndustry] OrderBoostConstructionAt: there is no construction queue on star system (" +
                starSystem.Index.ToString() + ", " + starSystem.LocalizedName + ").");
            return false;
        }

        if (queue.Length <= index)
        {
            Diagnostics.LogWarning(string.Format("[DepartmentOfIndustry] OrderBoostConstructionAt: attempt to cancel construction at ({0}) but the queue is of length ({1}).",
                    index, queue.Length));

            return false;
        }


        this.PlayerController.PostNewOrder(this.Format(Orders.BoostConstruction), string.Format("{0},{1}", starSystem.Index, index));
        return true;
    }

    /// <summary>
    /// Locks the construction and posts its index and UID; CancelConstructionProcessor clears the
    /// lock when it removes the entry.
    /// </summary>
    public bool OrderCancelConstructionAt(StarSystem starSystem, int index = 0)
    {
        Diagnostics.Assert(null != starSystem, "[DepartmentOfIndustry] OrderCancelConstructionAt: invalid null star system parameter.");
        Diagnostics.Assert(0 <= index, "[DepartmentOfIndustry] OrderCancelConstructionAt: given index value must be positive.");
        if (this.PlayerController == null)
        {
            Diagnostics.LogError("[DepartmentOfIndustry] OrderCancelConstructionAt: invalid null PlayerController.");
            return false;
        }
        ConstructionQueue queue;

        if (queues.TryGetValue(starSystem, out queue) == false)
        {
            Diagnostics.LogWarning("[DepartmentOfIndustry] OrderCancelConstructionAt: there is no construction queue on star system (" +
                starSystem.Index.ToString() + ", " + starSystem.LocalizedName + ").");
            return false;
        }

        if (queue.Length <= index)
        {
            Diagnostics.LogWarning(string.Format("[DepartmentOfIndustry] OrderCancelConstructionAt: attempt to cancel construction at ({0}) but the queue is of length ({1}).",
                    index, queue.Length));

            return false;
        }

        if (queue.PeekAt(index).Locked)
        {
            Diagnostics.LogWarning("[DepartmentOfIndustry] Construction is locked. Exiting cancel order. " + queue.PeekAt(index).ConstructibleElement.Name.ToString());
            return false;
        }

        int cuid = queue.PeekAt(index).UID;

        //Lock contruction until it is processed (UI will be notified through CollectionChange event)
        queue.PeekAt(index).Locked = true;

        this.PlayerController.PostNewOrder(this.Format(Orders.CancelConstruction), string.Format("{0},{1},{2}", starSystem.Index, index, cuid));
        return true;
    }

    /// <summary>
    /// Checks the unlock state and prerequisites against the planet's simulation object when a
    /// planet is given, otherwise against the star system's. QueueConstructionProcessor repeats
    /// both checks when the order is applied. A planet index of -1 marks a system-level
    /// construction.
    /// </summary>
    public bool OrderQueueConstruction(ConstructibleElement constructibleElement, StarSystem starSystem, Planet planet = null, Tags tags = null)
    {
        Diagnostics.Assert(null != constructibleElement, "[DepartmentOfIndustry] OrderQueueConstruction: invalid null constructible element parameter.");
        Diagnostics.Assert(null != starSystem, "[DepartmentOfIndustry] OrderQueueConstruction: invalid null star system parameter.");
        if (this.PlayerController == null)
        {
            Diagnostics.LogError("[DepartmentOfIndustry] OrderQueueConstruction: invalid null PlayerController.");
            return false;
        }

        if (constructibleElement.CheckUnlocked(this.Empire.DepartmentOfScience) == false)
        {
            Diagnostics.LogWarning("[DepartmentOfIndustry] OrderQueueConstruction: constructible element '" + constructibleElement.Name + "' is not unlocked.");
            return false;
        }

        int planetIndex = -1;
        SimulationObject contextSimulationObject = null;
        if (planet != null)
        {
            planetIndex = planet.Index;
            contextSimulationObject = planet.SimulationObject;
        }
        else
        {
            contextSimulationObject = starSystem.SimulationObject;
        }

        if (constructibleElement.CheckPrerequisites(this.Empire, contextSimulationObject) == false)
        {
            Diagnostics.LogWarning("[DepartmentOfIndustry] QueueConstructionProcessor: construction prerequisite aren't verified (" + constructibleElement.Name + ").");
            return false;
        }

        // Tag text is sent as the fourth field. The processor splits the whole parameter string on
        // commas, so any comma inside the tag text turns its parts into separate tags.
        string tagsUID = string.Empty;

        if (tags != null)
        {
            tagsUID = tags.ToString();
        }

        this.PlayerController.PostNewOrder(this.Format(Orders.QueueConstruction), string.Format("{0},{1},{2},{3}", constructibleElement.Name, starSystem.Index, planetIndex, tagsUID));
        return true;
    }

    /// <summary>
    /// Same checks as OrderQueueConstruction, plus the queue lookup and an index bound.
    /// </summary>
    public bool OrderInsertConstruction(int index, ConstructibleElement constructibleElement, StarSystem starSystem, Planet planet = null, Tags tags = null)
    {
        Diagnostics.Assert(null != constructibleElement, "[DepartmentOfIndustry] OrderInsertConstructionAt: invalid null constructible element parameter.");
        Diagnostics.Assert(null != starSystem, "[DepartmentOfIndustry] OrderInsertConstructionAt: invalid null star system parameter.");
        if (this.PlayerController == null)
        {
            Diagnostics.LogError("[DepartmentOfIndustry] OrderInsertConstructionAt: invalid null PlayerController.");
            return false;
        }

        if (constructibleElement.CheckUnlocked(this.Empire.DepartmentOfScience) == false)
        {
            Diagnostics.LogWarning("[DepartmentOfIndustry] OrderInsertConstructionAt: constructible element '" + constructibleElement.Name + "' is not unlocked.");
            return false;
        }

        int planetIndex = -1;
        SimulationObject contextSimulationObject = null;
        if (planet != null)
        {
            planetIndex = planet.Index;
            contextSimulationObject = planet.SimulationObject;
        }
        else
        {
            contextSimulationObject = starSystem.SimulationObject;
        }

        if (constructibleElement.CheckPrerequisites(this.Empire, contextSimulationObject) == false)
        {
            Diagnostics.LogWarning("[DepartmentOfIndustry] OrderInsertConstructionAt: construction prerequisite aren't verified (" + constructibleElement.Name + ").");
            return false;
        }

        ConstructionQueue queue;

        if (queues.TryGetValue(starSystem, out queue) == false)
        {
            Diagnostics.LogWarning("[DepartmentOfIndustry] OrderInsertConstructionAt: there is no construction queue on star system (" +
                starSystem.Index.ToString() + ", " + starSystem.LocalizedName + ").");
            return false;
        }

        // The bound uses < rather than <=, so an index equal to the queue length is accepted and
        // means inserting at the end. For a queue of length 3, indexes 0 to 3 pass and 4 is
        // refused.
        if (queue.Length < index)
        {
            Diagnostics.LogWarning(string.Format("[DepartmentOfIndustry] OrderInsertConstructionAt: attempt to cancel construction at ({0}) but the queue is of length ({1}).", index, queue.Length));
            return false;
        }

        string tagsUID = string.Empty;
        if (tags != null)
        {
            tagsUID = tags.ToString();
        }

        this.PlayerController.PostNewOrder(this.Format(Orders.InsertConstruction), string.Format("{0},{1},{2},{3},{4}", constructibleElement.Name, index, starSystem.Index, planetIndex, tagsUID));
        return true;
    }

    /// <summary>
    /// Posts a destroy order only when the system currently holds the named improvement;
    /// DestroyConstructionProcessor removes it and refreshes the system.
    /// </summary>
    public bool OrderDestroyConstruction(StarSystem starSystem, ConstructibleElement_SystemImprovement constructibleElement)
    {
        Diagnostics.Assert(null != constructibleElement, "[DepartmentOfIndustry] OrderInsertConstructionAt: invalid null constructible element parameter.");
        Diagnostics.Assert(null != starSystem, "[DepartmentOfIndustry] OrderInsertConstructionAt: invalid null star system parameter.");

        if (this.PlayerController == null)
        {
            Diagnostics.LogError("[DepartmentOfIndustry] OrderDestroyConstruction: invalid null PlayerController.");
            return false;
        }

        if (!starSystem.ContainsImprovement(constructibleElement.Name))
        {
            Diagnostics.LogError("[DepartmentOfIndustry] OrderDestroyConstruction: starsytem doesn't contains improvement.");
            return false;
        }

        this.PlayerController.PostNewOrder(this.Format(Orders.DestroyConstruction), string.Format("{0},{1}", constructibleElement.Name, starSystem.Index));
        return false;
    }

    /// <summary>
    /// Only the destination is checked against the queue length here; the source index is checked
    /// by an assertion in the processor.
    /// </summary>
    public bool OrderMoveConstruction(StarSystem starSystem, int from, int to)
    {
        Diagnostics.Assert(null != starSystem, "[DepartmentOfIndustry] OrderMoveConstruction: invalid null star system parameter.");
        Diagnostics.Assert(0 <= from, "[DepartmentOfIndustry] OrderMoveConstruction: given from value must be positive.");
        if (this.PlayerController == null)
        {
            Diagnostics.LogError("[DepartmentOfIndustry] OrderMoveConstruction: invalid null PlayerController.");
            return false;
        }

        ConstructionQueue queue;

        if (queues.TryGetValue(starSystem, out queue) == false)
        {
            Diagnostics.LogWarning("[DepartmentOfIndustry] OrderMoveConstruction: there is no construction queue on star system (" +
                starSystem.Index.ToString() + ", " + starSystem.LocalizedName + ").");
            return false;
        }

        if (queue.Length <= to)
        {
            Diagnostics.LogWarning("[DepartmentOfIndustry] OrderMoveConstruction: given from value is over the queue length.");
            return false;
        }

        //Clamp ConstructionQueue
        to = Mathf.Clamp(to, 0, queue.Length - 1);

        // After the length check, to is already below queue.Length, so the clamp above only turns
        // a negative destination into 0.
        this.PlayerController.PostNewOrder(this.Format(Orders.MoveConstruction), string.Format("{0},{1},{2}", starSystem.Index, from, to));
        return true;
    }

    /// <summary>
    /// A null design posts the upgrade-all order with empty parameters; otherwise the design's
    /// Model number is sent as text and matched again by the processor.
    /// </summary>
    public bool OrderUpgradeShipDesignUnderConstruction(ShipDesign newShipDesign = null)
    {
        if (this.PlayerController == null)
        {
            Diagnostics.LogError("[DepartmentOfIndustry] OrderUpgradeShipDesignUnderConstruction: invalid null PlayerController.");
            return false;
        }

        if (newShipDesign == null)
        {
            this.PlayerController.PostNewOrder(this.Format(Orders.UpgradeAllShipDesignsUnderConstruction), string.Empty);
        }
        else
        {
            this.PlayerController.PostNewOrder(this.Format(Orders.UpgradeShipDesignUnderConstruction), newShipDesign.Model.ToString());
        }

        return true;
    }

    /// <summary>
    /// Refuses an empty queue, so a clear order always targets at least one construction when it is
    /// posted.
    /// </summary>
    public bool OrderClearQueue(StarSystem starSystem)
    {
        Diagnostics.Assert(null != starSystem, "[DepartmentOfIndustry] OrderClearQueue: invalid null star system parameter.");
        if (this.PlayerController == null)
        {
            Diagnostics.LogError("[DepartmentOfIndustry] OrderClearQueue: invalid null PlayerController.");
            return false;
        }
        ConstructionQueue queue;

        if (queues.TryGetValue(starSystem, out queue) == false)
        {
            Diagnostics.LogWarning("[DepartmentOfIndustry] OrderClearQueue: there is no construction queue on star system (" +
                starSystem.Index.ToString() + ", " + starSystem.LocalizedName + ").");
            return false;
        }

        if (queue.Length == 0)
        {
            Diagnostics.LogWarning("[DepartmentOfIndustry] OrderClearQueue: there is no construction in the queue on star system (" +
                starSystem.Index.ToString() + ", " + starSystem.LocalizedName + ").");
            return false;
        }

        this.PlayerController.PostNewOrder(this.Format(Orders.ClearQueue), string.Format("{0}", starSystem.Index));
        return true;
    }

    /// <summary>
    /// Posts with empty parameters; AutoMoonSurveyProcessor decides where surveys are queued.
    /// </summary>
    public bool OrderAutoMoonSurvey()
    {
        this.PlayerController.PostNewOrder(this.Format(Orders.AutoMoonSurvey), string.Empty);
        return true;
    }

    /// <summary>
    /// Posts with empty parameters; AutoAnomalyReductionProcessor picks elements and planets
    /// itself.
    /// </summary>
    public bool OrderAutoAnomalyReduction()
    {
        this.PlayerController.PostNewOrder(this.Format(Orders.AutoAnomalyReduction), string.Empty);
        return true;
    }

    #region Process Order

    /// <summary>
    /// Charges the boost cost through TransferMoney and boosts the construction only when that
    /// transfer succeeds. A construction already boosted is left alone and costs nothing. Any
    /// exception inside the try ends the processor with no further effect.
    /// </summary>
    private void BoostConstructionProcessor(string name, string parameters)
    {
        try
        {
            string[] parameter = parameters.Split(',');
            Diagnostics.Assert(parameter.Length == 2, "[DepartmentOfIndustry] BoostConstructionProcessor: invalid number of parameters (" + parameters + ").");

            var gameService = _Services.GetService<IGameService>();
            Diagnostics.Assert(null != gameService);

            // The index refers to the galaxy's StarSystems array, not to the empire's own list, so
            // the same number identifies the system for every empire.
            int systemIndex = int.Parse(parameter[0]);
            StarSystem starSystem = gameService.Game.Galaxy.StarSystems[systemIndex];
            ConstructionQueue queue;
            if (queues.TryGetValue(starSystem, out queue) == true)
            {
                int index = int.Parse(parameter[1]);

                Diagnostics.Assert(index < queue.Length, "[DepartmentOfIndustry] BoostConstructionProcessor: invalid index (" + index + ") for a queue of length (" + queue.Length + ").");

                Construction construction = queue.PeekAt(index);

                if (construction.Boosted == false)
                {
                    float cost = this.GetConstructionBoostCost(construction);
                    if (this.Empire.DepartmentOfTheTreasury.TransferMoney(-cost))
                    {
                        construction.Boost();
                    }
                }
            }
            else
            {
                string msg = "[DepartmentOfIndustry] BoostConstructionProcessor: there is no construction queue on star system (" + starSystem.Index.ToString() + "," + starSystem.LocalizedName + ").";
                Diagnostics.LogWarning(msg);
            }
        }
        catch
        { }
    }

    /// <summary>
    /// Applies a buy-out. When the posted UID no longer matches the entry at the posted index, the
    /// index is looked up again by UID; for example, an order posted for index 2 with UID 17 is
    /// applied at index 1 if the head finished in between. When the UID is gone from the queue, the
    /// order is dropped.
    /// </summary>
    private void BuyConstructionProcessor(string name, string parameters)
    {
        try
        {
            string[] parameter = parameters.Split(',');
            Diagnostics.Assert(parameter.Length == 3, "[DepartmentOfIndustry] BuyConstructionProcessor: invalid number of parameters (" + parameters + ").");

            var gameService = _Services.GetService<IGameService>();
            Diagnostics.Assert(null != gameService);

            int systemIndex = int.Parse(parameter[0]);
            StarSystem starSystem = gameService.Game.Galaxy.StarSystems[systemIndex];
            ConstructionQueue queue;
            if (queues.TryGetValue(starSystem, out queue) == true)
            {
                int index = int.Parse(parameter[1]);
                int cuid = int.Parse(parameter[2]);


                // A UID of -1 skips the reconciliation and the posted index is used as it is.
                if (cuid != -1)
                {
                    if (index >= queue.Length || queue.PeekAt(index).UID != cuid)
                    {
                        int recoveredIndex = queue.GetIndexFromUID(cuid);
                        if (recoveredIndex != -1)
                        {
                            Diagnostics.LogWarning(string.Format("[DepartmentOfIndistry] UID Mismatch detected (R:{2}!=L:{3}), fixing index {0} -> {1}", index, recoveredIndex, cuid, index < queue.Length ? queue.PeekAt(index).UID : -1));
                            index = recoveredIndex;
                        }
                        else
                        {
                            Diagnostics.LogError(string.Format("[DepartmentOfIndistry] UID Mismatch detected (R:{0}!=L:{1}), cannot fix index. Dropping order.", cuid, index < queue.Length ? queue.PeekAt(index).UID : -1));
                            return;
                        }
                    }
                }

                Diagnostics.Assert(index < queue.Length, "[DepartmentOfIndustry] BuyConstructionProcessor: invalid index (" + index + ") for a queue of length (" + queue.Length + ").");

                Construction construction = queue.PeekAt(index);
                if (construction != null)
                {
                    // The cost is computed again at processing time and charged with
                    // TransferMoney. In both branches the same cost is added back to
                    // PendingMoneyTransfer, releasing what OrderBuyConstructionAt reserved.
                    float cost = this.GetConstructionBuyCost(construction);
                    if (this.Empire.DepartmentOfTheTreasury.TransferMoney(-cost))
                    {
                        this.Empire.DepartmentOfTheTreasury.PendingMoneyTransfer += cost;
                        
                        // Progress is set to the full cost, so the construction counts as finished
                        // and the completion checks in EndTurn pass 1 complete it on the next end
                        // of turn.
                        construction.Progress = construction.ConstructibleElement.GetCost(this.Empire, construction.Context);
                        // A bought construction is moved to the head; Move is called directly, so
                        // the process start and stop hooks used by MoveConstructionProcessor do
                        // not run here.
                        if (index != 0)
                        {
                            queue.Move(index, 0);
                        }

                        construction.Locked = false;
                        // The Refresh notification tells listeners that the lock is released and
                        // the entry has changed.
                        queue.OnCollectionChanged(CollectionChangeAction.Refresh, construction);
                    }
                    else
                    {
                        construction.Locked = false;
                        this.Empire.DepartmentOfTheTreasury.PendingMoneyTransfer += cost;
                        Diagnostics.LogWarning(string.Format("[DepartmentOfIndustry] Not enough dust to buy out {0} (bankAccount={1}, cost={2}).", construction.ConstructibleElement.Name, this.Empire.DepartmentOfTheTreasury.BankAccount, cost));
                    }
                }
            }
            else
            {
                // Reached when the empire has no queue on the target system; only an assertion
                // reports it.
                Diagnostics.Assert(false, "[DepartmentOfIndustry] BuyConstructionProcessor: attempt to buy construction on an empty queue : Empire = " + this.Empire.Index
                    + ", StarSystem index = " + starSystem.Index + ", Name = " + starSystem.LocalizedName + ", StarSystem owner = " + starSystem.Empire.Index);
            }
        }
        catch
        { }
    }

    /// <summary>
    /// Cancels one construction using the same UID reconciliation as BuyConstructionProcessor. When
    /// the head is cancelled, its process-stop hook runs and the next entry's process-start hook
    /// runs before the removal. The entry is then unlocked, removed, and a Cancelled event is
    /// raised for it.
    /// </summary>
    private void CancelConstructionProcessor(string name, string parameters)
    {
        try
        {
            string[] parameter = parameters.Split(',');
            Diagnostics.Assert(parameter.Length == 3, "[DepartmentOfIndustry] CancelConstructionProcessor: invalid number of parameters (" + parameters + ").");

            var gameService = _Services.GetService<IGameService>();
            Diagnostics.Assert(null != gameService);

            int systemIndex = int.Parse(parameter[0]);
            StarSystem starSystem = gameService.Game.Galaxy.StarSystems[systemIndex];
            ConstructionQueue queue;
            if (queues.TryGetValue(starSystem, out queue) == true)
            {
                int index = int.Parse(parameter[1]);
                int cuid = int.Parse(parameter[2]);


                if (cuid != -1)
                {
                    if (index >= queue.Length || queue.PeekAt(index).UID != cuid)
                    {
                        int recoveredIndex = queue.GetIndexFromUID(cuid);
                        if (recoveredIndex != -1)
                        {
                            Diagnostics.LogWarning(string.Format("[DepartmentOfIndustry] UID Mismatch detected, fixing index {0} -> {1}", index, recoveredIndex));
                            index = recoveredIndex;
                        }
                        else
                        {
                            Diagnostics.LogError(string.Format("[DepartmentOfIndustry] UID Mismatch detected (R:{0}!=L:{1}), cannot fix index. Dropping order.", cuid, index < queue.Length ? queue.PeekAt(index).UID : -1));
                            return;
                        }
                    }
                }

                Diagnostics.Assert(index < queue.Length, "[DepartmentOfIndustry] CancelConstructionProcessor: invalid index (" + index + ") for a queue of length (" + queue.Length + ").");

                Construction construction = queue.PeekAt(index);

                // Only the head has an active process, so the start and stop hooks are needed only
                // when index 0 is cancelled.
                if (index == 0)
                {
                    ConstructibleElement constructibleElement = construction.ConstructibleElement;
                    if (construction != null)
                    {
                        OnCurrentConstructionProcessStop(constructibleElement, construction.ConstructionTags, starSystem, construction.Context as Planet);
                    }

                    if (index + 1 < queue.Length)
                    {
                        Construction newConstruction = queue.PeekAt(index + 1);
                        if (newConstruction != null)
                        {
                            OnNewConstructionProcessStart(newConstruction.ConstructibleElement, newConstruction.ConstructionTags, starSystem, construction.Context as Planet);
                        }
                    }
                }

                // The lock set by OrderCancelConstructionAt is cleared before removal, so the
                // Construction object is left unlocked.
                construction.Locked = false;
                queue.RemoveAt(index);

                OnConstructionCancel(construction.ConstructibleElement, construction.ConstructionTags, starSystem, construction.Context as Planet);
            }
            else
            {
                string msg = "[DepartmentOfIndustry] CancelConstructionProcessor: there is no construction queue on star system (" + starSystem.Index.ToString() + "," + starSystem.LocalizedName + ").";
                Diagnostics.LogWarning(msg);
            }
        }
        catch
        { }
    }

    private void ClearQueueProcessor(string name, string parameters)
    {
        try
        {
            string[] parameter = parameters.Split(',');
            Diagnostics.Assert(parameter.Length == 1, "[DepartmentOfIndustry] ClearQueueProcessor: invalid number of parameters (" + parameters + ").");

            var gameService = _Services.GetService<IGameService>();
            Diagnostics.Assert(null != gameService);

            int systemIndex = int.Parse(parameter[0]);
            StarSystem starSystem = gameService.Game.Galaxy.StarSystems[systemIndex];
            ConstructionQueue queue;
            if (queues.TryGetValue(starSystem, out queue) == true)
            {
                // Every removed item raises a Cancelled event. The head sends its process-stop
                // first, so its in-progress effects end.
                Construction head = queue.Peek();
                // Peek is checked for null before the hook, so the stop hook runs only when there
                // is a head.
                if (head != null)
                {
                    OnCurrentConstructionProcessStop(head.ConstructibleElement, head.ConstructionTags, starSystem, head.Context as Planet);
                }

                // Dequeues from the head until the queue is empty, so the entries are cancelled in
                // queue order.
                while (queue.Length > 0)
                {
                    Construction construction = queue.Dequeue();

                    OnConstructionCancel(construction.ConstructibleElement, construction.ConstructionTags, starSystem, construction.Context as Planet);
                }
            }
            else
            {
                string msg = "[DepartmentOfIndustry] ClearQueueProcessor: there is no construction queue on star system (" + starSystem.Index.ToString() + "," + starSystem.LocalizedName + ").";
                Diagnostics.LogWarning(msg);
            }
        }
        catch
        { }
    }

    /// <summary>
    /// Applies a queue order after resolving the element, checking its unlock state, finding the
    /// system's queue and applying the uniqueness rules. It then builds the Construction with its
    /// tags and context, checks prerequisites against that context, and appends it. A failure at
    /// any step logs and returns without changing the queue.
    /// </summary>
    private void QueueConstructionProcessor(string name, string parameters)
    {
        try
        {
            string[] parameter = parameters.Split(',');
            Diagnostics.Assert(parameter.Length >= 2, "[DepartmentOfIndustry] QueueConstructionProcessor: invalid number of parameters (" + parameters + ").");

            var gameService = _Services.GetService<IGameService>();
            Diagnostics.Assert(null != gameService);

            // Resolve ConstructibleElement and CheckUnlocked
            ConstructibleElement constructibleElement = this.ResolveConstructibleElementByName(parameter[0]);
            // Resolution looks in the datatable first and then in ship designs, so a ship design
            // whose name matches a datatable entry cannot be queued by name.
            if (constructibleElement == null)
            {
                Diagnostics.LogError("[DepartmentOfIndustry] QueueConstructionProcessor: failed to resolve constructible element '" + parameter[0] + "'.");
                return;
            }

            if (constructibleElement.CheckUnlocked(this.Empire.DepartmentOfScience) == false)
            {
                Diagnostics.LogWarning("[DepartmentOfIndustry] QueueConstructionProcessor: constructible element '" + parameter[0] + "' is not unlocked.");
                return;
            }

            // Queue
            int systemIndex = int.Parse(parameter[1]);
            StarSystem starSystem = gameService.Game.Galaxy.StarSystems[systemIndex];
            ConstructionQueue queue;
            if (queues.TryGetValue(starSystem, out queue) == false)
            {
                Diagnostics.LogWarning("[DepartmentOfIndustry] QueueConstructionProcessor: there is no construction queue on star system (" +
                    starSystem.Index.ToString() + ", " + starSystem.LocalizedName + ").");
                return;
            }

            // Unique
            int planetIndex = int.Parse(parameter[2]);
            // Uniqueness is checked only when the new element is unique. A system-level element is
            // refused if any entry in the queue has the same name. A planet-level element is
            // refused if an entry on the same planet index has the same category key.
            if (constructibleElement.IsUnique == true)
            {
                if (planetIndex == -1)
                {
                    for (int i = 0; i < queue.Length; i++)
                    {
                        if (String.CompareOrdinal(queue.PeekAt(i).ConstructibleElement.Name, constructibleElement.Name) == 0)
                        {
                            Diagnostics.LogWarning("[DepartmentOfIndustry] QueueConstructionProcessor: ConstrusctibleElement(StarSystem) already exists in queue, dropping order.");
                            return;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < queue.Length; i++)
                    {
                        SimulationObjectWrapper context = queue.PeekAt(i).Context;
                        if (context as Planet != null)
                        {
                            // Anomaly-reduction elements get a suffix on their category key, so
                            // they are compared apart from the rest of their category. A planet
                            // with a queued anomaly-reduction improvement can still take an
                            // ordinary improvement of the same category, but not a second
                            // anomaly-reduction one.
                            string constructibleElementCategory = queue.PeekAt(i).ConstructibleElement.Category + (queue.PeekAt(i).ConstructibleElement is ConstructibleElement_PlanetImprovement_AnomalyReduction ? "AnomalyReduction" : string.Empty);
                            string constructibleElementCategoryToCompare = constructibleElement.Category + (constructibleElement is ConstructibleElement_PlanetImprovement_AnomalyReduction ? "AnomalyReduction" : string.Empty);
                            var constructionPlanet = context as Planet;
                            if (constructionPlanet.Index == planetIndex && constructibleElementCategory == constructibleElementCategoryToCompare)
                            {
                                Diagnostics.LogWarning("[DepartmentOfIndustry] QueueConstructionProcessor: ConstrusctibleElement(Planetary) Category " + constructibleElementCategoryToCompare + " already exists in queue, dropping order.");
                                return;
                            }
                        }
                    }
                }
            }
            // Tags
            Tags constructionTags = new Tags();
            // Tags are read from the fourth field onward. Empty fields are skipped, so an empty tag
            // string adds nothing.
            for (int i = 3; i < parameter.Length; i++)
            {
                // Empty fields are skipped, so the trailing empty tag text that the order methods
                // send for null tags adds nothing.
                if (string.IsNullOrEmpty(parameter[i]) == false)
                {
                    constructionTags.AddTag(parameter[i]);
                }
            }
            Construction construction = null;
            Planet planet = null;
            if (planetIndex != -1)
            {
                planet = starSystem.Planets[planetIndex];
                construction = new Construction(constructibleElement, constructionTags, planet, -2);
            }
            else
            {
                construction = new Construction(constructibleElement, constructionTags, starSystem, -2);
            }

            // CheckPrerequisites
            bool prerequisitesOk = false;
            // Ship designs are checked through their three-argument overload with a null last
            // argument; every other element uses the two-argument check against the construction's
            // context.
            if (constructibleElement is ShipDesign)
            {
                prerequisitesOk = (constructibleElement as ShipDesign).CheckPrerequisites(this.Empire, construction.Context.SimulationObject, null);
            }
            else
            {
                prerequisitesOk = constructibleElement.CheckPrerequisites(this.Empire, construction.Context.SimulationObject);
            }

            if (prerequisitesOk == false)
            {
                Diagnostics.LogWarning("[DepartmentOfIndustry] QueueConstructionProcessor: construction prerequisite aren't verified (" + parameter[0] + ").");
                return;
            }

            // Process
            if (construction != null)
            {
                // When the queue is empty, the new entry becomes the head, so its process-start
                // hook runs before it is enqueued. An entry appended behind an existing head gets
                // its hook only when it reaches the front.
                if (queue.Length == 0)
                {
                    this.OnNewConstructionProcessStart(construction.ConstructibleElement, construction.ConstructionTags, starSystem, planet);
                }
            }

            queue.Enqueue(construction);
            // Started is raised after the entry is in the queue, so handlers already see it there.
            this.OnConstructionStart(constructibleElement, constructionTags, starSystem, planet);
        }
        catch
        { }
    }

    /// <summary>
    /// Inserts a resolved element at the given index in the system's queue. The tags start at the
    /// fifth field, and field four holds the planet index or -1. Inserting at index 0 stops the
    /// current head's process and starts the new entry's before the insertion takes place.
    /// </summary>
    private void InsertConstructionProcessor(string name, string parameters)
    {
        try
        {
            string[] parameter = parameters.Split(',');
            Diagnostics.Assert(parameter.Length >= 3, "[DepartmentOfIndustry] InsertConstructionAtProcessor: invalid number of parameters (" + parameters + ").");

            var gameService = _Services.GetService<IGameService>();
            Diagnostics.Assert(null != gameService);

            // Resolve ConstructibleElement and CheckUnlocked
            ConstructibleElement constructibleElement = this.ResolveConstructibleElementByName(parameter[0]);
            if (constructibleElement != null)
            {
                int index = int.Parse(parameter[1]);

                int systemIndex = int.Parse(parameter[2]);
                StarSystem starSystem = gameService.Game.Galaxy.StarSystems[systemIndex];
                ConstructionQueue queue;
                if (queues.TryGetValue(starSystem, out queue) == true)
                {
                    Tags constructionTags = new Tags();
                    for (int i = 4; i < parameter.Length; i++)
                    {
                        if (string.IsNullOrEmpty(parameter[i]) == false)
                        {
                            constructionTags.AddTag(parameter[i]);
                        }
                    }
                    int planetIndex = int.Parse(parameter[3]);
                    Construction construction = null;
                    Planet planet = null;
                    if (planetIndex != -1)
                    {
                        planet = starSystem.Planets[planetIndex];
                        construction = new Construction(constructibleElement, constructionTags, planet, -2);
                    }
                    else
                    {
                        construction = new Construction(constructibleElement, constructionTags, starSystem, -2);
                    }

                    // Process
                    if (index == 0)
                    {
                        // The entry that was at index 0 is read before Insert shifts it to index
                        // 1, and its stop hook runs first.
                        Construction previousConstruction = queue.Length != 0 ? queue.PeekAt(index) : null;
                        if (previousConstruction != null)
                        {
                            ConstructibleElement previousConstructibleElement = previousConstruction.ConstructibleElement;
                            this.OnCurrentConstructionProcessStop(previousConstructibleElement, previousConstruction.ConstructionTags, starSystem, planet);
                        }

                        if (construction != null)
                        {
                            this.OnNewConstructionProcessStart(construction.ConstructibleElement, construction.ConstructionTags, starSystem, planet);
                        }
                    }

                    // Insert runs after the hooks and is followed by a Started event for the new
                    // entry.
                    queue.Insert(index, construction);

                    this.OnConstructionStart(constructibleElement, constructionTags, starSystem, planet);
                }
                else
                {
                    Diagnostics.LogWarning("[DepartmentOfIndustry] InsertConstructionAtProcessor: there is no construction queue on star system (" +
                        starSystem.Index.ToString() + ", " + starSystem.LocalizedName + ").");
                }

            }
            else
            {
                Diagnostics.LogError("[DepartmentOfIndustry] InsertConstructionAtProcessor: failed to resolve constructible element '" + parameter[0] + "'.");
                return;
            }
        }
        catch
        { }
    }

    /// <summary>
    /// Removes a built improvement from a star system, provided the empire has a queue there. No
    /// construction event is raised. The refresh order matters: the system's properties are
    /// refreshed before the military status, the interior check and the per-planet resource sizes
    /// are recomputed, and then the system and the empire are refreshed again.
    /// </summary>
    private void DestroyConstructionProcessor(string name, string parameters)
    {
        try
        {
            string[] parameter = parameters.Split(',');
            Diagnostics.Assert(parameter.Length == 2, "[DepartmentOfIndustry] DestroyConstructionProcessor: invalid number of parameters (" + parameters + ").");

            var gameService = _Services.GetService<IGameService>();
            Diagnostics.Assert(null != gameService);

            // Resolve ConstructibleElement
            ConstructibleElement constructibleElement = this.ResolveConstructibleElementByName(parameter[0]);
            if (constructibleElement != null)
            {
                int systemIndex = int.Parse(parameter[1]);
                StarSystem starSystem = gameService.Game.Galaxy.StarSystems[systemIndex];

                if (queues.ContainsKey(starSystem) == false)
                {
                    Diagnostics.LogWarning("[DepartmentOfIndustry] DestroyConstructionProcessor: there is no construction queue on star system (" +
                        starSystem.Index.ToString() + ", " + starSystem.LocalizedName + ").");
                    return;
                }

                starSystem.RemoveImprovement(constructibleElement.Name);
                starSystem.RefreshProperties(true);
                starSystem.UpdateStarSystemMilitaryStatus();
                this.Empire.DepartmentOfTheInterior.CheckStarSystemSimulation(starSystem);

                // Every planet of the system gets its resource size recomputed, because removing
                // an improvement can change the values the commerce department reads.
                for (int planetIndex = 0; planetIndex < starSystem.Planets.Length; planetIndex++)
                {
                    this.Empire.DepartmentOfCommerce.UpdateResourceSize(starSystem.Planets[planetIndex]);
                }

                starSystem.RefreshProperties(false);
                this.Empire.RefreshLocalProperties(false);
            }
        }
        catch
        { }
    }


    /// <summary>
    /// Moves one entry and keeps the process hooks in step with whichever entry ends up at the
    /// head. With the queue [A, B, C], moving 0 to 2 stops A and starts B, giving [B, C, A]. Moving
    /// 2 to 0 stops A and starts C, giving [C, A, B].
    /// </summary>
    private void MoveConstructionProcessor(string name, string parameters)
    {
        try
        {
            string[] parameter = parameters.Split(',');
            Diagnostics.Assert(parameter.Length == 3, "[DepartmentOfIndustry] MoveConstructionProcessor: invalid number of parameters (" + parameters + ").");

            var gameService = _Services.GetService<IGameService>();
            Diagnostics.Assert(null != gameService);

            int systemIndex = int.Parse(parameter[0]);
            StarSystem starSystem = gameService.Game.Galaxy.StarSystems[systemIndex];
            ConstructionQueue queue;
            if (queues.TryGetValue(starSystem, out queue) == true)
            {
                int from = int.Parse(parameter[1]);
                int to = int.Parse(parameter[2]);

                Diagnostics.Assert(from < queue.Length, "[DepartmentOfIndustry] MoveConstructionProcessor: invalid from (" + from + ") for a queue of length (" + queue.Length + ").");
                Diagnostics.Assert(to < queue.Length, "[DepartmentOfIndustry] MoveConstructionProcessor: invalid to (" + to + ") for a queue of length (" + queue.Length + ").");

                // same place, exit.
                if (from == to)
                {
                    // A move onto its own position returns before any hook runs.
                    return;
                }

                Construction construction = queue.PeekAt(from);
                // The entry behind the head becomes the new head once the head moves away; since
                // from differs from to here, the head never stays in place.
                if (from == 0)
                {
                    ConstructibleElement constructibleElement = construction.ConstructibleElement;
                    if (construction != null)
                    {
                        OnCurrentConstructionProcessStop(constructibleElement, construction.ConstructionTags, starSystem, construction.Context as Planet);
                    }
                    if (from + 1 < queue.Length)
                    {
                        Construction newConstruction = queue.PeekAt(from + 1);
                        if (newConstruction != null)
                        {
                            OnNewConstructionProcessStart(newConstruction.ConstructibleElement, newConstruction.ConstructionTags, starSystem, newConstruction.Context as Planet);
                        }
                    }
                }

                // The current head stops and the moved entry starts. The identity check makes sure
                // the moved entry was not already the head.
                if (to == 0)
                {
                    Construction newConstruction = queue.Peek();
                    if (newConstruction != construction)
                    {
                        if (newConstruction != null)
                        {
                            OnCurrentConstructionProcessStop(newConstruction.ConstructibleElement, newConstruction.ConstructionTags, starSystem, newConstruction.Context as Planet);
                        }
                        ConstructibleElement constructibleElement = construction.ConstructibleElement;
                        if (construction != null)
                        {
                            OnNewConstructionProcessStart(constructibleElement, construction.ConstructionTags, starSystem, construction.Context as Planet);
                        }
                    }
                }
                // The hooks run before the move, while PeekAt still returns the pre-move order
                // they refer to.
                queue.Move(from, to);
            }
            else
            {
                string msg = "[DepartmentOfIndustry] MoveConstructionProcessor: there is no construction queue on star system (" + starSystem.Index.ToString() + "," + starSystem.LocalizedName + ").";
                Diagnostics.LogWarning(msg);
            }
        }
        catch
        { }
    }


    /// <summary>
    /// The parameter text is the Model number that OrderUpgradeShipDesignUnderConstruction wrote.
    /// The first available design with that Model becomes the replacement, and empty parameters do
    /// nothing.
    /// </summary>
    private void UpgradeShipDesignUnderConstructionProcessor(string name, string parameters)
    {
        try
        {
            if (string.IsNullOrEmpty(parameters) == false)
            {
                uint modelID = System.Convert.ToUInt32(parameters);
                // Retrieve the new shipDesign
                for (int i = 0; i < this.Empire.DepartmentOfDefense.AvailableShipDesigns.Count; i++)
                {
                    ShipDesign newShipDesign = this.Empire.DepartmentOfDefense.AvailableShipDesigns[i];
                    if (newShipDesign.Model == modelID)
                    {
                        this.UpgradeShipDesignUnderConstruction(newShipDesign);
                        break;
                    }
                }
            }
        }
        catch { }
    }


    /// <summary>
    /// Every available design whose ModelRevision is above 1 replaces queued constructions of its
    /// Model. Designs still at revision 1 are skipped.
    /// </summary>
    private void UpgradeAllShipDesignsUnderConstructionProcessor(string name, string parameters)
    {
        try
        {
            // Retrieve the new shipDesign
            for (int i = 0; i < this.Empire.DepartmentOfDefense.AvailableShipDesigns.Count; i++)
            {
                ShipDesign shipDesign = this.Empire.DepartmentOfDefense.AvailableShipDesigns[i];
                if (shipDesign.ModelRevision > 1)
                {
                    this.UpgradeShipDesignUnderConstruction(shipDesign);
                }
            }
        }
        catch { }
    }

    private void AutoMoonSurveyProcessor(string name, string parameters)
    {
        try
        {
            // Resolve ConstructibleElement and CheckUnlocked
            string elementName = "MoonSurvey";
            // The element is looked up by its fixed name each time the order runs; the order does
            // nothing when the name does not resolve or the element is still locked.
            ConstructibleElement constructibleElement = this.ResolveConstructibleElementByName(elementName);
            if (constructibleElement == null)
            {
                Diagnostics.LogError("[DepartmentOfIndustry] QueueConstructionProcessor: failed to resolve constructible element '" + elementName + "'.");
                return;
            }

            if (constructibleElement.CheckUnlocked(this.Empire.DepartmentOfScience) == false)
            {
                Diagnostics.LogWarning("[DepartmentOfIndustry] QueueConstructionProcessor: constructible element '" + elementName + "' is not unlocked.");
                return;
            }

            // Counts the surveys queued across all systems; a mail is sent only when the count is
            // above zero.
            int numberOfConstructions = 0;

            //Parse all of starsystems.
            foreach (StarSystem starsystem in this.Empire.DepartmentOfTheInterior.StarSystems)
            {
                // A system without a queue is logged and skipped, and the scan goes on to the
                // rest.
                ConstructionQueue queue;
                if (queues.TryGetValue(starsystem, out queue) == false)
                {
                    Diagnostics.LogError("[DepartmentOfIndustry] AutoMoonSurveyProcessor: Construction queue not found.");
                    continue;
                }

                //Parse all of planets.
                foreach (Planet planet in starsystem.Planets)
                {
                    // Only colonized planets are surveyed; within them, only unexplored moons lead
                    // to a survey.
                    if (!planet.IsColonized)
                    {
                        continue;
                    }

                    //Parse all of moons.
                    foreach (Moon moon in planet.Moons)
                    {
                        if (moon.Explored)
                        {
                            continue;
                        }

                        Tags constructionTags = new Tags();
                        // The survey's context is the planet, not the moon. After the first
                        // insert, the Contains check finds that survey on the planet, so a planet
                        // with several unexplored moons gets one survey at a time.
                        Construction construction = new Construction(constructibleElement, constructionTags, planet, -2);

                        // CheckPrerequisites
                        bool prerequisitesOk = false;

                        prerequisitesOk = constructibleElement.CheckPrerequisites(this.Empire, construction.Context.SimulationObject);

                        if (prerequisitesOk == false)
                        {
                            Diagnostics.LogWarning("[DepartmentOfIndustry] AutoMoonSurveyProcessor: CheckPrerequisite failed on " + starsystem.LocalizedName + "/" + planet.Index);
                            continue;
                        }

                        // Process
                        if (queue.Contains(constructibleElement, planet.SimulationObject))
                        {
                            continue;
                        }

                        // Surveys are inserted at index 0 directly, ahead of the current head. In
                        // one run, the survey inserted last in a system ends up at the front.
                        queue.Insert(0, construction);
                        OnConstructionStart(constructibleElement, constructionTags, starsystem, planet);
                        numberOfConstructions++;

                        if (!tmpBuildingListPerStarSystem.ContainsKey(starsystem))
                        {
                            tmpBuildingListPerStarSystem.Add(starsystem, new List<string>());
                        }

                        tmpBuildingListPerStarSystem[starsystem].Add(constructibleElement.Name);
                    }
                }
            }

            //Notification on new construction.
            if (numberOfConstructions > 0)
            {
                // The body lists, per system, the names queued in this run; the scratch map is
                // cleared right after sending.
                Mail mail = new Mail(Empire.Index, Empire.Index, "Event.AutoMoonSurvey", BuildingsBody(tmpBuildingListPerStarSystem));
                PlayerController.Mailbox.Send(mail);
                tmpBuildingListPerStarSystem.Clear();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// For every colonized planet that carries a PlanetAnomaly descriptor, queues at the front each
    /// anomaly-reduction planet improvement that passes its prerequisites, is unlocked and is not
    /// already queued on that planet. Several elements can be queued on one planet in a single run.
    /// A mail listing everything queued is sent when anything was added.
    /// </summary>
    private void AutoAnomalyReductionProcessor(string name, string parameters)
    {
        try
        {
            int numberOfConstructions = 0;

            //Parse all of starsystems.
            foreach (StarSystem starsystem in this.Empire.DepartmentOfTheInterior.StarSystems)
            {
                ConstructionQueue queue;
                if (queues.TryGetValue(starsystem, out queue) == false)
                {
                    Diagnostics.LogError("[DepartmentOfIndustry] AutoAnomalyReductionProcessor: Construction queue not found.");
                    continue;
                }

                //Parse all of planets.
                foreach (Planet planet in starsystem.Planets)
                {
                    if (!planet.IsColonized)
                    {
                        continue;
                    }

                    // An empty descriptor name means the planet has no anomaly, and the planet is
                    // skipped.
                    string anomalyLevelDescriptorName = planet.SimulationObject.GetDescriptorNameFromType("PlanetAnomaly");

                    //anomaly level descriptor does not exist
                    if (string.IsNullOrEmpty(anomalyLevelDescriptorName))
                    {
                        continue;
                    }
                    
                    // The planet-improvement list is fetched again for each planet that has an
                    // anomaly.
                    ConstructibleElement[] constructibleElements = GetConstructibleElementsByCategory("PlanetImprovement");

                    for (int i = 0; i < constructibleElements.Length; i++)
                    {
                        ConstructibleElement constructibleElement = constructibleElements[i];

                        // The type test comes first, so the prerequisite and unlock checks run
                        // only on anomaly-reduction elements.
                        if (constructibleElement is ConstructibleElement_PlanetImprovement_AnomalyReduction && 
                            constructibleElement.CheckPrerequisites(this.Empire, planet.SimulationObject) && 
                            constructibleElement.CheckUnlocked(this.Empire.DepartmentOfScience) &&
                            !queue.Contains(constructibleElement, planet.SimulationObject))
                        {
                            Tags constructionTags = new Tags();
                            Construction construction = new Construction(constructibleElement, constructionTags, planet, -2);

                            // As with moon surveys, the entry goes in at index 0 without the
                            // process start and stop hooks.
                            queue.Insert(0, construction);
                            OnConstructionStart(constructibleElement, constructionTags, starsystem, planet);

                            numberOfConstructions++;

                            if (!tmpBuildingListPerStarSystem.ContainsKey(starsystem))
                            {
                                tmpBuildingListPerStarSystem.Add(starsystem, new List<string>());
                            }

                            tmpBuildingListPerStarSystem[starsystem].Add(constructibleElement.Name);
                        }

                    }
                }
            }

            //Notification on new construction.
            if (numberOfConstructions > 0)
            {
                Mail mail = new Mail(Empire.Index, Empire.Index, "Event.AutoAnomalyReduction", BuildingsBody(tmpBuildingListPerStarSystem));
                PlayerController.Mailbox.Send(mail);
                tmpBuildingListPerStarSystem.Clear();
            }
        }
        catch
        {
        }
    }
    #endregion

    #region IXmlSerializable Members

    public override void ReadXml(XmlReader reader)
    {
        Diagnostics.Assert(null != reader);
        Diagnostics.Assert(0 == queues.Count);

        // This must run before any element is read, because saves that contain the
        // ShipsWithWeaponsBuilt element overwrite the value below.
        NumberOfShipsWithWeaponBuilt = 1; // for compatibility with old saves
        // Starts at -1 so that a save without a ConstructionStatic element leaves the UID counter
        // at -1; ResetConstructionUID below sets that value at once.
        int nextFreeUID = -1;
        ResetConstructionUID(-1);

        reader.MoveToContent();
        // The department's content is read inside an Agency element; unknown child elements are
        // skipped by the default case, so a save may hold elements this reader does not handle.
        reader.ReadStartElement("Agency");
        while (reader.NodeType == XmlNodeType.Element)
        {
            switch (reader.Name)
            {
                case "Queues":
                    {
                        if (reader.IsEmptyElement == true)
                        {
                            reader.Skip();
                            break;
                        }
                        reader.ReadStartElement();
                        reader.MoveToContent();
                        // When the current element is not a Queue, ReadToNextSibling moves on to
                        // the next Queue sibling; the loop ends when there is none left.
                        while (reader.NodeType == XmlNodeType.Element &&
                            (reader.Name == "Queue" || reader.ReadToNextSibling("Queue")))
                        {
                            // Read start system index
                            int systemIndex = System.Convert.ToInt32(reader.GetAttribute("SystemIndex"));
                            // SystemIndex is an index into the galaxy's array, matching what
                            // WriteXml writes from pair.Key.Index.
                            Diagnostics.Assert(systemIndex >= 0 && systemIndex < this.Empire.Galaxy.StarSystems.Length, "[DepartmentOfIndustry] ReadXml: star system index (" + systemIndex + ") is out of range (" + this.Empire.Galaxy.StarSystems.Length + ").");
                            Diagnostics.Assert(null != this.Empire.Galaxy.StarSystems[systemIndex]);
                            StarSystem starSystem = this.Empire.Galaxy.StarSystems[systemIndex];
                            Diagnostics.Assert(queues.ContainsKey(starSystem) == false);

                            // Create queue
                            ConstructionQueue queue = new ConstructionQueue(this, starSystem);
                            // The queue is registered before its contents are read. Bind later
                            // calls AddStarSystemQueue, which skips systems that already have a
                            // queue, so the loaded queues are kept.
                            queues.Add(starSystem, queue);
                            queue.ReadXml(reader);

                            // Each loaded ship construction adds one to its design's
                            // ConstructionCount, so the counts agree with the queues;
                            // UpgradeShipDesignUnderConstruction moves these counts between
                            // designs later.
                            for (int c = 0; c < queue.Length; c++)
                            {
                                Construction construction = queue.PeekAt(c);
                                if (construction.ConstructibleElement is ShipDesign)
                                {
                                    ShipDesign shipdesign = construction.ConstructibleElement as ShipDesign;
                                    shipdesign.ConstructionCount++;
                                }
                            }
                            reader.MoveToContent();
                        }
                        reader.ReadEndElement();
                        break;
                    }

                case "ShipsWithWeaponsBuilt":
                    {
                        // int.TryParse sets the field to 0 when the attribute is missing or not a
                        // number.
                        int.TryParse(reader.GetAttribute("Count"),
                            System.Globalization.NumberStyles.Integer,
                            System.Globalization.NumberFormatInfo.InvariantInfo, out numberOfShipsWithWeaponBuilt);
                        reader.Skip();
                        break;
                    }

                case "ConstructionStatic":
                    {
                        // On a parse failure TryParse sets nextFreeUID to 0, so the counter
                        // restarts at 0 rather than staying at -1.
                        int.TryParse(reader.GetAttribute("NextFreeConstructionUID"),
                         System.Globalization.NumberStyles.Integer,
                         System.Globalization.NumberFormatInfo.InvariantInfo, out nextFreeUID);

                        ResetConstructionUID(nextFreeUID);

                        reader.Skip();
                        break;
                    }

                default:
                    reader.Skip();
                    break;
            }
        }
        reader.ReadEndElement();
    }

    public override void WriteXml(XmlWriter writer)
    {
        // The base class writes its part first; the elements below follow in the order
        // ConstructionStatic, Queues, ShipsWithWeaponsBuilt.
        base.WriteXml(writer);

        // The UID counter and the ship count are written with the invariant culture to match the
        // invariant parsing in ReadXml.
        writer.WriteStartElement("ConstructionStatic");

        //save nextfreeuid.
        writer.WriteAttributeString("NextFreeConstructionUID", this.NextFreeConstructionUID.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));

        writer.WriteEndElement();

        writer.WriteStartElement("Queues");
        // ReadXml does not read this Count attribute; it reads Queue elements until none remain.
        writer.WriteAttributeString("Count", this.queues.Count.ToString());
        // Each queue is written under its star system's galaxy index, which ReadXml uses to find
        // the system again.
        foreach (KeyValuePair<StarSystem, ConstructionQueue> pair in queues)
        {
            writer.WriteStartElement("Queue");
            writer.WriteAttributeString("SystemIndex", pair.Key.Index.ToString());
            pair.Value.WriteXml(writer);
            writer.WriteEndElement();
        }
        writer.WriteEndElement();

        writer.WriteStartElement("ShipsWithWeaponsBuilt");
        writer.WriteAttributeString("Count", this.NumberOfShipsWithWeaponBuilt.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
        writer.WriteEndElement();
    }
    #endregion

    #region Methods

    #region IAgency overrides

    /// <summary>
    /// Constant name reported by this agency.
    /// </summary>
    public override string Name
    {
        get
        {
            return "DepartmentOfIndustry";
        }
    }

    /// <summary>
    /// A live view of the dictionary's values: it changes as systems are added or removed, and
    /// enumerating it while a queue is added or removed fails.
    /// </summary>
    public Dictionary<StarSystem, ConstructionQueue>.ValueCollection Queues
    {
        get { return queues.Values; }
    }

    /// <summary>
    /// Returns the dictionary itself, so callers see later unlocks and share one instance with this
    /// department.
    /// </summary>
    public Dictionary<string, ConstructibleElement_PlanetInfrastructure> AvailablePlanetInfrastructures
    {
        get { return availablePlanetInfrastructures; }
    }

    /// <summary>
    /// Saved in the ConstructionStatic element and restored by ReadXml; this department otherwise
    /// only resets it.
    /// </summary>
    public int NextFreeConstructionUID { get; set; }

    /// <summary>
    /// The constructor uses the default 0; ReadXml sets -1 first and then the saved value when one
    /// is present.
    /// </summary>
    public void ResetConstructionUID(int nextFreeUID = 0)
    {
        NextFreeConstructionUID = nextFreeUID;
        Diagnostics.Log("[UIDLOG] Reseting UID=" + nextFreeUID);
        return;
    }

    /// <summary>
    /// Divides the element's cost by the system's current production and rounds up; for example, a
    /// cost of 100 at 30 production gives 3.33, reported as 4 turns. Progress already made and any
    /// overproduction are not taken into account.
    /// </summary>
    public int GetConstructibleElementTurnCost(StarSystem starSystem, ConstructibleElement element)
    {
        float production = starSystem.GetPropertyValue(SimulationObjectProperties.Production);
        return Mathf.CeilToInt(element.GetCost(this.Empire, starSystem) / production);
    }


    /// <summary>
    /// Handlers are appended to a list per type, so adding the same handler twice makes it run
    /// twice per event.
    /// </summary>
    public void AddConstructionEventHandler(Type type, ConstructionEventHandler handler)
    {
        Diagnostics.Assert(null != type, "[DepartmentOfIndustry] AddConstructionEventHandler: invalid constructible element type.");
        Diagnostics.Assert(null != handler, "[DepartmentOfIndustry] AddConstructionEventHandler: invalid handler.");
        List<ConstructionEventHandler> constructionEventHandlers;

        if (typeHandlers.TryGetValue(type, out constructionEventHandlers) == false)
        {
            constructionEventHandlers = new List<ConstructionEventHandler>();

            typeHandlers.Add(type, constructionEventHandlers);
        }

        constructionEventHandlers.Add(handler);
    }

    /// <summary>
    /// Registers every order processor, subscribes to star-system and research events, creates
    /// queues for the systems owned now and builds the infrastructure table. All of this is skipped
    /// when base.Bind fails, but true is returned in both cases. Order methods can be called before
    /// Bind, but their orders find no processor until it has run.
    /// </summary>
    public override bool Bind()
    {
        if (base.Bind())
        {
            Diagnostics.Assert(null != this.PlayerController);

            #region Order processor registration
            this.PlayerController.AddOrderProcessor(this.Format(Orders.BuyConstruction), this.BuyConstructionProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(Orders.BoostConstruction), this.BoostConstructionProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(Orders.CancelConstruction), this.CancelConstructionProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(Orders.ClearQueue), this.ClearQueueProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(Orders.QueueConstruction), this.QueueConstructionProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(Orders.InsertConstruction), this.InsertConstructionProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(Orders.DestroyConstruction), this.DestroyConstructionProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(Orders.MoveConstruction), this.MoveConstructionProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(Orders.UpgradeShipDesignUnderConstruction), this.UpgradeShipDesignUnderConstructionProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(Orders.UpgradeAllShipDesignsUnderConstruction), this.UpgradeAllShipDesignsUnderConstructionProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(Orders.AutoMoonSurvey), this.AutoMoonSurveyProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(Orders.AutoAnomalyReduction), this.AutoAnomalyReductionProcessor);
            #endregion

            this.Empire.DepartmentOfTheInterior.StarSystemsCollectionChanged += this.DepartmentOfTheInterior_StarSystemsCollectionChanged;

            #region Research CompletionHandler registration
            this.Empire.DepartmentOfScience.AddResearchCompletedEventHandler(this.DepartmentOfScience_OnTechnologyComplete);
            #endregion

            // Systems gained later reach AddStarSystemQueue through the collection-changed handler
            // subscribed above.
            for (int i = 0; i < this.Empire.DepartmentOfTheInterior.StarSystems.Count; i++)
            {
                AddStarSystemQueue(this.Empire.DepartmentOfTheInterior.StarSystems[i]);
            }

            InitAvailablePlanetInfrastructures();
        }

        return true;
    }

    /// <summary>
    /// Pass 1 advances every queue, pass 2 applies the recycle and raze requests gathered in pass
    /// 1, and pass 3 checks the achievement. The return value is true for any pass below 3.
    /// </summary>
    public override bool EndTurn(int pass)
    {
        if (pass == 1)
        {
            foreach (KeyValuePair<StarSystem, ConstructionQueue> pair in queues)
            {
                StarSystem starSystem = pair.Key;
                ConstructionQueue queue = pair.Value;

                //Cap stacking up to maxvalue
                this.CapStarSystemOverProductionStacking(starSystem);

                // The loop starts from the construction FindFirstAvailable returns for index 0 and
                // stops when none is returned or the budget runs out.
                Construction construction = queue.FindFirstAvailable(0, this.Empire);

                // The budget is production plus the queue's carried overproduction, the
                // overproduction bonus and the stacked overproduction. With production 20,
                // carry-over 5, bonus 3 and stack 10, the budget is 38.
                float overProduction = queue.StarSystem.GetPropertyValue(SimulationObjectProperties.Production);
                //Bonus Overproduction
                float overProductionBonus = starSystem.GetPropertyValue(SimulationObjectProperties.IndustryOverProductionBonus);
                // The bonus is added to the carry-over in place, so it is part of
                // queue.OverProduction until the assignment below replaces that value.
                queue.OverProduction += overProductionBonus;
                overProduction += queue.OverProduction;

                //Add Stacking if any
                overProduction += starSystem.GetPropertyValue(SimulationObjectProperties.StackedOverProduction);

                //Save Base OverProduction if CashOut occurs
                queue.OverProduction = queue.StarSystem.GetPropertyValue(SimulationObjectProperties.Production)
                     + overProductionBonus + starSystem.GetPropertyValue(SimulationObjectProperties.StackedOverProduction);

                // Counts completions in this turn's loop; elements that ignore system industry
                // progress only while it is still 0.
                int progressConstruction = 0;
                // The loop needs a positive budget, so a system whose budget is zero or less makes
                // no progress at all this turn.
                while (construction != null && 0 < overProduction)
                {
                    // ConstructibleElement Prerequisites
                    bool prerequisitesOk = false;

                    if (construction.ConstructibleElement is ShipDesign)
                    {
                        prerequisitesOk = (construction.ConstructibleElement as ShipDesign).CheckPrerequisites(this.Empire, construction.Context.SimulationObject, null);
                    }
                    else
                    {
                        prerequisitesOk = construction.ConstructibleElement.CheckPrerequisites(this.Empire, construction.Context.SimulationObject);
                    }

                    // A construction failing its prerequisites is not removed: a
                    // ConstructionFailed mail is sent and the loop stops, leaving later entries
                    // unprocessed this turn.
                    if (prerequisitesOk == false)
                    {
                        string body = string.Format("{0},{1}", construction.ConstructibleElement.Name, starSystem.Index);
                        Planet constructionPlanet = construction.Context as Planet;
                        if (constructionPlanet != null)
                        {
                            body += "," + constructionPlanet.Index;
                        }

                        Mail mail = new Mail(this.Empire.Index, this.Empire.Index, "Event.ConstructionFailed", body, Mail.Flags.Thread);
                        this.PlayerController.Mailbox.Send(mail);
                        break;
                    }

                    float cost = construction.ConstructibleElement.GetCost(this.Empire, construction.Context);
                    // A negative cost marks an element that never finishes. Only the smaller of
                    // the budget and the stacked overproduction is kept, and the rest of the
                    // budget is dropped; with a budget of 38 and a stack of 10, 10 is kept.
                    if (cost < 0)
                    {
                        queue.OverProduction = Mathf.Min(overProduction, starSystem.GetPropertyValue(SimulationObjectProperties.StackedOverProduction));
                        break;
                    }

                    // An element that uses system industry takes the whole budget.
                    if (construction.ConstructibleElement.ConsiderSystemIndustry)
                    {
                        construction.Progress += overProduction;
                    }
                    else
                    {
                        // An element that ignores system industry gains exactly 1 progress and
                        // uses up the budget, and only if nothing completed earlier in this turn's
                        // loop. An element costing 3 therefore needs three turns at the front.
                        if (progressConstruction == 0)
                        {
                            construction.Progress += 1;
                            overProduction = 0;
                        }
                    }

                    Planet consPlanet = null;
                    //if got enough to complete construction.
                    if (construction.Progress >= cost)
                    {
                        // Whatever exceeds the cost carries on to the next construction. With a
                        // budget of 38, progress 70 and cost 100, progress reaches 108 and 8 is
                        // left for the next entry.
                        overProduction = construction.Progress - cost;

                        consPlanet = construction.Context as Planet;
                        // Completion is reported before the entry leaves the queue. The next
                        // available construction's start hook runs only when one exists.
                        OnConstructionComplete(construction.ConstructibleElement, construction.ConstructionTags, starSystem, consPlanet);
                        queue.Dequeue();
                        construction = queue.FindFirstAvailable(0, this.Empire);
                        if (construction != null)
                        {
                            OnNewConstructionProcessStart(construction.ConstructibleElement, construction.ConstructionTags, starSystem, consPlanet);
                        }
                        progressConstruction++;
                    }
                    else
                    {
                        overProduction = 0;
                    }

                    // The remainder is written back after each step, so a break in a later step
                    // leaves the last written value.
                    queue.OverProduction = overProduction;
                }
                //Check for over production stacking or expiration and processes things accordingly.
                queue.OverProduction = this.ManageStarSystemOverProductionStacking(starSystem, queue.OverProduction);

                // ManageStarSystemOverProductionStacking has just moved part of the leftover into
                // the stack; interest is then applied to that new stack value before the rest is
                // converted to science.
                this.ComputeStarSystemStackedOverProductionInterests(starSystem);

                float industryToScienceConversionFactor
                    = starSystem.GetPropertyValue(SimulationObjectProperties.IndustryToScienceConversionFactor);

                // Part of the leftover becomes science in proportion to the conversion factor;
                // with 10 left and a factor of 0.5, 5 goes to the science queue and 5 stays in
                // this queue.
                float overProductionAsScience = queue.OverProduction * industryToScienceConversionFactor;

                this.Empire.DepartmentOfScience.Queue.OverProduction += overProductionAsScience;

                queue.OverProduction -= overProductionAsScience;

                // A second sweep completes any entry whose progress already covers its cost, such
                // as one whose progress BuyConstructionProcessor set to the full cost. Entries
                // failing their prerequisites or with a negative cost are skipped.
                for (int i = 0; i < queue.Length; i++)
                {
                    construction = queue.PeekAt(i);

                    // construction prerequisites
                    if (construction.ConstructibleElement.CheckPrerequisites(this.Empire, construction.Context.SimulationObject) == false)
                    {
                        continue;
                    }

                    // check if it can be completed
                    float cost = construction.ConstructibleElement.GetCost(this.Empire, construction.Context);

                    // Negative cost marks an element that never finishes, so it is never completed
                    // here.
                    if (cost < 0)
                    {
                        continue;
                    }

                    // The next entry's start hook runs before removal, and i is decremented so
                    // that the entry shifted into slot i is checked next.
                    if (construction.Progress >= cost)
                    {
                        Planet consPlanet = construction.Context as Planet;
                        OnConstructionComplete(construction.ConstructibleElement, construction.ConstructionTags, starSystem, consPlanet);
                        if (i + 1 < queue.Length)
                        {
                            Construction newConstruction = queue.PeekAt(i + 1);
                            if (newConstruction != null)
                            {
                                OnNewConstructionProcessStart(newConstruction.ConstructibleElement, newConstruction.ConstructionTags, starSystem, consPlanet);
                            }
                        }

                        queue.RemoveAt(i);
                        i--;
                    }
                }

                // Each system is refreshed after its queue has been processed; the empire is
                // refreshed once after all systems.
                starSystem.RefreshProperties(true); 
            }


            this.Empire.RefreshProperties(true);
        }
        else if (pass == 2)
        {
            // due to operation on collection during enumeration we store ref on importeds items before applying them
            for (int i = 0; i < systemsToRecycle.Count; i++)
            {
                // Null entries come from completed systems that are not StarSystemXp1 and are
                // skipped.
                if (systemsToRecycle[i] != null)
                {
                    // A system is recycled only while this empire still owns it; the list is
                    // cleared either way.
                    if (this.Empire == systemsToRecycle[i].Empire)
                    {
                        systemsToRecycle[i].RecycleSystem(true, false);
                    }
                }
            }
            systemsToRecycle.Clear();

            for (int i = 0; i < systemsToRaze.Count; i++)
            {
                if (systemsToRaze[i] != null)
                {
                    if (this.Empire == systemsToRaze[i].Empire)
                    {
                        systemsToRaze[i].RazeSystem();
                    }
                }
            }
            systemsToRaze.Clear();
        }
        else if (pass == 3)
        {
            // The achievement check runs only in turns where at least one construction other than
            // recycle or raze completed, and only for the local player's empire.
            if(constructionTerminatedDuringThisTurn)
            {
                //Steam achievement for Task force HOLY_TERRA
                Player player = _Services.GetService<ISessionService>().LocalPlayer;
                if(player.Empire == this.Empire)
                {
                    if (this.Empire.HomeSystem != null &&
                       this.Empire.HomeSystem.Empire == this.Empire)
                    {
                        // The improvement count is recomputed for the home system right before it
                        // is read, so the check sees this turn's completions.
                        this.Empire.DepartmentOfScience.ComputeMaxStarSystemImprovementCount(this.Empire.HomeSystem);

                        if (this.Empire.DepartmentOfScience.RemainingStarsystemImprovementCount == 0)
                        {
                            _Services.GetService<ISteamAchievementService>().ActivateAchievement(SteamAchievementManager.AchievementNames.HOLY_TERRA.ToString());
                        }
                    }
                }
            }
            constructionTerminatedDuringThisTurn = false;
        }

        return pass < 3;
    }

    /// <summary>
    /// Returns null when the system has no queue, for example because the empire does not own it.
    /// </summary>
    public ConstructionQueue GetConstructionQueueByStarSystem(StarSystem starSystem)
    {
        Diagnostics.Assert(null != starSystem);

        ConstructionQueue queue;

        if (queues.TryGetValue(starSystem, out queue) == true)
        {
            return queue;
        }

        return null;
    }

    /// <summary>
    /// The Ship category returns the defense department's available designs. PlanetInfrastructure
    /// returns only the highest unlocked level per exploitation type. Any other category comes
    /// straight from the datatable.
    /// </summary>
    public ConstructibleElement[] GetConstructibleElementsByCategory(StaticString categoryName)
    {
        if (categoryName == "Ship")
        {
            return this.Empire.DepartmentOfDefense.AvailableShipDesigns.ToArray();
        }
        else if (categoryName == "PlanetInfrastructure")
        {
            List<ConstructibleElement> infrastructures = new List<ConstructibleElement>();

            foreach (KeyValuePair<string, ConstructibleElement_PlanetInfrastructure> pair in availablePlanetInfrastructures)
            {
                infrastructures.Add(pair.Value);
            }

            return infrastructures.ToArray();
        }

        return constructibleDatatable.GetConstructibleElementsByCategory(categoryName);
    }

    /// <summary>
    /// Datatable entries are added unfiltered, followed by every available ship design.
    /// </summary>
    public ConstructibleElement[] GetConstructibleElements()
    {
        List<ConstructibleElement> elements = new List<ConstructibleElement>();

        elements.AddRange(constructibleDatatable.GetValues());

        for (int i = 0; i < this.Empire.DepartmentOfDefense.AvailableShipDesigns.Count; i++)
        {
            elements.Add(this.Empire.DepartmentOfDefense.AvailableShipDesigns[i]);
        }

        return elements.ToArray();
    }

    /// <summary>
    /// Recomputes the dust factor used by GetConstructionBuyCost.
    /// </summary>
    public override void RefreshGameSpeedAndDifficulty()
    {
        this.ComputeDustFundingFactor();
    }

    /// <summary>
    /// List.Remove removes one occurrence, so a handler added twice must be removed twice; the type
    /// key stays even when its list becomes empty.
    /// </summary>
    public void RemoveConstructionEventHandler(Type type, ConstructionEventHandler handler)
    {
        Diagnostics.Assert(null != type, "[DepartmentOfIndustry] RemoveConstructionEventHandler: invalid constructible element type.");
        Diagnostics.Assert(null != handler, "[DepartmentOfIndustry] RemoveConstructionEventHandler: invalid handler.");
        List<ConstructionEventHandler> constructionEventHandlers;

        if (typeHandlers.TryGetValue(type, out constructionEventHandlers) == true)
        {
            constructionEventHandlers.Remove(handler);
        }
    }

    /// <summary>
    /// Tries the datatable first and falls back to ship designs by name. Callers in this file treat
    /// a null result as an unknown name.
    /// </summary>
    public ConstructibleElement ResolveConstructibleElementByName(string constructibleElementName)
    {
        ConstructibleElement constructibleElement = null;

        if (constructibleDatatable == null)
        {
            constructibleDatatable = _Datatables.GetDatatable<IConstructibleElementDatatable>();
        }

        // standard
        if (this.constructibleDatatable.TryGetValue(constructibleElementName, out constructibleElement) == false)
        {
            // ShipDesign
            constructibleElement = this.Empire.DepartmentOfDefense.GetShipDesignByName(constructibleElementName);
        }

        return constructibleElement;
    }

    /// <summary>
    /// Cost minus progress, never below zero; a cost of 100 with progress 40 gives 60. A negative
    /// cost therefore gives 0.
    /// </summary>
    public float GetConstructionRemainingCost(Construction construction)
    {
        if (construction == null)
        {
            return 0f;
        }

        return Mathf.Max(0, construction.ConstructibleElement.GetCost(this.Empire, construction.Context) - construction.Progress);
    }

    /// <summary>
    /// Returns -1 for an element with a negative cost and 0 when nothing remains to be paid.
    /// Otherwise the price is the remaining cost times BuyMultiplier, raised to BuyExponent, then
    /// scaled by the dust funding factor and the element's buy-out bonus. With 60 remaining,
    /// multiplier 2, exponent 1, factor 1 and bonus 1, the price is 120.
    /// </summary>
    public float GetConstructionBuyCost(Construction construction)
    {
        if (construction == null)
        {
            return 0f;
        }

        if (construction.ConstructibleElement.GetCost(this.Empire, construction.Context) < 0)
        {
            return -1;
        }

        float remainingCost = this.GetConstructionRemainingCost(construction);

        if (remainingCost == 0.0f)
        {
            return 0f;
        }

        Diagnostics.Assert(0 < remainingCost, "[DepartementOfIndustry] GetConstructionBuyCost : remainingCost must be over 0");

        float buyCost = Mathf.Pow(remainingCost * construction.BuyMultiplier, construction.BuyExponent) * this.dustFundingFactor;
        float adjusterBuyOutCost = construction.ConstructibleElement.GetBonusCost(construction.Context, SimulationObjectProperties.BuyOutBonus);

        buyCost *= adjusterBuyOutCost;

        return buyCost;
    }

    /// <summary>
    /// Same power curve as the buy cost but with the construction's boost multiplier and exponent,
    /// and without the dust factor or buy-out bonus. A negative element cost gives zero remaining
    /// and a boost cost of 0.
    /// </summary>
    public float GetConstructionBoostCost(Construction construction)
    {
        if (construction == null)
        {
            return 0f;
        }

        float remainingCost = this.GetConstructionRemainingCost(construction);

        if (remainingCost == 0.0f)
        {
            return 0f;
        }

        Diagnostics.Assert(0 < remainingCost, "[DepartementOfIndustry] GetConstructionBuyCost : remainingCost must be over 0");
        return Mathf.Pow(remainingCost * construction.GetBoostMultiplier(), construction.GetBoostExponent());
    }

    /// <summary>
    /// Removes every evacuation construction from the system's queue and raises a Cancelled event
    /// for each; c is decremented so the entry that moves into the freed slot is checked too.
    /// </summary>
    public void CancelEvacuationConstructions(StarSystem starSystem)
    {
        ConstructionQueue queue;
        if (queues.TryGetValue(starSystem, out queue))
        {
            for (int c = 0; c < queue.Length; c++)
            {
                Construction construction = queue.PeekAt(c);
                if (construction.ConstructibleElement is ConstructibleElement_SystemImprovement_Evacuation)
                {
                    queue.PeekAt(c).Locked = false;
                    queue.RemoveAt(c);
                    this.OnConstructionCancel(construction.ConstructibleElement, construction.ConstructionTags, starSystem, construction.Context as Planet);
                    c--;
                }
            }
        }
    }

    /// <summary>
    /// failure starts empty. CheckPrerequisites may write its own reason, and the remaining checks
    /// run only when the prerequisites pass, each appending a semicolon-prefixed code. failure
    /// stays empty only when every check passes.
    /// </summary>
    public void CanBuyOut(StarSystem starSystem, Construction construction, out string failure)
    {
        failure = string.Empty;

        if (construction.ConstructibleElement.CheckPrerequisites(this.Empire, construction.Context.SimulationObject, ref failure) == true)
        {
            float cost = this.GetConstructionBuyCost(construction);

            if (cost < 0f)
            {
                failure += ";infinite";
            }

            // Money that is available is the bank account plus the pending transfer, which other
            // buy orders have made negative; with 500 in the bank and -120 pending, a cost of 400
            // fails.
            if (starSystem.Empire.DepartmentOfTheTreasury.BankAccount + starSystem.Empire.DepartmentOfTheTreasury.PendingMoneyTransfer < cost)
            {
                failure += ";!money";
            }

            if (construction.ConstructibleElement.ConsiderSystemIndustry == false)
            {
                failure += ";!considerSystemIndustry";
            }

            if (starSystem.Empire.SimulationObject.Tags.Contains("AffinityHarmony"))
            {
                failure += ";affinityHarmony";
            }
        }
    }

    /// <summary>
    /// Returns null for a null or empty type and for a type with nothing unlocked yet.
    /// </summary>
    public ConstructibleElement_PlanetInfrastructure GetAvailablePlanetInfrastructure(string exploitationType)
    {
        ConstructibleElement_PlanetInfrastructure infrastructure = null;
        if (!string.IsNullOrEmpty(exploitationType))
        {
            this.availablePlanetInfrastructures.TryGetValue(exploitationType, out infrastructure);
        }
        return infrastructure;
    }

    /// <summary>
    /// Matches any construction of the same Model, whatever its revision, in the queues of the
    /// systems the empire owns.
    /// </summary>
    public bool IsShipDesignUnderConstruction(ShipDesign shipDesign)
    {
        ReadOnlyCollection<StarSystem> starSystems = this.Empire.DepartmentOfTheInterior.StarSystems;

        for (int iStarSystem = 0; iStarSystem < starSystems.Count; iStarSystem++)
        {
            ConstructionQueue queue;
            if (queues.TryGetValue(starSystems[iStarSystem], out queue))
            {
                for (int i = 0; i < queue.Length; i++)
                {
                    ConstructibleElement underConstruction = queue.PeekAt(i).ConstructibleElement;

                    if (underConstruction is ShipDesign)
                    {
                        ShipDesign underConstructionShipDesign = underConstruction as ShipDesign;
                        if (underConstructionShipDesign.Model == shipDesign.Model)
                        {
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Counts only queued constructions of the same Model with a lower revision than the given
    /// design, which are the entries an upgrade to that design would replace.
    /// </summary>
    public bool IsShipDesignUnderConstruction(ShipDesign shipDesign, out int shipDesignCount)
    {
        ReadOnlyCollection<StarSystem> starSystems = this.Empire.DepartmentOfTheInterior.StarSystems;

        shipDesignCount = 0;
        for (int iStarSystem = 0; iStarSystem < starSystems.Count; iStarSystem++)
        {
            ConstructionQueue queue;
            if (queues.TryGetValue(starSystems[iStarSystem], out queue))
            {
                for (int i = 0; i < queue.Length; i++)
                {
                    ConstructibleElement underConstruction = queue.PeekAt(i).ConstructibleElement;

                    if (underConstruction is ShipDesign)
                    {
                        ShipDesign underConstructionShipDesign = underConstruction as ShipDesign;
                        if (underConstructionShipDesign.Model == shipDesign.Model && underConstructionShipDesign.ModelRevision < shipDesign.ModelRevision)
                        {
                            shipDesignCount++;
                        }
                    }
                }
            }
        }

        return (shipDesignCount > 0);
    }

    /// <summary>
    /// Mirrors Bind. The unregistering is skipped when there is no PlayerController, but
    /// base.Unbind still runs.
    /// </summary>
    public override void Unbind()
    {
        if (this.PlayerController != null)
        {
            this.PlayerController.RemoveOrderProcessor(this.Format(Orders.BuyConstruction), this.BuyConstructionProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(Orders.BoostConstruction), this.BoostConstructionProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(Orders.CancelConstruction), this.CancelConstructionProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(Orders.ClearQueue), this.ClearQueueProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(Orders.QueueConstruction), this.QueueConstructionProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(Orders.InsertConstruction), this.InsertConstructionProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(Orders.DestroyConstruction), this.DestroyConstructionProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(Orders.MoveConstruction), this.MoveConstructionProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(Orders.UpgradeShipDesignUnderConstruction), this.UpgradeShipDesignUnderConstructionProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(Orders.UpgradeAllShipDesignsUnderConstruction), this.UpgradeAllShipDesignsUnderConstructionProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(Orders.AutoMoonSurvey), this.AutoMoonSurveyProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(Orders.AutoAnomalyReduction), this.AutoAnomalyReductionProcessor);

            this.Empire.DepartmentOfTheInterior.StarSystemsCollectionChanged -= this.DepartmentOfTheInterior_StarSystemsCollectionChanged;

            this.Empire.DepartmentOfScience.RemoveResearchCompletedEventHandler(this.DepartmentOfScience_OnTechnologyComplete);
        }

        base.Unbind();
    }


    #endregion

    /// <summary>
    /// Raises Started; the queue and insert processors and the automatic survey and anomaly
    /// processors call it after adding an entry.
    /// </summary>
    internal void OnConstructionStart(ConstructibleElement constructibleElement, Tags constructionTags, StarSystem starSystem, Planet planet)
    {
        this.OnConstructionChanged(constructibleElement, constructionTags, starSystem, planet, ConstructionEventAction.Started);
    }
    #endregion

    /// <summary>
    /// Drops the references to the datatable, queues, handlers, infrastructure table and empire, so
    /// later calls into this instance fail.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!Disposed)
        {
            if (disposing)
            {
            }

            availablePlanetInfrastructures = null;
            constructibleDatatable = null;
            Empire = null;
            queues = null;
            typeHandlers = null;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Without the expansion pack, an element with a negative cost has its descriptors applied to
    /// the system by StartInfiniteImprovement while it is at the head. With the expansion pack, the
    /// element's construction descriptors are swapped into the system instead, and approval is
    /// refreshed whenever the element lists any, even if none are found in the datatable.
    /// </summary>
    protected void OnNewConstructionProcessStart(ConstructibleElement constructibleElement, Tags constructionTags, StarSystem starSystem, Planet planet)
    {
        if (!DLC.ExpansionPack.Activated)
        {
            if (constructibleElement.GetCost(this.Empire, starSystem) < 0)
            {
                this.StartInfiniteImprovement(starSystem, constructibleElement);
            }
        }
        else
        {
            string[] constructionDescriptors = constructibleElement.GetConstructionDescriptors();
            IDatatable<SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
            StaticString descriptorName = null;
            for (int iDescriptor = 0; iDescriptor < constructionDescriptors.Length; iDescriptor++)
            {
                descriptorName = new StaticString(constructionDescriptors[iDescriptor]);
                SimulationObjectDescriptor descriptor;
                if (descriptorDatatable.TryGetValue(descriptorName, out descriptor) == true)
                {
                    starSystem.SwapDescriptor(descriptor, false);
                }
            }
            if (constructionDescriptors.Length > 0)
            {
                this.Empire.DepartmentOfTheTreasury.RefreshStarSystemApproval(starSystem);
            }
        }
    }

    /// <summary>
    /// Undoes OnNewConstructionProcessStart: the infinite-improvement descriptors are removed
    /// without the expansion pack, and the construction descriptors are removed with it, followed
    /// by an approval refresh.
    /// </summary>
    protected void OnCurrentConstructionProcessStop(ConstructibleElement constructibleElement, Tags constructionTags, StarSystem starSystem, Planet planet)
    {
        if (!DLC.ExpansionPack.Activated)
        {
            if (constructibleElement.GetCost(this.Empire, starSystem) < 0)
            {
                this.CancelInfiniteImprovement(starSystem, constructibleElement);
            }
        }
        else
        {
            string[] constructionDescriptors = constructibleElement.GetConstructionDescriptors();
            IDatatable<SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
            StaticString descriptorName = null;
            for (int iDescriptor = 0; iDescriptor < constructionDescriptors.Length; iDescriptor++)
            {
                descriptorName = new StaticString(constructionDescriptors[iDescriptor]);
                SimulationObjectDescriptor descriptor;
                if (descriptorDatatable.TryGetValue(descriptorName, out descriptor) == true)
                {
                    starSystem.RemoveDescriptor(descriptor);
                }
            }
            if (constructionDescriptors.Length > 0)
            {
                this.Empire.DepartmentOfTheTreasury.RefreshStarSystemApproval(starSystem);
            }
        }
    }

    /// <summary>
    /// Raises Completed first. The recycle and raze elements are then only queued for EndTurn pass
    /// 2 and the method returns, with no mail, stop hook or turn flag. Other elements send a
    /// completion mail, run the stop hook, set the turn flag and update statistics.
    /// </summary>
    protected void OnConstructionComplete(ConstructibleElement constructibleElement, Tags constructionTags, StarSystem starSystem, Planet planet)
    {
        Diagnostics.Assert(null != constructibleElement);
        Diagnostics.Assert(null != starSystem);
        OnConstructionChanged(constructibleElement, constructionTags, starSystem, planet, ConstructionEventAction.Completed);

        if (String.CompareOrdinal(constructibleElement.Name, "StarSystemRecycle") == 0)
        {
            systemsToRecycle.Add(starSystem as StarSystemXp1);
            return;
        }
        else if (String.CompareOrdinal(constructibleElement.Name, "StarSystemRaze") == 0)
        {
            systemsToRaze.Add(starSystem as StarSystemXp1);
            return;
        }

        // The body is "name,systemIndex", with ",planetIndex" appended for planet constructions.
        string body = string.Format("{0},{1}", constructibleElement.Name, starSystem.Index);

        if (planet != null)
        {
            body += "," + planet.Index;
        }

        Mail mail = new Mail(this.Empire.Index, this.Empire.Index, "Event.ConstructionComplete", body, Mail.Flags.Thread);
        this.PlayerController.Mailbox.Send(mail);

        //Special case of MoonSurvey
        if (constructibleElement.Name.Equals("MoonSurvey"))
        {
            //Unsuccessfull survey, there is no temple on the moon.
            bool succesfullsurvey = false;

            // Only the first moon and its first temple are examined. When a temple is found, the
            // element name in the body is replaced by the temple's name; otherwise it is replaced
            // by an empty string.
            if (planet.Moons != null &&
                planet.Moons[0] != null &&
                planet.Moons[0].Temples != null &&
                planet.Moons[0].Temples[0] != null)
            {
                succesfullsurvey = true;
                mail = new Mail(this.Empire.Index, this.Empire.Index, "Event.MoonSurveyComplete", body.Replace("MoonSurvey", planet.Moons[0].Temples[0].Name));
                this.PlayerController.Mailbox.Send(mail);
            }

            //No Temple, send a generic survey mail.
            if (!succesfullsurvey)
            {
                mail = new Mail(this.Empire.Index, this.Empire.Index, "Event.MoonSurveyComplete", body.Replace("MoonSurvey", string.Empty));
                this.PlayerController.Mailbox.Send(mail);
            }
        }

        OnCurrentConstructionProcessStop(constructibleElement, constructionTags, starSystem, planet);

        constructionTerminatedDuringThisTurn = true;

        #region Achievements
        //Steam statistic for built improvements
        Player player = _Services.GetService<ISessionService>().LocalPlayer;
        // Statistics and achievements are updated only when this department belongs to the local
        // player's empire.
        if (player.Empire == this.Empire)
        {
            if (constructibleElement.Category == "StarSystemImprovement")
            {
                _Services.GetService<IGameService>().Game.SteamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.BUILT_IMPROVEMENTS, 1);
            }

            //Steam achievement for Abundance
            if (player.Faction.Standard && player.Faction.AffinityMapping == "AffinityMappingSower")
            {
                if (constructibleElement.Descriptors.Any(desc => desc.StartsWith("StarSystemImprovementFood")))
                {
                    this.Empire.FoodImprovementBuilt = true;
                }
            }

            //Steam achievement for Unique Harmony Purification
            if (constructibleElement.Name == "StarSystemImprovementDefense4Harmony")
            {
                this.Empire.SystemPurifiedCount++;
                // The achievement fires when the count reaches exactly 10, so later purifications
                // do not fire it again.
                if (this.Empire.SystemPurifiedCount == 10)
                {
                    _Services.GetService<ISteamAchievementService>().ActivateAchievement(SteamAchievementManager.AchievementNames.UNIQUE_HARMONY_PURIFICATION.ToString());
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Raises Cancelled; it does not run the process-stop hook, so callers that cancel the head run
    /// that hook themselves.
    /// </summary>
    protected void OnConstructionCancel(ConstructibleElement constructibleElement, Tags constructionTags, StarSystem starSystem, Planet planet)
    {
        OnConstructionChanged(constructibleElement, constructionTags, starSystem, planet, ConstructionEventAction.Cancelled);
    }

    /// <summary>
    /// Looks up handlers by the element's exact runtime type and builds one args object shared by
    /// every handler for this event.
    /// </summary>
    private void OnConstructionChanged(ConstructibleElement constructibleElement, Tags constructionTags, StarSystem starSystem, Planet planet, ConstructionEventAction action)
    {
        Diagnostics.Assert(null != constructibleElement);
        Diagnostics.Assert(null != starSystem);
        List<ConstructionEventHandler> constructionEventHandlers;

        if (typeHandlers.TryGetValue(constructibleElement.GetType(), out constructionEventHandlers) == true)
        {
            ConstructionEventArgs e;
            if (planet == null)
            {
                e = new ConstructionEventArgs(constructibleElement, constructionTags, starSystem);
            }
            else
            {
                e = new ConstructionEventArgs(constructibleElement, constructionTags, starSystem, planet);
            }

            Diagnostics.Assert(null != constructionEventHandlers);
            for (int i = 0; i < constructionEventHandlers.Count; i++)
            {
                Diagnostics.Assert(null != constructionEventHandlers[i]);
                constructionEventHandlers[i](this, e, action);
            }
        }
    }


    /// <summary>
    /// Only human empires read the registry value; the factor becomes 1 plus that value, so 0.25
    /// gives 1.25. Other empires keep their current factor, which starts at 1.0.
    /// </summary>
    private void ComputeDustFundingFactor()
    {
        IGameService gameService = _Services.GetService<IGameService>();

        Diagnostics.Assert(null != gameService);
        Diagnostics.Assert(null != gameService.GameInfo);
        Diagnostics.Assert(null != gameService.GameInfo.Registry);

        Registry registry = gameService.GameInfo.Registry;

        if (this.Empire.EmpirePlayerType == Empire.PlayerType.Human)
        {
            float cost;
            if (!registry.TryGetValue("/Game/Empire/Agencies/DepartmentOfIndustry/DustFundingGameSpeedFactor", out cost))
            {
                Diagnostics.LogError("DustFundingGameSpeedFactor not found in Registry.xml");
            }
            this.dustFundingFactor = 1.0f + cost;
        }
    }

    /// <summary>
    /// An added system gets an empty queue. For a removed system, each entry is dequeued and has
    /// its process-stop hook run, not only the head; no Cancelled events are raised, and the queue
    /// is then dropped.
    /// </summary>
    private void DepartmentOfTheInterior_StarSystemsCollectionChanged(object sender, CollectionChangeEventArgs e)
    {
        if (e.Action == CollectionChangeAction.Add)
        {
            if (e.Element is StarSystem)
            {
                StarSystem starSystem = e.Element as StarSystem;
                this.AddStarSystemQueue(starSystem);
            }
        }
        else if (e.Action == CollectionChangeAction.Remove)
        {
            if (e.Element is StarSystem)
            {
                StarSystem starSystem = e.Element as StarSystem;
                if (queues.ContainsKey(starSystem))
                {
                    while (queues[starSystem].Length > 0)
                    {
                        Construction construction = queues[starSystem].Dequeue();
                        ConstructibleElement constructibleElement = construction.ConstructibleElement;
                        if (construction != null)
                        {
                            this.OnCurrentConstructionProcessStop(constructibleElement, construction.ConstructionTags, starSystem, construction.Context as Planet);
                        }
                    }
                    queues.Remove(starSystem);
                }
            }
        }
    }

    /// <summary>
    /// Does nothing when the system already has a queue, so Bind and ReadXml can both create queues
    /// without conflict.
    /// </summary>
    private void AddStarSystemQueue(StarSystem starSystem)
    {
        if (queues.ContainsKey(starSystem) == false)
        {
            queues.Add(starSystem, new ConstructionQueue(this, starSystem));
        }
    }

    /// <summary>
    /// Applies the element's regular descriptors, not its construction descriptors, to the system.
    /// Descriptor names missing from the datatable are skipped. Local properties of the system and
    /// then the empire are refreshed.
    /// </summary>
    private void StartInfiniteImprovement(StarSystem starSystem, ConstructibleElement constructible)
    {
        IDatatable<SimulationObjectDescriptor> descriptorDataTable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
        for (int i = 0; i < constructible.Descriptors.Length; i++)
        {
            SimulationObjectDescriptor descriptor = descriptorDataTable.GetValue(constructible.Descriptors[i]);
            if (descriptor != null)
            {
                starSystem.SwapDescriptor(descriptor, false);
            }
        }
        starSystem.RefreshLocalProperties(false);
        Empire.RefreshLocalProperties(false);
    }

    /// <summary>
    /// Removes the same descriptors StartInfiniteImprovement applied, working on the system's
    /// simulation object, then refreshes the system and the empire.
    /// </summary>
    private void CancelInfiniteImprovement(StarSystem starSystem, ConstructibleElement constructible)
    {
        IDatatable<SimulationObjectDescriptor> descriptorDataTable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
        for (int i = 0; i < constructible.Descriptors.Length; i++)
        {
            SimulationObjectDescriptor descriptor = descriptorDataTable.GetValue(constructible.Descriptors[i]);
            if (descriptor != null)
            {
                starSystem.SimulationObject.RemoveDescriptor(descriptor);
            }
        }
        starSystem.RefreshLocalProperties(false);
        Empire.RefreshLocalProperties(false);
    }

    /// <summary>
    /// The first infrastructure of an exploitation type is stored as it is. A higher level replaces
    /// it and is pushed to existing planets and queued constructions, while an equal or lower level
    /// is ignored. Unlocking level 1 and then level 2 leaves level 2 stored and applied.
    /// </summary>
    private void UnlockPlanetInfrastructure(ConstructibleElement_PlanetInfrastructure infrastructure)
    {
        if (!this.availablePlanetInfrastructures.ContainsKey(infrastructure.ExploitationType))
        {
            this.availablePlanetInfrastructures.Add(infrastructure.ExploitationType, infrastructure);
        }
        else if (infrastructure.Level > this.availablePlanetInfrastructures[infrastructure.ExploitationType].Level)
        {
            this.availablePlanetInfrastructures[infrastructure.ExploitationType] = infrastructure;
            this.UpdateAllPlanetsInfrastructure(infrastructure);
        }
    }

    /// <summary>
    /// Planets with a matching, non-empty exploitation type get the new infrastructure applied.
    /// Queued constructions of the same type have their element swapped while their Construction
    /// objects stay, so progress already made carries over.
    /// </summary>
    private void UpdateAllPlanetsInfrastructure(ConstructibleElement_PlanetInfrastructure infrastructure)
    {
        ReadOnlyCollection<StarSystem> starSystems = this.Empire.DepartmentOfTheInterior.StarSystems;
        for (int iStarSystem = 0; iStarSystem < starSystems.Count; iStarSystem++)
        {
            Planet[] planets = starSystems[iStarSystem].Planets;
            for (int iPlanet = 0; iPlanet < planets.Length; iPlanet++)
            {
                if (!string.IsNullOrEmpty(planets[iPlanet].ExploitationType) && infrastructure.ExploitationType == planets[iPlanet].ExploitationType)
                {
                    this.Empire.DepartmentOfTheInterior.ApplyPlanetInfrastructure(planets[iPlanet], infrastructure);
                }
            }
            ConstructionQueue queue;
            if (queues.TryGetValue(starSystems[iStarSystem], out queue) == true)
            {
                for (int i = 0; i < queue.Length; i++)
                {
                    ConstructibleElement underConstruction = queue.PeekAt(i).ConstructibleElement;

                    if (underConstruction is ConstructibleElement_PlanetInfrastructure)
                    {
                        ConstructibleElement_PlanetInfrastructure underConstructionInfrastructure = underConstruction as ConstructibleElement_PlanetInfrastructure;
                        if (underConstructionInfrastructure.ExploitationType == infrastructure.ExploitationType)
                        {
                            queue.PeekAt(i).ConstructibleElement = infrastructure;
                        }
                    }
                }
            }

        }
    }

    /// <summary>
    /// Clears the table and rebuilds it from every unlocked infrastructure;
    /// UnlockPlanetInfrastructure keeps the highest level per type.
    /// </summary>
    private void InitAvailablePlanetInfrastructures()
    {
        this.availablePlanetInfrastructures.Clear();
        ConstructibleElement[] constructibleElements = this.constructibleDatatable.GetConstructibleElementsByCategory("PlanetInfrastructure");
        for (int iCons = 0; iCons < constructibleElements.Length; iCons++)
        {
            if (constructibleElements[iCons].CheckUnlocked(this.Empire.DepartmentOfScience) &&
                constructibleElements[iCons] is ConstructibleElement_PlanetInfrastructure)
            {
                ConstructibleElement_PlanetInfrastructure infrastructure = constructibleElements[iCons] as ConstructibleElement_PlanetInfrastructure;
                this.UnlockPlanetInfrastructure(infrastructure);
            }
        }
    }

    /// <summary>
    /// Runs only when the stacking factor is non-zero, and clamps the stored stack to its maximum
    /// before the stack is added to the turn's budget.
    /// </summary>
    private void CapStarSystemOverProductionStacking(StarSystem starSystem)
    {
        //Check that we have a reason to stack OverProduction.
        float overProductionToStackFactor = starSystem .GetPropertyValue(SimulationObjectProperties.OverProductionToStackFactor);

        if (Mathf.Abs(overProductionToStackFactor) > float.Epsilon)
        {
            float stackValue = starSystem.GetPropertyValue(SimulationObjectProperties.StackedOverProduction);
            float stackMaxValue = starSystem.GetPropertyValue(SimulationObjectProperties.StackedOverProductionMaxValue);

            if (stackValue > stackMaxValue)
            {
                starSystem.SetPropertyBaseValue(SimulationObjectProperties.StackedOverProduction, stackMaxValue);
                starSystem.RefreshLocalProperties(false);
            }
        }
    }

    /// <summary>
    /// Moves part of the leftover into the stack. The stack is set to leftover times factor, capped
    /// at the maximum, and the rest is returned. The old stack was already added to this turn's
    /// budget, so it is replaced rather than added to. With a leftover of 20, factor 0.5 and
    /// maximum 8, the stack becomes 8 and 12 is returned.
    /// </summary>
    private float ManageStarSystemOverProductionStacking(StarSystem starSystem, float overProduction)
    {
        //Check that we have a reason to stack OverProduction.
        float overProductionToStackFactor = starSystem.GetPropertyValue(SimulationObjectProperties.OverProductionToStackFactor);

        if (Mathf.Abs(overProductionToStackFactor) > float.Epsilon)
        {
            float stackValue = starSystem.GetPropertyValue(SimulationObjectProperties.StackedOverProduction);
            float stackMaxValue = starSystem.GetPropertyValue(SimulationObjectProperties.StackedOverProductionMaxValue);

            float overProductionStackable = overProduction * overProductionToStackFactor;

            //Overproduction that is stackable can exceed max limit. Cap it.
            overProductionStackable = Mathf.Min(stackMaxValue, overProductionStackable);

            starSystem.SetPropertyBaseValue(SimulationObjectProperties.StackedOverProduction, overProductionStackable);
            starSystem.RefreshLocalProperties(false);

            overProduction -= overProductionStackable;
        }
        return overProduction;
    }

    /// <summary>
    /// The stack becomes stack times the per-turn interest property, capped at the maximum; a value
    /// of 1 keeps it the same and values below 1 shrink it. With a stack of 8, interest 1.1 and
    /// maximum 20, the stack becomes 8.8.
    /// </summary>
    private void ComputeStarSystemStackedOverProductionInterests(StarSystem starSystem)
    {
        float stackValue = starSystem.GetPropertyValue(SimulationObjectProperties.StackedOverProduction);
        if (Mathf.Abs(stackValue) > float.Epsilon)
        {
            float stackMaxValue = starSystem.GetPropertyValue(SimulationObjectProperties.StackedOverProductionMaxValue);

            //Interests
            float interests = starSystem.GetPropertyValue(SimulationObjectProperties.StackedOverProductionInterestsPerTurn);

            float overProductionStackable = stackValue * interests;

            if (overProductionStackable > stackMaxValue)
            {
                overProductionStackable = stackMaxValue;
            }

            starSystem.SetPropertyBaseValue(SimulationObjectProperties.StackedOverProduction, overProductionStackable);
            starSystem.RefreshLocalProperties(false);
        }
    }

    /// <summary>
    /// Replaces every queued construction of the same Model across the owned systems with the new
    /// design. ConstructionCount is moved from the old design to the new one. One warning mail
    /// gives the model and the number of entries replaced.
    /// </summary>
    private void UpgradeShipDesignUnderConstruction(ShipDesign newShipDesign)
    {
        ReadOnlyCollection<StarSystem> starSystems = this.Empire.DepartmentOfTheInterior.StarSystems;

        int notificationCount = 0;

        for (int iStarSystem = 0; iStarSystem < starSystems.Count; iStarSystem++)
        {
            #region Over the qeue

            ConstructionQueue queue;
            if (queues.TryGetValue(starSystems[iStarSystem], out queue))
            {
                for (int i = 0; i < queue.Length; i++)
                {
                    ConstructibleElement underConstruction = queue.PeekAt(i).ConstructibleElement;

                    if (underConstruction is ShipDesign)
                    {
                        ShipDesign underConstructionShipDesign = underConstruction as ShipDesign;

                        if (underConstructionShipDesign.Model == newShipDesign.Model)
                        {
                            underConstructionShipDesign.ConstructionCount--;

                            // replace
                            queue.PeekAt(i).ConstructibleElement = newShipDesign;

                            newShipDesign.ConstructionCount++;

                            notificationCount++;
                        }
                    }
                }
            }

            #endregion
        }

        // if anything was upgraded in the queue, send a notification
        if (notificationCount > 0)
        {
            string body = newShipDesign.Model.ToString() + "," + notificationCount.ToString();
            Mail mail = new Mail(this.Empire.Index, this.Empire.Index, "Event.WarningUpgradeShipUnderConstruction", body);
            this.PlayerController.Mailbox.Send(mail);
        }
    }

    /// <summary>
    /// Each unlockable of the completed technology that names a planet infrastructure in the
    /// datatable is passed to UnlockPlanetInfrastructure; other unlockables are ignored here.
    /// </summary>
    private void DepartmentOfScience_OnTechnologyComplete(object sender, DepartmentOfScience.ResearchCompletedEventArgs args)
    {
        Technology technology = args.Technology;

        for (int iUnlockable = 0; iUnlockable < technology.Unlockables.Length; iUnlockable++)
        {
            ConstructibleElement constructibleElement;
            if (this.constructibleDatatable.TryGetValue(technology.Unlockables[iUnlockable].Name, out constructibleElement))
            {
                if (constructibleElement is ConstructibleElement_PlanetInfrastructure)
                {
                    ConstructibleElement_PlanetInfrastructure infrastructure = constructibleElement as ConstructibleElement_PlanetInfrastructure;
                    this.UnlockPlanetInfrastructure(infrastructure);
                }
            }
        }
    }

    /// <param name="starSystem">starSystem = null , process all starsystems</param>
    public void ProcessStarSystemImprovementScrap(StarSystem starSystem, bool sendNotification = true)
    {
        // A null system repeats the scan for every owned system with notification turned off, then
        // sends a single mail from this outer call. For one system, each StarSystemImprovement it
        // contains that fails its scrap prerequisites gets a destroy order posted and its name
        // recorded. The improvements are removed only when those orders are processed.
        ConstructibleElement[] constructibleElements = GetConstructibleElementsByCategory("StarSystemImprovement");

        if (starSystem == null)
        {
            for (int i = 0; i < this.Empire.DepartmentOfTheInterior.StarSystems.Count; i++)
            {
                StarSystem starSys = this.Empire.DepartmentOfTheInterior.StarSystems[i];
                ProcessStarSystemImprovementScrap(starSys, false);
            }
        }
        else
        {
            InterpreterContext context = new InterpreterContext(starSystem.SimulationObject);
            for (int i = 0; i < constructibleElements.Length; i++)
            {
                ConstructibleElement constructibleElement = constructibleElements[i];

                if (starSystem.ContainsImprovement(constructibleElement.Name)
                    && !constructibleElement.CheckScrapPrerequisites(Empire, context))
                {
                    OrderDestroyConstruction(starSystem, constructibleElement as ConstructibleElement_SystemImprovement);

                    if (!tmpBuildingListPerStarSystem.ContainsKey(starSystem))
                    {
                        tmpBuildingListPerStarSystem.Add(starSystem, new List<string>());
                    }

                    tmpBuildingListPerStarSystem[starSystem].Add(constructibleElement.Name);
                }
            }
        }

        // The inner calls pass false, so their names accumulate in the scratch map until the outer
        // call sends one combined mail and clears it.
        if (tmpBuildingListPerStarSystem.Count > 0 && sendNotification)
        {
            Mail mail = new Mail(Empire.Index, Empire.Index, "Event.AutoScrap", BuildingsBody(tmpBuildingListPerStarSystem));
            PlayerController.Mailbox.Send(mail);
            tmpBuildingListPerStarSystem.Clear();
        }
    }

    /// <summary>
    /// Entries are separated by semicolons, each made of the system index followed by a colon and a
    /// name per building. For example, system 3 with A and B and system 7 with C gives "3:A:B;7:C",
    /// in the dictionary's enumeration order.
    /// </summary>
    private string BuildingsBody(Dictionary<StarSystem, List<string>> scrappedBuildings)
    {
        StringBuilder bodyBuilder = new StringBuilder();
        foreach (KeyValuePair<StarSystem, List<string>> pair in scrappedBuildings)
        {
            StarSystem key = pair.Key;
            List<string> value = pair.Value;

            if (bodyBuilder.Length > 0)
            {
                bodyBuilder.Append(";");
            }

            bodyBuilder.Append(key.Index);

            for (int i = 0; i < value.Count; i++)
            {
                bodyBuilder.Append(":");
                bodyBuilder.Append(value[i]);
            }
        }
        return bodyBuilder.ToString();
    }

    /// <summary>
    /// Adds up the current cost of each built improvement that counts system industry, leaving out
    /// the colony base; each improvement is found in the datatable by its simulation object's name.
    /// </summary>
    public float GetIndustrialCostOfallSystemImprovements(StarSystem starSystem)
    {
        float totalIndustrialCost = 0.0f;
        
        IConstructibleElementDatatable constructibleElementDatatable = _Datatables.GetDatatable<IConstructibleElementDatatable>();

        Diagnostics.Assert(null != constructibleElementDatatable);

        // Systems number of improvements
        for (int iSystemImprovement = 0; iSystemImprovement < starSystem.Improvements.Count; iSystemImprovement++)
        {
            SimulationObject systemImprovementSO = starSystem.Improvements[iSystemImprovement];

            ConstructibleElement systemImprovementCE = constructibleElementDatatable.GetValue(systemImprovementSO.Name);

            if (!systemImprovementCE.ConsiderSystemIndustry)
                continue;

            if (String.CompareOrdinal(systemImprovementCE.Name, "StarSystemImprovementColonyBase") == 0)
                continue;

            float costInIndustry = systemImprovementCE.GetCost(Empire, starSystem);
            totalIndustrialCost += costInIndustry;
        }

        return totalIndustrialCost;
    }
    #endregion

}
