/*
 * Tracks one empire's research. It takes queue, cancel and boost orders through the player
 * controller, spends each turn's net science on a research queue, and records which technologies
 * and unlockable elements the empire has gained. The public Order methods only validate and post
 * an order string; the processors registered in Bind make the actual changes, so Bind must run
 * before orders are processed, and Unbind removes them again. In end-turn pass 2,
 * UpdateResearchQueue spends science on the head of the queue, and each completion goes through
 * OnResearchComplete, which adds unlocks, applies empire improvements, activates events and
 * notifies observers. Canceled research that has progress is kept aside so that queueing the
 * technology again resumes it, and the queue, that list and all unlocks are saved to and loaded
 * from XML.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

public class DepartmentOfScience : Agency, IXmlSerializable
{
    /// <summary>
    /// Caps the science carried to the next turn: UpdateResearchQueue stores at most this
    /// coefficient times the science it was given. For example, with science 40, a coefficient of
    /// 0.5 and 30 left over, 20 is carried. The value starts at 1 and is then read from the game
    /// registry in the constructor.
    /// </summary>
    private float overProductionAmountCoef = 1.0f;

    /// <summary>
    /// Chosen once in the constructor and called by OnResearchComplete with the finished technology
    /// and a delay in turns.
    /// </summary>
    private ActivateTechnologyEventsHandler activateTechnologyEventsImpl = null;

    /// <summary>
    /// Empire's net science property, fetched in Bind and cleared in Unbind. EndTurn and the cost
    /// methods assert that it is set, so they must only run while the department is bound.
    /// </summary>
    private SimulationObjectProperty scienceProperty = null;

    /// <summary>
    /// Fetched once in the constructor and used for every name-to-technology lookup in
    /// accessibility checks, path searches and direct unlocks.
    /// </summary>
    private ITechnologyElementDatatable technologiesDatatable = null;

    private IDatatable<Resource> resourceDatatable = null;

    private IConstructibleElementDatatable constructibleDatatable = null;

    /// <summary>
    /// List of technology not completed from canceled research. It allows to recover the progress made.
    /// </summary>
    private List<Research> uncompletedResearch = new List<Research>();

    /// <summary>
    /// List of technology researched.
    /// </summary>
    private List<Technology> unlockedTechnologies = new List<Technology>();

    /// <summary>
    /// List of element already unlocked.
    /// </summary>
    private List<StaticString> unlockedElements = new List<StaticString>();

    /// <summary>
    /// List of observers of the DepartmentOfScience.
    /// </summary>
    private List<ResearchCompletedEventHandler> researchCompleteHandlers = new List<ResearchCompletedEventHandler>();

    /// <summary>
    /// Per-category counts of unlocked technologies. They are seeded in Bind and incremented in
    /// OnResearchComplete, and only for the local player's empire. When a count equals the matching
    /// target on the empire, the tree-completion achievement for that category is activated.
    /// </summary>
    private int numberTechDiplomaticUnlocked = 0;
    private int numberTechScienceUnlocked = 0;
    private int numberTechExpansionUnlocked = 0;
    private int numberTechWarfareUnlocked = 0;

    /// <summary>
    /// Creates an empty queue and caches the datatables before any Bind, so lookups work even for a
    /// department that is only deserialized. The asserts require the resource and constructible
    /// datatables to exist.
    /// </summary>
    public DepartmentOfScience()
    {
        this.Queue = new ResearchQueue();
        this.technologiesDatatable = _Datatables.GetDatatable<ITechnologyElementDatatable>();
        this.resourceDatatable = _Datatables.GetDatatable<IDatatable<Resource>>();
        this.constructibleDatatable = _Datatables.GetDatatable<IConstructibleElementDatatable>();

        Diagnostics.Assert(this.resourceDatatable != null);
        Diagnostics.Assert(this.constructibleDatatable != null);

        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(gameService != null);
        Diagnostics.Assert(gameService.GameInfo != null);
        Diagnostics.Assert(gameService.GameInfo.Registry != null);
        gameService.GameInfo.Registry.TryGetValue<float>("/Game/Empire/Agencies/DepartmentOfScience/OverProductionAmountCoef", out this.overProductionAmountCoef);
        // The events handler is picked once, here. A change to the expansion flag after
        // construction does not affect this instance.
        if (DLC.ExpansionPack.Activated)
        {
            this.activateTechnologyEventsImpl = new ActivateTechnologyEventsHandler(this.ActivateTechnologyEvents_Xp1);
        }
        else
        {
            this.activateTechnologyEventsImpl = new ActivateTechnologyEventsHandler(this.ActivateTechnologyEvents_Vanilla);
        }
    }

    /// <summary>
    /// Order names. Each one goes through the inherited Format before it is used, and the same
    /// formatted name has to be used in AddOrderProcessor, PostNewOrder and RemoveOrderProcessor so
    /// that posted orders reach the right processor.
    /// </summary>
    public static class Orders
    {
        public static StaticString QueueResearch = "Research.Queue";

        public static StaticString CancelResearch = "Research.Cancel";

        public static StaticString BoostResearch = "Research.Boost";
    }

    public override string Name
    {
        get { return "DepartmentOfScience"; }
    }

    /// <summary>
    /// Wraps the live list, so callers see later unlocks but cannot add or remove technologies.
    /// </summary>
    public ReadOnlyCollection<Technology> UnlockedTechnologies
    {
        get { return this.unlockedTechnologies.AsReadOnly(); }
    }

    public ResearchQueue Queue
    {
        get;
        private set;
    }

    /// <summary>
    /// Filled by ComputeMaxStarSystemImprovementCount. It is only written for the local player's
    /// empire and keeps its old value for others.
    /// </summary>
    public int RemainingStarsystemImprovementCount { get; set; }

    /// <summary>
    /// Event data passed to research-completed observers. OnResearchComplete passes a null argument
    /// to the params array, so Parameters is a null array there, not an empty one.
    /// </summary>
    public class ResearchCompletedEventArgs
    {
        public ResearchCompletedEventArgs(Technology technology, params object[] parameters)
        {
            this.Technology = technology;
            this.Parameters = parameters;
        }

        public Technology Technology
        {
            get;
            private set;
        }

        public object[] Parameters
        {
            get;
            private set;
        }
    }

    public delegate void ResearchCompletedEventHandler(object sender, ResearchCompletedEventArgs e);
    public delegate void ActivateTechnologyEventsHandler(Technology technology, int eventsActivationDelay);

    /// <summary>
    /// Registers the three order processors, caches the science property, subscribes to battle
    /// reports and hands the empire to the queue. For the local player's empire it also computes
    /// per-category totals for the tree achievements. The method returns true even when base.Bind
    /// returns false, but in that case none of this setup happens.
    /// </summary>
    public override bool Bind()
    {
        if (base.Bind())
        {
            Diagnostics.Assert(this.PlayerController != null);

            this.PlayerController.AddOrderProcessor(Format(DepartmentOfScience.Orders.BoostResearch), BoostResearchProcessor);
            this.PlayerController.AddOrderProcessor(Format(DepartmentOfScience.Orders.CancelResearch), CancelResearchProcessor);
            this.PlayerController.AddOrderProcessor(Format(DepartmentOfScience.Orders.QueueResearch), QueueResearchProcessor);

            // Instancier les membres
            this.scienceProperty = this.Empire.SimulationObject.GetProperty(SimulationObjectProperties.ScienceNet);

            // Battle reports may turn into a science bonus; see Galaxy_BattleReportReceived.
            // Unbind removes this subscription again.
            this.Empire.Galaxy.BattleReportReceived += new Galaxy.EncounterResolvedEventHandler(Galaxy_BattleReportReceived);

            Player player = _Services.GetService<ISessionService>().LocalPlayer;
            // The totals become the empire's target counts for the tree-completion achievements
            // checked in OnResearchComplete. Technologies whose own prerequisites fail for this
            // empire are left out of both the totals and the counters.
            if(player.Empire == this.Empire)
            {
                Technology[] allTechnos = _Datatables.GetDatatable<ITechnologyElementDatatable>().GetValues();

                int totalDiplomaticTech = 0;
                int totalScienceTech = 0;
                int totalExpansionTech = 0;
                int totalWarfareTech = 0;

                // The counters are increased from their current values, not reset, and they count
                // technologies already present in unlockedTechnologies when Bind runs.
                foreach (var current in allTechnos)
                {
                    if (current.CheckPrerequisites(this.Empire, this.Empire.SimulationObject))
                    {
                        // Categories other than these four are neither totaled nor counted.
                        switch ((string)current.Category)
                        {
                            case "GalacticWarfare":
                                totalWarfareTech++;
                                if (this.unlockedTechnologies.Contains(current))
                                {
                                    numberTechWarfareUnlocked++;
                                }
							break;

                            case "Sciences":
                                totalScienceTech++;
                                if(this.unlockedTechnologies.Contains(current))
                                {
                                    numberTechScienceUnlocked++;
                                }
							break;

                            case "ExplorationExpansion":
                                totalExpansionTech ++;
                                if(this.unlockedTechnologies.Contains(current))
                                {
                                    numberTechExpansionUnlocked++;
                                }
                            break;

                            case "DiplomacyTrade":
                                totalDiplomaticTech++;
                                if (this.unlockedTechnologies.Contains(current))
                                {
                                    numberTechDiplomaticUnlocked++;
                                }
                            break;
                        }
                    }
                }

                this.Empire.TargetTechWarfare = totalWarfareTech;
                this.Empire.TargetTechScience = totalScienceTech;
                this.Empire.TargetTechExpansion = totalExpansionTech;
                this.Empire.TargetTechDiplomacy = totalDiplomaticTech;
            }
            this.Queue.SetEmpire(this.Empire);
        }
        return true;
    }

    /// <summary>
    /// Counts how many star-system improvements or system buildings the empire could build in the
    /// given system. It looks at the unlockables of every technology whose prerequisites pass for
    /// the empire, whether researched or not. An unlockable counts when its name starts with one of
    /// the two prefixes and its constructible passes its prerequisites against the system's
    /// simulation object.
    /// </summary>
    public void ComputeMaxStarSystemImprovementCount(StarSystem starSystem)
    {
        Player player = _Services.GetService<ISessionService>().LocalPlayer;
        if (player.Empire == this.Empire)
        {
            Technology[] allTechnos = _Datatables.GetDatatable<ITechnologyElementDatatable>().GetValues();
            IConstructibleElementDatatable constructibleDatatable = _Datatables.GetDatatable<IConstructibleElementDatatable>();

            // Reset before counting, so each call replaces the previous result instead of adding
            // to it.
            this.RemainingStarsystemImprovementCount = 0;

            for (int i = 0; i < allTechnos.Length; i++)
            {
                Technology current = allTechnos[i];
                if (current.CheckPrerequisites(this.Empire, this.Empire.SimulationObject))
                {
                    for (int j = 0; j < current.Unlockables.Length; j++)
                    {
                        Technology.Unlockable unlockable = current.Unlockables[j];
                        if (unlockable.Name.ToString().StartsWith("StarSystemImprovement") ||
                            unlockable.Name.ToString().StartsWith("SystemBuilding"))
                        {
                            if (constructibleDatatable.GetValue(unlockable.Name).CheckPrerequisites(this.Empire, starSystem.SimulationObject))
                            {
                                this.RemainingStarsystemImprovementCount++;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reverses Bind: it removes the order processors, drops the cached science property,
    /// unsubscribes from battle reports and detaches the queue from the empire before the base
    /// unbind.
    /// </summary>
    public override void Unbind()
    {
        if (this.PlayerController != null)
        {
            this.PlayerController.RemoveOrderProcessor(Format(DepartmentOfScience.Orders.BoostResearch), BoostResearchProcessor);
            this.PlayerController.RemoveOrderProcessor(Format(DepartmentOfScience.Orders.CancelResearch), CancelResearchProcessor);
            this.PlayerController.RemoveOrderProcessor(Format(DepartmentOfScience.Orders.QueueResearch), QueueResearchProcessor);
        }

        this.scienceProperty = null;

        // A new delegate for the same instance method compares equal to the one added in Bind, so
        // this removes that subscription.
        this.Empire.Galaxy.BattleReportReceived -= new Galaxy.EncounterResolvedEventHandler(Galaxy_BattleReportReceived);

        this.Queue.SetEmpire(null);

        base.Unbind();
    }

    /// <summary>
    /// Only pass 2 does any work; it spends the current net science on the queue. The return value
    /// is true for passes 0 and 1 and false for pass 2 and later.
    /// </summary>
    public override bool EndTurn(int pass)
    {
        if(pass == 2)
        {
            Diagnostics.Assert(this.scienceProperty != null);

            float science = this.scienceProperty.Value;
            this.UpdateResearchQueue(science);
        }
        return pass < 2;
    }

    /// <summary>
    /// Checks that the index is inside the queue and posts it as a decimal string, which
    /// BoostResearchProcessor parses back.
    /// </summary>
    public bool OrderBoostResearchAt(int index = 0)
    {
        if (this.PlayerController == null)
        {
            Diagnostics.LogError("[DepartmentOfScience] OrderBoostResearchAt: Player controller is null");
            return false;
        }
        if (index < 0 || index >= this.Queue.Length)
        {
            Diagnostics.LogError(
                string.Format(
                    "[DepartmentOfScience] OrderBoostResearchAt: invalid index : ({0}) but the queue is of length ({1}).",
                    index,
                    this.Queue.Length));
            return false;
        }

        this.PlayerController.PostNewOrder(Format(DepartmentOfScience.Orders.BoostResearch), string.Format("{0}", index));
        return true;
    }

    /// <summary>
    /// The default of -1 is deliberate: only the upper bound is checked, and a negative index tells
    /// CancelResearchProcessor to clear the whole queue.
    /// </summary>
    public bool OrderCancelResearchAt(int index = -1)
    {
        if (this.PlayerController == null)
        {
            Diagnostics.LogError("[DepartmentOfScience] OrderCancelResearchAt: Player controller is null");
            return false;
        }
        if (index >= this.Queue.Length)
        {
            Diagnostics.LogError(
                string.Format(
                    "[DepartmentOfScience] OrderCancelResearchAt: invalid index : ({0}) but the queue is of length ({1}).",
                    index,
                    this.Queue.Length));
            return false;
        }

        this.PlayerController.PostNewOrder(Format(DepartmentOfScience.Orders.CancelResearch), string.Format("{0}", index));
        return true;
    }

    /// <summary>
    /// Turns a technology into its current queue position and posts a cancel for that position. It
    /// refuses technologies that are already researched or not queued.
    /// </summary>
    public bool OrderCancelResearch(Technology technology)
    {
        if (this.PlayerController == null)
        {
            Diagnostics.LogError("[DepartmentOfScience] OrderCancelResearch: Player controller is null");
            return false;
        }
        if (technology == null)
        {
            Diagnostics.LogError("[DepartmentOfScience] OrderCancelResearch: technology is null");
            return false;
        }
        if (this.GetTechnologyState(technology) == Technology.State.Researched)
        {
            Diagnostics.LogError("[DepartmentOfScience] OrderCancelResearch: technology already researched");
            return false;
        }
        if (!this.Queue.Contains(technology))
        {
            Diagnostics.LogError("[DepartmentOfScience] OrderCancelResearch: technology is not queued");
            return false;
        }

        int index = this.Queue.GetIndex(technology);
        this.PlayerController.PostNewOrder(Format(DepartmentOfScience.Orders.CancelResearch), string.Format("{0}", index));
        return true;
    }

    /// <summary>
    /// Posts the technology name after checking its state and prerequisites. The processor then
    /// queues the whole research path that leads to it, not only this technology.
    /// </summary>
    public bool OrderQueueResearch(Technology technology)
    {
        if (this.PlayerController == null)
        {
            Diagnostics.LogError("[DepartmentOfScience] OrderQueueResearch: Player controller is null");
            return false;
        }
        if (technology == null)
        {
            Diagnostics.LogError("[DepartmentOfScience] OrderQueueResearch: technology is null");
            return false;
        }
        if (this.GetTechnologyState(technology) == Technology.State.Researched)
        {
            Diagnostics.LogError("[DepartmentOfScience] OrderQueueResearch: technology already researched");
            return false;
        }
        if (this.GetTechnologyState(technology) == Technology.State.Forbidden)
        {
            Diagnostics.LogError("[DepartmentOfScience] OrderQueueResearch: technology already forbidden");
            return false;
        }
        if (!technology.CheckPrerequisites(this.Empire, this.Empire.SimulationObject))
        {
            Diagnostics.LogError("[DepartmentOfScience] OrderQueueResearch: technology CheckPrerequisites incorrect");
            return false;
        }

        this.PlayerController.PostNewOrder(Format(DepartmentOfScience.Orders.QueueResearch), string.Format("{0}", technology.Name));
        return true;
    }

    /// <summary>
    /// Parameters must be a single comma-free field holding an index; int.Parse throws on anything
    /// non-numeric. The assert is followed by a real bounds check, so an out-of-range index only
    /// logs an error. A research entry is boosted at most once.
    /// </summary>
    private void BoostResearchProcessor(string name, string parameters)
    {
        string[] paramArray = parameters.Split(',');
        Diagnostics.Assert(paramArray.Length == 1, "[DepartmentOfScience] BoostResearchProcessor: invalid number of parameters (" + parameters + ").");

        int index = int.Parse(paramArray[0]);
        Diagnostics.Assert(index < this.Queue.Length, string.Format("[DepartmentOfScience] BoostResearchProcessor: invalid index ({0}) for a queue of length ({1}).", index, this.Queue.Length));
        if (index < 0 || index >= this.Queue.Length)
        {
            Diagnostics.LogError(string.Format("[DepartmentOfScience] BoostResearchProcessor: invalid index ({0}) for a queue of length ({1}).", index, this.Queue.Length));
            return;
        }

        Research research = this.Queue.PeekAt(index);
        if (!research.Boosted)
        {
            research.Boost();
        }
    }

    /// <summary>
    /// Cancels one queue entry, or all entries when the index is negative. Any canceled entry with
    /// nonzero progress is moved to uncompletedResearch so its progress can be resumed later.
    /// </summary>
    private void CancelResearchProcessor(string name, string parameters)
    {
        string[] paramArray = parameters.Split(',');
        Diagnostics.Assert(paramArray.Length == 1, "[DepartmentOfScience] CancelResearchProcessor: invalid number of parameters (" + parameters + ").");

        int index = int.Parse(paramArray[0]);
        Diagnostics.Assert(index < this.Queue.Length, string.Format("[DepartmentOfScience] CancelResearchProcessor: invalid index ({0}) for a queue of length ({1}).", index, this.Queue.Length));
        if (index >= this.Queue.Length)
        {
            Diagnostics.LogError(string.Format("[DepartmentOfScience] CancelResearchProcessor: invalid index ({0}) for a queue of length ({1}).", index, this.Queue.Length));
            return;
        }

        if (index < 0)
        {
            // Walking from the back keeps the lower indices valid while entries are removed.
            for (int i = this.Queue.Length - 1; i >= 0; i--)
            {
                Research research = this.Queue.PeekAt(i);
                if (research.Progress != 0.0f)
                {
                    this.uncompletedResearch.Add(research);
                }

                this.Queue.RemoveAt(i);
            }
        }
        else
        {
            if (this.Queue.PeekAt(index).Progress != 0.0f)
            {
                this.uncompletedResearch.Add(this.Queue.PeekAt(index));
            }

            this.Queue.RemoveAt(index);

            // Removing one entry can make later entries invalid, and those removals can invalidate
            // still others, so the scan repeats until a full pass removes nothing. Example: B
            // depends only on A and C depends only on B; canceling A removes B in the first
            // back-to-front pass, after C has already been checked, so a second pass is needed to
            // remove C.
            bool checkTechnology = true;
            while (checkTechnology)
            {
                checkTechnology = false;
                for (int i = this.Queue.Length - 1; i >= 0; i--)
                {
                    Research research = this.Queue.PeekAt(i);
                    if (!this.IsQueueCanContainTechnology(this.technologiesDatatable, research.Technology))
                    {
                        if (research.Progress != 0.0f)
                        {
                            this.uncompletedResearch.Add(research);
                        }

                        this.Queue.RemoveAt(i);
                        checkTechnology = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resolves the technology name, then enqueues every technology on its research path, in path
    /// order, so that prerequisites come before the target. When a path entry has a saved
    /// uncompleted research, that research object is enqueued instead of a new one, so its progress
    /// carries over.
    /// </summary>
    private void QueueResearchProcessor(string name, string parameters)
    {
        string[] paramArray = parameters.Split(',');
        Diagnostics.Assert(paramArray.Length == 1, "[DepartmentOfScience] QueueResearchProcessor: invalid number of parameters (" + parameters + ").");

        ITechnologyElementDatatable technoDatatable = _Datatables.GetDatatable<ITechnologyElementDatatable>();
        Technology technology = null;
        if (technoDatatable.TryGetValue(paramArray[0], out technology))
        {
            if (!technology.CheckPrerequisites(this.Empire, this.Empire.SimulationObject))
            {
                return;
            }

            List<Technology> researchPath = new List<Technology>();
            // Positive infinity means the target cannot be reached, for example because its
            // prerequisites fail or an excluded technology is already researched, queued or in
            // progress. Nothing is enqueued in that case.
            if (!float.IsPositiveInfinity(this.FindResearchPath(technoDatatable, technology, ref researchPath)))
            {
                foreach (Technology technologyInResearchPath in researchPath)
                {
                    bool added = false;
                    for (int i = 0; i < this.uncompletedResearch.Count; i++)
                    {
                        if (this.uncompletedResearch[i].Technology == technologyInResearchPath)
                        {
                            // The saved research moves from the uncompleted list into the queue,
                            // so it is never held by both at once.
                            this.Queue.Enqueue(this.uncompletedResearch[i]);
                            this.uncompletedResearch.RemoveAt(i);
                            added = true;
                            break;
                        }
                    }

                    if (!added)
                    {
                        this.Queue.Enqueue(technologyInResearchPath, null);
                    }
                }
            }
            else
            {
                Diagnostics.LogError("[DepartmentOfScience] QueueResearchProcessor: failed to find research path with technology '" + paramArray[0] + "'.");
            }
        }
        else
        {
            Diagnostics.LogError("[DepartmentOfScience] QueueResearchProcessor: failed to resolve technology '" + paramArray[0] + "'.");
        }
    }

    /// <summary>
    /// Loads the state written by WriteXml into a freshly created department; the queue must still
    /// be empty. Children of the Agency element are dispatched by name and unknown ones are
    /// skipped, so the order of the sections does not matter.
    /// </summary>
    public override void ReadXml(XmlReader reader)
    {
        Diagnostics.Assert(null != reader);
        Diagnostics.Assert(0 == this.Queue.Length);

        reader.MoveToContent();
        reader.ReadStartElement("Agency");
        reader.MoveToContent();
        while (reader.NodeType == XmlNodeType.Element)
        {
            switch (reader.Name)
            {
                case "Queue":
                    this.Queue.ReadXml(reader);
                    break;

                case "Uncompleted":
                    // A self-closing element has no content and no end tag, so it is skipped
                    // whole. The continue returns to the loop test; Skip has already moved the
                    // reader on.
                    if (reader.IsEmptyElement)
                    {
                        reader.Skip();
                        continue;
                    }
                    reader.ReadStartElement("Uncompleted");
                    reader.MoveToContent();
                    // The loop runs while the reader is on a Research element or ReadToNextSibling
                    // can move to one. When neither is true, the reader is left on the Uncompleted
                    // end tag that ReadEndElement consumes.
                    while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Research" || reader.ReadToNextSibling("Research")))
                    {
                        string technologyName = reader.GetAttribute("Technology");
                        ITechnologyElementDatatable technologyDatatable = _Datatables.GetDatatable<ITechnologyElementDatatable>();
                        Diagnostics.Assert(null != technologyDatatable);
                        Technology technology = null;
                        if (technologyDatatable.TryGetValue(technologyName, out technology))
                        {
                            string order = reader.GetAttribute("Order");
                            // The Research object is built with its technology, this empire and
                            // the saved Order attribute, then reads its own content, including its
                            // progress.
                            Research research = new Research(technology, this.Empire, order);
                            research.ReadXml(reader);
                            this.uncompletedResearch.Add(research);
                        }
                        else
                        {
                            Diagnostics.LogError("[ResearchQueue] ReadXml: unable to resolve the technology element (" + technologyName + "), research is lost...");
                            // Skipping the unresolved element keeps the reader aligned for the
                            // next sibling, at the cost of losing that research.
                            reader.Skip();
                        }
                    }
                    reader.ReadEndElement();
                    break;

                case "Unlocked":
                    if (reader.IsEmptyElement)
                    {
                        reader.Skip();
                        continue;
                    }
                    reader.ReadStartElement();
                    reader.MoveToContent();
                    while (reader.NodeType == XmlNodeType.Element)
                    {
                        switch (reader.Name)
                        {
                            case "Elements":
                                reader.ReadStartElement();
                                reader.MoveToContent();
                                while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Element" || reader.ReadToNextSibling("Element")))
                                {
                                    string elementName = reader.ReadElementString("Element");
                                    // Element names are de-duplicated on load. Technologies below
                                    // are added as they are read.
                                    if (!this.unlockedElements.Contains(elementName))
                                    {
                                        this.unlockedElements.Add(elementName);
                                    }
                                    reader.MoveToContent();
                                }
                                reader.ReadEndElement();
                                break;

                            case "Technologies":
                                reader.ReadStartElement();
                                reader.MoveToContent();
                                while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Technology" || reader.ReadToNextSibling("Technology")))
                                {
                                    string technologyName = reader.ReadElementString("Technology");
                                    ITechnologyElementDatatable technologyDatatable = _Datatables.GetDatatable<ITechnologyElementDatatable>();
                                    Diagnostics.Assert(null != technologyDatatable);
                                    Technology technology = null;
                                    if (technologyDatatable.TryGetValue(technologyName, out technology))
                                    {
                                        this.unlockedTechnologies.Add(technology);
                                    }
                                    else
                                    {
                                        Diagnostics.LogError("[DepartmentOfScience] ReadXml: unable to resolve the technology element (" + technologyName + "), unlocked technology is lost...");
                                    }
                                    reader.MoveToContent();
                                }
                                reader.ReadEndElement();
                                break;

                            default:
                                reader.Skip();
                                break;
                        }
                        reader.MoveToContent();
                    }
                    reader.ReadEndElement();
                    break;

                default:
                    reader.Skip();
                    break;
            }
            reader.MoveToContent();
        }
        // After the loop, the reader must be on the Agency end tag; anything else means the saved
        // data did not match this layout.
        Diagnostics.TAssert(reader.Name == "Agency", "[DepartmentOfScience] ReadXml: corruption.");
        reader.ReadEndElement();
    }

    /// <summary>
    /// Writes the base agency data, then Queue, Uncompleted and Unlocked, which holds Technologies
    /// and Elements. The Count attributes are written but not read back by ReadXml.
    /// </summary>
    public override void WriteXml(XmlWriter writer)
    {
        base.WriteXml(writer);
        writer.WriteStartElement("Queue");
        this.Queue.WriteXml(writer);
        writer.WriteEndElement();
        writer.WriteStartElement("Uncompleted");
        foreach (Research research in this.uncompletedResearch)
        {
            research.WriteOuterXml(writer, null);
        }
        writer.WriteEndElement();
        writer.WriteStartElement("Unlocked");
        writer.WriteStartElement("Technologies");
        writer.WriteAttributeString("Count", this.unlockedTechnologies.Count.ToString());
        foreach (Technology technology in this.unlockedTechnologies)
        {
            writer.WriteElementString("Technology", technology.Name);
        }
        // A full end tag is forced here because ReadXml reads these sections with ReadStartElement
        // followed by ReadEndElement. A self-closing element from an empty list would leave
        // nothing for that ReadEndElement to match.
        writer.WriteFullEndElement();
        writer.WriteStartElement("Elements");
        writer.WriteAttributeString("Count", this.unlockedElements.Count.ToString());
        foreach (StaticString element in this.unlockedElements)
        {
            writer.WriteElementString("Element", element);
        }
        writer.WriteFullEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// Expansion behavior: each event name listed on the technology is activated as an achievement
    /// for this empire after the given delay. Normal completions pass a delay of 1 and
    /// DirectUnlockTechnology passes 0.
    /// </summary>
    private void ActivateTechnologyEvents_Xp1(Technology technology, int eventsActivationDelay)
    {
        if (technology.EventsToActivate != null)
        {
            for (int i = 0; i < technology.EventsToActivate.Length; i++)
            {
                StaticString gamblerAchievementName = new StaticString(technology.EventsToActivate[i]);
                AchievementManager.Instance.ActivateAchievementForEmpire(gamblerAchievementName, this.Empire,
                                                                            eventsActivationDelay, null);
            }
        }
    }

    /// <summary>
    /// Observers are called by OnResearchComplete, in the order they were added. Adding the same
    /// handler twice makes it run twice.
    /// </summary>
    public void AddResearchCompletedEventHandler(ResearchCompletedEventHandler handler)
    {
        Diagnostics.Assert(null != handler, "[DepartmentOfScience] AddResearchCompletedEventHandler: invalid handler.");
        this.researchCompleteHandlers.Add(handler);
    }

    public void RemoveResearchCompletedEventHandler(ResearchCompletedEventHandler handler)
    {
        Diagnostics.Assert(null != handler, "[DepartmentOfScience] RemoveResearchCompletedEventHandler: invalid handler.");
        this.researchCompleteHandlers.Remove(handler);
    }

    /// <summary>
    /// True once the element has been added, either by a completed technology, by loading, or by
    /// UnlockElement.
    /// </summary>
    public bool IsElementAvailable(StaticString elementName)
    {
        return unlockedElements.Contains(elementName);
    }

    /// <summary>
    /// Linear search that compares names, so it works from a plain string without a datatable
    /// lookup.
    /// </summary>
    public bool IsTechnologyUnlocked(string technologyName)
    {
        for (int i = 0; i < this.unlockedTechnologies.Count; i++)
        {
            if (this.unlockedTechnologies[i].Name == technologyName)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the datatable lookup result without checking whether the lookup succeeded.
    /// </summary>
    public Technology GetTechnologyByName(string technologyName)
    {
        Technology technology;
        this.technologiesDatatable.TryGetValue(technologyName, out technology);
        return technology;
    }

    /// <summary>
    /// Checks run in a fixed order: prerequisites failing give Invalid, the head of the queue is
    /// InProgress, any other queued entry is Queued, and everything else falls through to
    /// GetTechnologyAccessibility. Completed technologies are removed from the queue, so they reach
    /// the Researched answer there.
    /// </summary>
    public Technology.State GetTechnologyState(Technology technology)
    {
        Diagnostics.Assert(null != technology);

        if (!technology.CheckPrerequisites(this.Empire, this.Empire.SimulationObject))
        {
            return Technology.State.Invalid;
        }

        if (this.Queue.Peek() != null && this.Queue.Peek().Technology == technology)
        {
            return Technology.State.InProgress;
        }

        if (this.Queue.Contains(technology))
        {
            return Technology.State.Queued;
        }

        return this.GetTechnologyAccessibility(technology);
    }

    /// <summary>
    /// Remaining science for a technology: 0 once unlocked, the queued research's remaining cost,
    /// then a canceled research's remaining cost, and otherwise the technology's full cost for this
    /// empire.
    /// </summary>
    public float GetTechnologyRemainingCost(Technology technology)
    {
        Diagnostics.Assert(this.scienceProperty != null);

        if (this.unlockedTechnologies.Contains(technology))
        {
            return 0.0f;
        }

        Research research = this.Queue.Peek(technology);
        if (research != null)
        {
            return research.RemainingCost;
        }

        foreach (Research researchToFind in this.uncompletedResearch)
        {
            if (researchToFind.Technology == technology)
            {
                return researchToFind.RemainingCost;
            }
        }
        
        return technology.GetCost(this.Empire, null);
    }

    /// <summary>
    /// Turn estimate uses the same lookup order as GetTechnologyRemainingCost, subtracts the
    /// carried overproduction and divides by the current net science, rounding up. Example: 100
    /// remaining, 10 carried and 30 science per turn give ceil(90 / 30) = 3. Zero or negative
    /// science returns 999, and results of 0 or less become 1.
    /// </summary>
    public int GetTechnologyTurnCost(Technology technology)
    {
        Diagnostics.Assert(this.scienceProperty != null);

        float science = this.scienceProperty.Value;
        if (science == 0.0f)
        {
            return 999;
        }
        if (science < 0.0f)
        {
            Diagnostics.LogError("[DepartmentOfScience] Scientific production is negative");
            return 999;
        }

        if (this.unlockedTechnologies.Contains(technology))
        {
            return 0;
        }

        int turn = 0;

        Research research = this.Queue.Peek(technology);
        if (research != null)
        {
            turn = Mathf.CeilToInt((research.RemainingCost - this.Queue.OverProduction)  / science);
            return turn <= 0 ? 1 : turn;
        }

        foreach (Research researchToFind in this.uncompletedResearch)
        {
            if (researchToFind.Technology == technology)
            {
                turn = Mathf.CeilToInt((researchToFind.RemainingCost - this.Queue.OverProduction) / science);
                return turn <= 0 ? 1 : turn;
            }
        }

        turn = Mathf.CeilToInt((technology.GetCost(this.Empire, null) - this.Queue.OverProduction) / science);
        return turn <= 0 ? 1 : turn;
    }

    /// <summary>
    /// Returns the unlocked technologies.
    /// </summary>
    /// <returns></returns>
    public ReadOnlyCollection<Technology> GetUnlockedTechnologiesByCategory(StaticString category)
    {
        // Builds a new list on each call, so unlike UnlockedTechnologies the result is a snapshot
        // that does not follow later unlocks.
        Diagnostics.Assert(!string.IsNullOrEmpty(category));

        List<Technology> technologies = new List<Technology>();
        foreach (Technology technology in this.unlockedTechnologies)
        {
            if (technology.Category == category)
            {
                technologies.Add(technology);
            }
        }
        return technologies.AsReadOnly();
    }

    /// <summary>
    /// This bypasses the research queue.
    /// </summary>
    public void DirectUnlockTechnology(string technologyName)
    {
        // Runs the full completion logic with an events delay of 0. No research-complete mail is
        // sent, and an unknown name is ignored without a log.
        Technology technology = null;
        if (this.technologiesDatatable.TryGetValue(technologyName, out technology))
        {
            this.OnResearchComplete(technology, 0);
        }
    }

    /// <summary>
    /// Get needed resources of unlocked elements.
    /// </summary>
    /// <returns>List of needed resources.</returns>
    public List<Resource> GetNeededResourcesForUnlocks()
    {
        // Walks every unlocked element that resolves to a constructible and collects each resource
        // named in its resource prerequisites. A resource needed by several constructibles appears
        // once per constructible, and names that do not resolve are skipped.
        List<Resource> resourceIncomes = new List<Resource>();
        for (int i = 0; i < this.unlockedElements.Count; i++)
        {
            ConstructibleElement constructible;
            if (this.constructibleDatatable.TryGetValue(unlockedElements[i], out constructible))
            {
                StaticString[] resourcesPrerequisites = constructible.ResourcesPrerequisites;
                if (resourcesPrerequisites == null)
                {
                    continue;
                }

                for (int j = 0; j < resourcesPrerequisites.Length; j++)
                {
                    Resource resource;
                    if (this.resourceDatatable.TryGetValue(resourcesPrerequisites[j], out resource))
                    {
                        resourceIncomes.Add(resource);
                    }
                }
            }
        }

        return resourceIncomes;
    }

    /// <summary>
    /// State from unlocks alone: queued technologies do not count here. Prerequisites must all be
    /// unlocked, and a name starting with "!" instead makes the technology Forbidden once the named
    /// technology is unlocked. Dependencies need at least one unlocked entry, and an empty
    /// dependency list counts as met. This method never returns InProgress or Queued.
    /// </summary>
    public Technology.State GetTechnologyAccessibility(Technology technology)
    {
        if (!technology.CheckPrerequisites(this.Empire, this.Empire.SimulationObject))
        {
            return Technology.State.Invalid;
        }

        if (this.unlockedTechnologies.Contains(technology))
        {
            return Technology.State.Researched;
        }

        for (int i = 0; i < technology.TechnologiesPrerequisites.Length; i++)
        {
            // A leading "!" marks an exclusion; the rest of the string is the excluded
            // technology's name.
            if (technology.TechnologiesPrerequisites[i].StartsWith("!"))
            {
                Technology prerequisite;
                this.technologiesDatatable.TryGetValue(technology.TechnologiesPrerequisites[i].Substring(1), out prerequisite);
                if (this.unlockedTechnologies.Contains(prerequisite))
                {
                    return Technology.State.Forbidden;
                }
            }
            else
            {
                Technology prerequisite;
                this.technologiesDatatable.TryGetValue(technology.TechnologiesPrerequisites[i], out prerequisite);
                if (!this.unlockedTechnologies.Contains(prerequisite))
                {
                    return Technology.State.Unknown;
                }
            }
        }

        if (technology.TechnologiesDependencies.Length == 0)
        {
            return Technology.State.Available;
        }

        foreach (string dependency in technology.TechnologiesDependencies)
		{
            Technology prerequisite;
            this.technologiesDatatable.TryGetValue(dependency, out prerequisite);
            if (this.unlockedTechnologies.Contains(prerequisite))
            {
                return Technology.State.Available;
            }
		}

        return Technology.State.Unknown;
    }

    /// <summary>
    /// Spends a bonus immediately instead of waiting for the end of turn. UpdateResearchQueue also
    /// spends the carried overproduction and then replaces it with a leftover capped against this
    /// bonus, not against the turn's science. The banner is refreshed only when the head research
    /// is the same object as before the bonus.
    /// </summary>
    public void AddScienceBonus(float scienceBonus)
    {
        Research currentResearch = this.NextResearch();
        this.UpdateResearchQueue(scienceBonus);

        if (this.NextResearch() == currentResearch && ControlBanner.Instance != null)
        {
            ControlBanner.Instance.Refresh();
        }
    }

    /// <summary>
    /// Estimates the science still needed to reach a technology by summing the remaining cost of
    /// every entry on its research path. For names containing a given substring, when the empire's
    /// faction has a given name, a faction-specific technology is looked up instead. A sum of
    /// positive infinity becomes valueMax, and anything below 1 becomes 1; a target that is already
    /// researched or queued has an empty path and so costs 1.
    /// </summary>
    public float GetTechnoCost(StaticString technoName, float valueMax)
    {
        Technology technology = this.GetTechnologyByName(technoName);
        if (technoName.ToString().Contains("TechT13") && this.Empire.Player.Faction.Name.ToString().Equals("Resistance"))
        {
            technology = this.GetTechnologyByName("TechT13Resistance");
        }

        Diagnostics.Assert(technology != null, "AI_MASTER : technology not found" + technoName.ToString());

        List<Technology> researchPath = new List<Technology>();
        this.FindResearchPath(_Datatables.GetDatatable<ITechnologyElementDatatable>(), technology, ref researchPath);

        float technoCost = 0;
        for (int i = 0; i < researchPath.Count; i++)
        {
            Technology techno = researchPath[i];
            technoCost += this.GetTechnologyRemainingCost(techno);
        }
        if (float.IsPositiveInfinity(technoCost))
        {
            technoCost = valueMax;
        }
        if (technoCost < 1.0f)
        {
            technoCost = 1.0f;
        }

        return technoCost;
    }

    /// <summary>
    /// Adds without a duplicate check, so the same element can appear more than once.
    /// </summary>
    internal void UnlockElement(StaticString item)
    {
        this.unlockedElements.Add(item);
    }

    #region Dispose

    /// <summary>
    /// Release the managed or unmanaged ressources.
    /// </summary>
    /// <param name="disposing">true to release the managed and unmanaged ressources, false to only release the unmanaged ressources.</param>
    protected override void Dispose(bool disposing)
    {
        // Cleanup runs only once. Every reference is dropped, so no member should be used after
        // disposal.
        if (false == this.Disposed)
        {
            if (disposing)
            {
            }

            this.constructibleDatatable = null;
            this.Empire = null;
            this.Queue = null;
            this.researchCompleteHandlers = null;
            this.resourceDatatable = null;
            this.technologiesDatatable = null;
            this.uncompletedResearch = null;
            this.unlockedElements = null;
            this.unlockedTechnologies = null;

            this.scienceProperty = null;
        }

        base.Dispose(disposing);
    }

    #endregion

    /// <summary>
    /// Spends science plus the carried overproduction on the queue head, finishing as many
    /// technologies as the amount covers. Example: with 50 science, 10 carried, a head at 80 of 100
    /// and a next entry at 0 of 200, progress reaches 140, the first completes with 40 left, the
    /// next gets 40, and 0 is carried. If the queue had emptied instead, min(40, coefficient × 50)
    /// would be carried.
    /// </summary>
    private void UpdateResearchQueue(float science)
    {
        float scienceToAdd = science + this.Queue.OverProduction;
        Research research = this.NextResearch();
        while (research != null && 0.0f < scienceToAdd)
        {
            research.Progress += scienceToAdd;
            // The cost is evaluated at completion time for this empire; it is not stored on the
            // research.
            float techCost = research.Technology.GetCost(this.Empire, null);
            if (research.Progress >= techCost)
            {
                scienceToAdd = research.Progress - techCost;
                // OnResearchComplete removes the technology from the queue, so the following
                // NextResearch call returns the next entry.
                this.OnResearchComplete(research.Technology);

                // The research-complete notice is a mail sent from the empire to itself, carrying
                // the technology name.
                Mail mail = new Mail(this.Empire.Index, this.Empire.Index, "Event.ResearchComplete", research.Technology.Name, Mail.Flags.Thread);
                this.PlayerController.Mailbox.Send(mail);

                research = this.NextResearch();
            }
            else
            {
                scienceToAdd = 0.0f;
            }
        }

        // Leftover science is capped here so that only part of a large surplus reaches the next
        // turn.
        this.Queue.OverProduction = Mathf.Min(scienceToAdd, this.overProductionAmountCoef * science);
    }


    /// <summary>
    /// Returns the head of the queue, but first dequeues and logs any head that is not Available by
    /// unlocks alone. This can empty the queue, in which case it returns null.
    /// </summary>
    private Research NextResearch()
    {
        Research research = null;
        do
        {
            research = this.Queue.Peek();
            if (research == null)
            {
                return null;
            }
            Technology.State state = this.GetTechnologyAccessibility(research.Technology);
            if (state == Technology.State.Available || state == Technology.State.InProgress)
            {
                return research;
            }
            else
            {
                this.Queue.Dequeue();
                Diagnostics.LogWarning("[DepartmentOfScience] Research not available : technology state = " + state);
            }
        }
        while (this.Queue.Length > 0);

        return null;
    }

    /// <summary>
    /// Applies a finished technology in this order: record it, unlock its non-Fake unlockables,
    /// apply empire improvements, check achievements, activate events, remove it from the queue,
    /// notify observers, then update the tree counters. Observers therefore see the technology
    /// already unlocked and no longer queued.
    /// </summary>
    private void OnResearchComplete(Technology technology, int eventsActivationDelay = 1)
    {
        Diagnostics.Assert(null != technology);

        this.unlockedTechnologies.Add(technology);

        if (technology.Unlockables != null)
        {
            for (int i = 0; i < technology.Unlockables.Length; i++)
            {
                Technology.Unlockable unlockable = technology.Unlockables[i];

                if (unlockable.AccessAttribute != Technology.Unlockable.Access.Fake)
                {
                    this.unlockedElements.Add(unlockable);
                }
            }

            //Apply empire bonus
            for (int i = 0; i < technology.Unlockables.Length; i++)
            {
                // Every unlockable name is tried as an empire improvement, including Fake ones;
                // names that are not improvements do nothing.
                this.ApplyEmpireImprovement(technology.Unlockables[i]);
            }

            //Check achievements
            this.AchievementUnlockedTechnology(technology);
        }

        if (this.activateTechnologyEventsImpl != null)
        {
            this.activateTechnologyEventsImpl(technology, eventsActivationDelay);
        }

        this.Queue.Remove(technology);

        DepartmentOfScience.ResearchCompletedEventArgs e = new DepartmentOfScience.ResearchCompletedEventArgs(technology, null);
        Diagnostics.Assert(null != this.researchCompleteHandlers);
        for (int i = 0; i < this.researchCompleteHandlers.Count; i++)
        {
            Diagnostics.Assert(null != this.researchCompleteHandlers[i]);
            this.researchCompleteHandlers[i](this, e);
        }

        Player player = _Services.GetService<ISessionService>().LocalPlayer;
        // Tree counters only move for the local player's empire, the only empire whose target
        // counts are set in Bind. The equality test fires the achievement at the moment a
        // category's count reaches its target.
        if (player != null && player.Empire == this.Empire)
        {
            switch ((string)technology.Category)
            {
                case "GalacticWarfare":
                    this.numberTechWarfareUnlocked++;
                    if (this.numberTechWarfareUnlocked == this.Empire.TargetTechWarfare)
                    {
                        _Services.GetService<ISteamAchievementService>().ActivateAchievement(SteamAchievementManager.AchievementNames.COMPLETE_WARFARE_TREE.ToString());
                    }
                break;

                case "Sciences":
                    this.numberTechScienceUnlocked++;
                    if (this.numberTechScienceUnlocked == this.Empire.TargetTechScience)
                    {
                        _Services.GetService<ISteamAchievementService>().ActivateAchievement(SteamAchievementManager.AchievementNames.COMPLETE_SCIENCE_TREE.ToString());
                    }
                break;

                case "ExplorationExpansion":
                    this.numberTechExpansionUnlocked++;
                    if (this.numberTechExpansionUnlocked == this.Empire.TargetTechExpansion)
                    {
                        _Services.GetService<ISteamAchievementService>().ActivateAchievement(SteamAchievementManager.AchievementNames.COMPLETE_EXPANSION_TREE.ToString());
                    }
                break;

                case "DiplomacyTrade":
                    this.numberTechDiplomaticUnlocked++;
                    if (this.numberTechDiplomaticUnlocked == this.Empire.TargetTechDiplomacy)
                    {
                        _Services.GetService<ISteamAchievementService>().ActivateAchievement(SteamAchievementManager.AchievementNames.COMPLETE_DIPLOMATIC_TREE.ToString());
                    }
                break;
            }
        }
    }

    /// <summary>
    /// Without the expansion, completing a technology activates no events.
    /// </summary>
    private void ActivateTechnologyEvents_Vanilla(Technology technology, int eventsActivationDelay)
    { }

    /// <summary>
    /// Compares each unlockable of the technology with the values of two narrative-event entries in
    /// the achievement datatable, and refreshes the matching achievement for this empire. Both
    /// entries are required to exist.
    /// </summary>
    private void AchievementUnlockedTechnology(Technology technology)
    {
        Diagnostics.Assert(AchievementManager.Instance != null);

        IAchievementElementDatatable achievementElementDatatable = _Datatables.GetDatatable<IAchievementElementDatatable>();
        Diagnostics.Assert(null != achievementElementDatatable);

        AchievementDatatableElement_NarrativeEvent technoUnlockedWormholeNarrativeEvent = achievementElementDatatable.GetValue(AchievementDatatableElement_NarrativeEvent.TechnoUnlockedWormhole) as AchievementDatatableElement_NarrativeEvent;
        Diagnostics.Assert(technoUnlockedWormholeNarrativeEvent != null, "The event TechnoUnlockedWormhole was not found in the achievement datatable.");

        AchievementDatatableElement_NarrativeEvent technoUnlockedFreeMoveNarrativeEvent = achievementElementDatatable.GetValue(AchievementDatatableElement_NarrativeEvent.TechnoUnlockedFreeMove) as AchievementDatatableElement_NarrativeEvent;
        Diagnostics.Assert(technoUnlockedFreeMoveNarrativeEvent != null, "The event TechnoUnlockedFreeMove was not found in the achievement datatable.");

        for (int i = 0; i < technology.Unlockables.Length; i++)
        {
            if (technology.Unlockables[i].Name == technoUnlockedWormholeNarrativeEvent.Value)
            {
                AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_NarrativeEvent.TechnoUnlockedWormhole, this.Empire, null);
            }
            else if (technology.Unlockables[i].Name == technoUnlockedFreeMoveNarrativeEvent.Value)
            {
                AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_NarrativeEvent.TechnoUnlockedFreeMove, this.Empire, null);
            }
        }
    }

    /// <summary>
    /// Looks the name up as an empire improvement, swaps in each of its simulation descriptors that
    /// resolves, then refreshes the empire's local properties and then all of its properties.
    /// Nothing is refreshed when the name is not an improvement.
    /// </summary>
    private void ApplyEmpireImprovement(StaticString improvementName)
    {
        IImprovementElementDatatable improvementDatatable = _Datatables.GetDatatable<IImprovementElementDatatable>();
        IDatatable<SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
        EmpireImprovement empireImprovement;
        if (improvementDatatable.TryGetValue(improvementName, out empireImprovement))
        {
            foreach (string descriptorName in empireImprovement.Descriptors)
            {
                SimulationObjectDescriptor descriptor = null;
                if (descriptorDatatable.TryGetValue(descriptorName, out descriptor))
                {
                    this.Empire.SwapDescriptor(descriptor, false);
                }
            }

            this.Empire.RefreshLocalProperties(false);
            this.Empire.RefreshProperties(false);
        }
    }

    /// <summary>
    /// Decides whether a queued technology may stay queued. Researched counts as valid. Failing
    /// prerequisites, or an excluded technology that is researched, queued or in progress, makes it
    /// invalid. Plain prerequisites are checked recursively, and at least one dependency must be
    /// researched, queued or in progress unless there are none. Names that do not resolve are
    /// logged and otherwise ignored.
    /// </summary>
    private bool IsQueueCanContainTechnology(ITechnologyElementDatatable technoDatatable, Technology technology)
    {
        Diagnostics.Assert(null != technoDatatable, "[DepartmentOfScience] Technology datatable is null");

        if (this.GetTechnologyState(technology) == Technology.State.Researched)
        {
            return true;
        }

        if (!technology.CheckPrerequisites(this.Empire, this.Empire.SimulationObject))
        {
            return false;
        }

        Technology prerequisite = null;

        for (int n = 0; n < technology.TechnologiesPrerequisites.Length; n++)
        {
            string prerequisiteTechnologyName = technology.TechnologiesPrerequisites[n];

            if (prerequisiteTechnologyName.StartsWith("!"))
            {
                if (technoDatatable.TryGetValue(prerequisiteTechnologyName.Substring(1), out prerequisite))
                {
                    if (this.GetTechnologyState(prerequisite) == Technology.State.Researched ||
                        this.GetTechnologyState(prerequisite) == Technology.State.Queued ||
                        this.GetTechnologyState(prerequisite) == Technology.State.InProgress)
                    {
                        return false;
                    }
                }
                else
                {
                    Diagnostics.LogError("[DepartmentOfScience] FindResearchPath: failed to resolve technology '" + prerequisiteTechnologyName.Substring(1) + "'.");
                }
            }
            else if (technoDatatable.TryGetValue(prerequisiteTechnologyName, out prerequisite))
            {
                if (!this.IsQueueCanContainTechnology(technoDatatable, prerequisite))
                {
                    return false;
                }
            }
            else
            {
                Diagnostics.LogError("[DepartmentOfScience] FindResearchPath: failed to resolve technology '" + prerequisiteTechnologyName + "'.");
            }
        }

        if (technology.TechnologiesDependencies.Length == 0)
        {
            return true;
        }

        for (int n = 0; n < technology.TechnologiesDependencies.Length; n++)
        {
            string dependencyTechnologyName = technology.TechnologiesDependencies[n];

            if (technoDatatable.TryGetValue(dependencyTechnologyName, out prerequisite))
            {
                if (this.GetTechnologyState(prerequisite) == Technology.State.Researched ||
                    this.GetTechnologyState(prerequisite) == Technology.State.Queued ||
                    this.GetTechnologyState(prerequisite) == Technology.State.InProgress)
                {
                    return true;
                }
            }
            else
            {
                Diagnostics.LogError("[DepartmentOfScience] FindResearchPath: failed to resolve technology '" + dependencyTechnologyName + "'.");
            }
        }

        return false;
    }

    /// <summary>
    /// Compute the cost of an entire research path for a specific technology.
    /// </summary>
    /// <param name="technoDatatable"></param>
    /// <param name="technology"></param>
    /// <param name="researchPath"></param>
    /// <returns></returns>
    public float FindResearchPath(ITechnologyElementDatatable technoDatatable, Technology technology, ref List<Technology> researchPath)
    {
        Diagnostics.Assert(null != technoDatatable, "[DepartmentOfScience] Technology datatable is null");

        Technology.State state = this.GetTechnologyState(technology);
        if (state == Technology.State.Researched ||
            state == Technology.State.Queued ||
            state == Technology.State.InProgress)
        {
            return 0.0f;
        }

        if (!technology.CheckPrerequisites(this.Empire, this.Empire.SimulationObject))
        {
            // Positive infinity marks the technology as unreachable, and callers test for it.
            return float.PositiveInfinity;
        }

        Technology prerequisite = null;
        float cost = technology.PathCost;

        for (int n = 0; n < technology.TechnologiesPrerequisites.Length; n++)
        {
            string prerequisiteTechnologyName = technology.TechnologiesPrerequisites[n];

            if (prerequisiteTechnologyName.StartsWith("!"))
            {
                if (technoDatatable.TryGetValue(prerequisiteTechnologyName.Substring(1), out prerequisite))
                {
                    if (this.GetTechnologyState(prerequisite) == Technology.State.Researched ||
                        this.GetTechnologyState(prerequisite) == Technology.State.Queued ||
                        this.GetTechnologyState(prerequisite) == Technology.State.InProgress)
                    {
                        return float.PositiveInfinity;
                    }
                }
                else
                {
                    Diagnostics.LogError("[DepartmentOfScience] FindResearchPath: failed to resolve technology '" + prerequisiteTechnologyName.Substring(1) + "'.");
                }
            }
            else
            {
                if (technoDatatable.TryGetValue(prerequisiteTechnologyName, out prerequisite))
                {
                    List<Technology> technologies = new List<Technology>();
                    // Each prerequisite is searched with its own list, so a failed branch adds
                    // nothing to the caller's path.
                    float technologyCost = this.FindResearchPath(technoDatatable, prerequisite, ref technologies);
                    if (technologyCost == float.PositiveInfinity)
                    {
                        return float.PositiveInfinity;
                    }

                    cost += technologyCost;
                    researchPath.AddRange(technologies);
                }
                else
                {
                    Diagnostics.LogError("[DepartmentOfScience] FindResearchPath: failed to resolve technology '" + prerequisiteTechnologyName + "'.");
                }
            }
        }

        float dependenciesCost = float.PositiveInfinity;
        List<Technology> dependencyPath = null;
        if (technology.TechnologiesDependencies.Length == 0)
        {
            dependenciesCost = 0.0f;
        }
        else
        {
            for (int n = 0; n < technology.TechnologiesDependencies.Length; n++)
            {
                string dependencyTechnologyName = technology.TechnologiesDependencies[n];

                if (technoDatatable.TryGetValue(dependencyTechnologyName, out prerequisite))
                {
                    List<Technology> technologies = new List<Technology>();
                    float technologyCost = this.FindResearchPath(technoDatatable, prerequisite, ref technologies);
                    // The comparison is strict, so when two dependencies cost the same the first
                    // one listed is kept. If every dependency is unreachable, the cost stays
                    // infinite and no dependency path is chosen.
                    if (technologyCost < dependenciesCost)
                    {
                        dependenciesCost = technologyCost;
                        // The cheapest dependency path is kept and appended after the
                        // prerequisite technologies gathered above.
                        dependencyPath = technologies;
                    }
                }
                else
                {
                    Diagnostics.LogError("[DepartmentOfScience] FindResearchPath: failed to resolve technology '" + dependencyTechnologyName + "'.");
                }
            }
        }
        if (dependencyPath != null)
        {
            researchPath.AddRange(dependencyPath);
        }
        cost += dependenciesCost;

        // An unreachable result leaves the caller's list empty, so QueueResearchProcessor never
        // enqueues part of a path.
        if (cost == float.PositiveInfinity)
        {
            researchPath.Clear();
        }
        else
        {
            researchPath.Add(technology);
        }

        return cost;
    }

    /// <summary>
    /// Gives science after a battle this empire took part in, when its base value for the bonus
    /// property is positive. The bonus is the command points the opponent lost times that value;
    /// for example, 6 points lost at 2.5 gives 15 science through AddScienceBonus. This code reads
    /// the first empire entry as the attacker and the second as the defender.
    /// </summary>
    private void Galaxy_BattleReportReceived(object sender, BattleReport report)
    {
        float scienceBonusPerCP = this.Empire.SimulationObject.GetPropertyBaseValue("ScienceBonusPerCPAfterEncounter", 0.0f);
        if (scienceBonusPerCP > 0.0f)
        {
            Empire attacker = report.EmpireInfos[0].Empire;
            Empire defender = report.EmpireInfos[1].Empire;

            if (this.Empire != attacker && this.Empire != defender)
            {
                return;
            }

            BattleReport.EmpireInfo oppponentInfo = this.Empire == attacker ? report.EmpireInfos[1] : report.EmpireInfos[0];
            float pointsLost = oppponentInfo.CommandPointLost;
            float bonus = pointsLost * scienceBonusPerCP;

            AddScienceBonus(bonus);
        }
    }
}
