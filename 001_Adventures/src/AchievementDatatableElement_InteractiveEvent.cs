/*
 * Runs a random event that can offer options to empires. On activation it picks target empires:
 * every non-eliminated, non-pirate empire for a global event, otherwise only the event's own
 * empire. If options exist, it shares its contexts with them and becomes Pending. While Pending,
 * EndTurnUpdate gives the default option to any target that has not chosen, then switches the
 * event to InProgress. Each choice is a per-empire clone kept in EmpiresChoices, and Execute,
 * Reset, EndTurnUpdate and effect queries also pass through those clones. Saves write each target
 * and its choice under an EmpiresChoices element, and ReadInnerXml rebuilds both from it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Xml;
using System.Xml.Serialization;

public class AchievementDatatableElement_InteractiveEvent : AchievementDatatableElement_RandomEvent, IEquatable<AchievementDatatableElement_InteractiveEvent>
{

  #region Constructors
        public AchievementDatatableElement_InteractiveEvent()
            : base()
        {
            Category = "InteractiveEvent";
            // Targets and EmpiresChoices start empty, never null. AvailableOptions stays null
            // until InitialiazeAchievement or Clone sets it.
            EmpiresChoices = new Dictionary<Empire, AchievementDatatableElement_EventOption>();
            Targets = new List<Empire>();
        }
  #endregion
    #region Xml serialisable fields

        /// <summary>
        /// Option templates resolved from XmlSerializedOptionsName. An index into this list is the
        /// optionIndex used by SelectInteractiveEventOption and GetDefaultOptionIndex.
        /// ActivateAchievement, Execute and OnEventActivation read its Count, so
        /// InitialiazeAchievement must run before them.
        /// </summary>
        [XmlIgnore]
        public List<AchievementDatatableElement_EventOption> AvailableOptions { get; private set; }

        /// <summary>
        /// Filled only by ActivateAchievement or ReadInnerXml. Its order sets the order of
        /// notifications and of the saved Empire elements.
        /// </summary>
        [XmlIgnore]
        public List<Empire> Targets
        {
            get;
            set;
        }

        /// <summary>
        /// Entries are added only by SelectInteractiveEventOption and ReadInnerXml. Each value is
        /// its own clone, so one empire's option state never touches another's.
        /// </summary>
        [XmlIgnore]
        // the empire is player empire and the Option object and its effects are used only for him
        public Dictionary<Empire, AchievementDatatableElement_EventOption> EmpiresChoices { get; private set; }

        /// <summary>
        /// Names to look up in the achievement datatable. Names that are not found, or that are not
        /// event options, are skipped.
        /// </summary>
        [XmlElement("InteractiveEventOption")]
        public string[] XmlSerializedOptionsName { get; set; }
   #endregion
    #region IEquatable<InteractiveEvent> interface

    /// <summary>
    /// Two instances of the same event for different empires are unequal. Options and choices take
    /// no part in the comparison.
    /// </summary>
    public bool Equals(AchievementDatatableElement_InteractiveEvent other)
    {
        if (other == null)
            // We don't care about other's properties,  
            // If it's null, it can't be equal.
            return false;

        // If they're the same object, they must be equal.
        if (ReferenceEquals(this, other))
            return true;

        // If the Names and the empire indexes are the same we consider the events are the same
        return Name == other.Name &&
                EmpireIndex == other.EmpireIndex;
    }

    #endregion

    #region IAchievementElementDatatable interface

    /// <summary>
    /// Determines whether this instance is equal to another AchievementElementDatatable.
    /// </summary>
    /// <param name="other">The AchievementElementDatatable that will be compared to this instance.</param>
    public override bool Equals(AchievementDatatableElement other)
    {
        // For any other element type the cast gives null, so the null check returns false.
        return Equals(other as AchievementDatatableElement_InteractiveEvent);
    }

    /// <summary>
    /// The clone gets fresh, empty Targets and EmpiresChoices so it holds no choices from this
    /// instance. Options are cloned one by one, so setting contexts on the clone's options leaves
    /// the originals alone.
    /// </summary>
    public override object Clone()
    {
        AchievementDatatableElement_InteractiveEvent clone = (AchievementDatatableElement_InteractiveEvent)base.Clone();
        clone.EmpiresChoices = new Dictionary<Empire, AchievementDatatableElement_EventOption>();
        clone.Targets = new List<Empire>();

        if (AvailableOptions != null)
        {
            clone.AvailableOptions = new List<AchievementDatatableElement_EventOption>();
            for (int i = 0; i < AvailableOptions.Count; i++)
                clone.AvailableOptions.Add(AvailableOptions[i].Clone() as AchievementDatatableElement_EventOption);
        }
        else
            clone.AvailableOptions = null;

        return clone;
    }

    #endregion
    #region IAchievement interface

    #region InitialiazeAchievement

    public override void InitialiazeAchievement()
    {
        // The datatable is fetched before base.InitialiazeAchievement so the option names below
        // can be resolved.
        IAchievementElementDatatable AchievementDatatable = _Datatables.GetDatatable<IAchievementElementDatatable>();
        Diagnostics.Assert(AchievementDatatable != null);
        base.InitialiazeAchievement();

        // Rebuilt on every call, so a second call drops the earlier option clones.
        AvailableOptions = new List<AchievementDatatableElement_EventOption>();
        if (XmlSerializedOptionsName != null)
        {
            for(int i = 0; i < XmlSerializedOptionsName.Length; i++)
            {
                // Skipped entries shift later indexes. For example, names [A, missing, C] give
                // options [A, C], so C is option 1.
                AchievementDatatableElement achievement = AchievementDatatable.GetValue(XmlSerializedOptionsName[i]);
                if(achievement != null)
                {
                    AchievementDatatableElement_EventOption option = achievement as AchievementDatatableElement_EventOption;
                    if(option != null)
                    {
                        // clone the achievement to avoid conflicts if the event is played multiple times
                        AchievementDatatableElement_EventOption optionClone = (AchievementDatatableElement_EventOption)option.Clone();
                        optionClone.InitialiazeAchievement();
                        AvailableOptions.Add(optionClone);
                        if(Status == EventStatus.Pending)
                        {
                            // Restoring a pending event gives the clone just added the event's contexts.
                            optionClone.ActivationContexts = ActivationContexts;
                            optionClone.InitEffectsContext();
                        }
                    }
                }
            }
        }

        // A Pending status at this point means targets may still be deciding. Targets that already
        // have an entry in EmpiresChoices get no new mail.
        if (Status == EventStatus.Pending)
        {
            // notify the targets that have not chosen an option yet
            for (int i = 0; i < Targets.Count; i++)
            {
                if (!EmpiresChoices.ContainsKey(Targets[i]))
                {
                    SendActivationNotificationToEmpire(Targets[i]);
                }
            }
        }
    }

    #endregion

	#region ActivateRandomEvent

    public override void ActivateAchievement()
    {
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(gameService != null);

        // Both collections are cleared first so that a reactivation starts with no choices and a
        // newly computed target list.
        EmpiresChoices.Clear();
        Targets.Clear();

        if (RandomEventType == AchievementDatatableElement_RandomEvent.RandomEventTypes.GlobalEvent)
        {
            // targets are all current empires that are not AIPirates (AIPirates are in game empires)
            foreach (Empire empire in gameService.Game.Galaxy.Empires)
            {
                if (empire != null && !empire.IsEliminated)
                {
                    if (empire.AI != null && empire.AI is AI_Pirate)
                        continue;
                    Targets.Add(empire);
                }
            }
        }
        else
        {
            // A non-global event targets only its own Empire.
            Targets.Add(Empire);
        }

        // Activation happens last because the SendNotification method is the same for AchievementDatatableelement_Event and Achievementdatatableelement_InteractiveEvent
        base.ActivateAchievement();

        if (AvailableOptions.Count > 0)
        {
            // the event is Player interactive because it includes options the player can include so the status of the event have to be changed
            for(int i = 0; i < AvailableOptions.Count; i++)
            {
                // Every option receives the event's own ActivationContexts before
                // InitEffectsContext is called on it.
                AvailableOptions[i].ActivationContexts = ActivationContexts;
                AvailableOptions[i].InitEffectsContext();
            }

            // Set after base.ActivateAchievement, so it replaces whatever status the base left. An
            // event without options keeps the base status.
            Status = EventStatus.Pending;
        }
    }

    #endregion

    #region Execute

    /// <summary>
    /// Returning true keeps the event active. Returning false means it has ended.
    /// </summary>
    public override bool Execute()
    {
        if (Status == EventStatus.Pending)
        {
            // keep alive the active event so that the last turn effects applied to empire where option has been chosen by current empire
            return true;
        }

        // Counts event effects still InProgress, plus each target's chosen option whose Execute
        // returns true. For example, two effects with one still running, plus one of three choices
        // still running, gives 2, so the event stays alive.
        int remainingEffects = 0;

        if (Effects != null)
        {
            // Execute Event effects.
            for (var effectIndex = 0; effectIndex < Effects.Count; effectIndex++)
            {
                Effects[effectIndex].Execute(ElapsedTime);

                if (Effects[effectIndex].Status == AchievementEffect.EffectStatus.InProgress)
                {
                    remainingEffects++;
                }
            }
        }
        // may be some empires are still waiting so keep evaluate them at every turn
        if (AvailableOptions.Count > 0)
        {
            for (int i = 0; i < Targets.Count; i++)
            {
                // Each target must have an entry here by this point; EndTurnUpdate fills in
                // missing choices before the status leaves Pending.
                if (EmpiresChoices[Targets[i]].Execute())
                {
                    remainingEffects++;
                }
            }
        }

        // OnEventActivation runs only on a pass where ElapsedTime is 0, after the effects above
        // have executed for that pass.
        if (ElapsedTime == 0)
        {
            OnEventActivation();
        }


        // If all Event effetcs and Empire choice effects have been applied we mark the Event as finished so that the AchievementManager will remove it from the list of active events.

        if (remainingEffects == 0)
        {
            Status = EventStatus.Ended;
            return false;
        }
        
        return true;
    }
    
    #endregion

    #region Reset

   /// <summary>
   /// Choices are reset only if the status after base.Reset is InProgress and options exist. Each
   /// target is expected to have a choice by then.
   /// </summary>
   public override void Reset()
    {
        base.Reset();
        if(Status == EventStatus.InProgress && AvailableOptions.Count > 0)
        {
            for(int i = 0; i < Targets.Count; i++)
                EmpiresChoices[Targets[i]].Reset();
        }
    }

  #endregion

   #region EndTurnUpdate

    // when the empire - ie player- does the 1st empire.endturn -> ElapsedTime = 0)
    public override void EndTurnUpdate()
    {
        // On the first end turn of a Pending event, undecided targets get the default option. The
        // status then moves to InProgress, every choice is awakened, and the base update is
        // skipped for this call.
        if (ElapsedTime == 0 && Status == EventStatus.Pending)
        {
            // this is where we update our AI to make sure they will have a decision ready...
            for (int i = 0; i < Targets.Count; i++)
            {
                if (!EmpiresChoices.ContainsKey(Targets[i]))
                {
                    // This is 0 whenever options exist, so an undecided target gets the first
                    // option.
                    int optionIndex = GetDefaultOptionIndex();
                    SelectInteractiveEventOption(Targets[i], optionIndex);
                }
            }

            Status = EventStatus.InProgress;
                        foreach (var item in EmpiresChoices)
                        {
                            item.Value.Awake();
                        }
                        return;
        }
        // Outside that first Pending turn, the base update runs first and each chosen option is
        // updated after it.
        base.EndTurnUpdate();
        foreach (var item in EmpiresChoices)
        {
            item.Value.EndTurnUpdate();
        }
    }

    #endregion

    /// <summary>
    /// Preconditions: the empire has not chosen yet, and optionIndex lies in [0,
    /// AvailableOptions.Count). The chosen template is cloned, bound to the empire's index,
    /// activated, and given the current NextAchievementUID, which then goes up by one.
    /// Dictionary.Add throws if the empire already has an entry.
    /// </summary>
    public void SelectInteractiveEventOption(Empire empire, int optionIndex)
    {
        Diagnostics.Assert(!EmpiresChoices.ContainsKey(empire), "[AchievementDatatableelement_InteractiveEvent] SelectInteractiveOption: the empire " + empire.Index + " has already chosen a option for the event " + Name);
        AchievementDatatableElement_EventOption option = null;
        if( 0 <= optionIndex && optionIndex < AvailableOptions.Count)
            option = AvailableOptions[optionIndex];
        Diagnostics.Assert(option != null, "[AchievementDatatableelement_InteractiveEvent] SelectInteractiveOption: the option " + optionIndex + " is not referenced by the interactive event " + Name);
        // clone the choice
        AchievementDatatableElement_EventOption achievementDatatableElement_EventOption = (AchievementDatatableElement_EventOption)option.Clone();
        achievementDatatableElement_EventOption.EmpireIndex = empire.Index;
        achievementDatatableElement_EventOption.ActivateAchievement();

        // now assign a unique AchievementUID to the option clone because it will be sent to AchievementManager => GetEffectsApplyingToEmpire or update..
        achievementDatatableElement_EventOption.UID = AchievementManager.NextAchievementUID++;
        EmpiresChoices.Add(empire, achievementDatatableElement_EventOption);
    }

    /// <summary>
    /// An unknown alignment name leaves the type Undefined, which matches only an option typed
    /// Undefined. The first matching option wins, and with no match the default index is used. For
    /// example, "TraitAlignmentEvil" with options [Good, Evil] gives 1; with options [Good,
    /// Neutral] it gives 0.
    /// </summary>
    public int GetInteractiveEventOptionIndexByAlignment(StaticString alignmentName)
    {
        AchievementDatatableElement_EventOption.OptionType optionType = AchievementDatatableElement_EventOption.OptionType.Undefined;
        switch((string)alignmentName)
        {
            case "TraitAlignmentGood":
                optionType = AchievementDatatableElement_EventOption.OptionType.Good;
                break;
            case "TraitAlignmentNeutral":
                optionType = AchievementDatatableElement_EventOption.OptionType.Neutral;
                break;
            case "TraitAlignmentEvil":
                optionType = AchievementDatatableElement_EventOption.OptionType.Evil;
                break;
            default:
                break;
        }

        for(int i = 0; i < AvailableOptions.Count; i++)
        {
            if (AvailableOptions[i].Type == optionType)
                return i;
        }
        return GetDefaultOptionIndex();
    }

    /// <summary>
    /// Returns -1 when there are no options or the list is null, otherwise always 0.
    /// </summary>
    public int GetDefaultOptionIndex()
    {
        if (AvailableOptions == null || AvailableOptions.Count == 0)
            return -1;

        return 0;
    }
    
    /// <summary>
    /// The base effects come first, then each choice's effects for the target, in the dictionary's
    /// enumeration order.
    /// </summary>
    public override List<AchievementEffect> GetEffectsThatAreAppliedTo(Empire target, bool onlyEffectsInProgress = false)
    {
        List<AchievementEffect> activeEffects = base.GetEffectsThatAreAppliedTo(target, onlyEffectsInProgress);

        foreach (var empirechoice in EmpiresChoices)
            activeEffects.AddRange(empirechoice.Value.GetEffectsThatAreAppliedTo(target, onlyEffectsInProgress));

        return activeEffects;
    }

    /// <summary>
    /// Every target gets an Empire element with its Index. The InteractiveEventOption child is
    /// written only for targets that have chosen.
    /// </summary>
    public override void WriteXml(XmlWriter writer)
    {
        base.WriteXml(writer);
        // Don't save the empires choices if the event has been reset
        if (Status != EventStatus.Reset)
        {
            writer.WriteStartElement("EmpiresChoices");
            for (int i = 0; i < Targets.Count; i++ )
            {
                writer.WriteStartElement("Empire");
                writer.WriteAttributeString("Index", Targets[i].Index.ToString());
                if (EmpiresChoices.ContainsKey(Targets[i]))
                {
                    writer.WriteStartElement("InteractiveEventOption");
                        EmpiresChoices[Targets[i]].WriteXml(writer);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
    }
    /// <summary>
    /// Base content is read first. The EmpiresChoices element is optional, and when it is absent
    /// the event is left with no targets and no choices.
    /// </summary>
    protected override void ReadInnerXml(XmlReader reader)
    {
        base.ReadInnerXml(reader);

        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(gameService != null);
        Galaxy galaxy = gameService.Game.Galaxy;

        IAchievementElementDatatable datatable = _Datatables.GetDatatable<IAchievementElementDatatable>();
        Diagnostics.Assert(null != datatable);

        EmpiresChoices.Clear();
        Targets.Clear();
        // Reads the EmpiresChoices element when present; Targets are rebuilt from the saved indexes.
        if (!reader.IsStartElement("EmpiresChoices"))
            return;
        reader.ReadStartElement("EmpiresChoices");
        reader.MoveToContent();
        while (reader.NodeType == XmlNodeType.Element && reader.Name == "Empire")
        {
            string value = reader.GetAttribute("Index");
            if (!string.IsNullOrEmpty(value))
            {
                int empireIndex = -1;
                if (int.TryParse(value, out empireIndex))
                {
                    // The saved index is used directly on the loaded galaxy's empire list, so it
                    // must fall inside that list.
                    Empire empire = galaxy.Empires[empireIndex];
                    if (!reader.IsEmptyElement)
                    {
                        reader.ReadStartElement("Empire");
                        reader.MoveToContent();
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "InteractiveEventOption")
                        {
                            // The option name picks the template from the datatable. A clone of it
                            // then reads the saved state, so the datatable entry itself is never
                            // changed.
                            string optionName = reader.GetAttribute("Name");
                            if (!string.IsNullOrEmpty(optionName))
                            {
                                AchievementDatatableElement achievement = null;
                                // An unknown option name is logged and reading stops at once.
                                // Targets read before it are kept.
                                if (!datatable.TryGetValue(optionName, out achievement))
                                {
                                    Diagnostics.LogError("[AchievementDatatableElement_InteractiveEvent] ReadXml: unable to find the achievement " + optionName + " in the database.");
                                    return;
                                }
                                AchievementDatatableElement_EventOption eventOption = achievement as AchievementDatatableElement_EventOption;
                                if (eventOption != null)
                                {
                                    AchievementDatatableElement_EventOption eventOptionClone = (AchievementDatatableElement_EventOption)eventOption.Clone();
                                    eventOptionClone.ReadXml(reader);
                                    EmpiresChoices.Add(empire, eventOptionClone);
                                }
                            }
                        }
                        reader.ReadEndElement(); // empire node
                    }
                    else
                    {
                        // move to end element of EmpiresChoices
                        reader.ReadToNextSibling("Empire");
                    }

                    // The target is added whether or not a choice was read, to match WriteXml,
                    // which writes every target.
                    Targets.Add(empire);
                }
            }
        }
        // Consumes the closing EmpiresChoices tag.
        reader.ReadEndElement();
    }

    #endregion

    #region Protected methods

    /// <summary>
    /// The summary mail goes out only when the event has options. External targets are computed
    /// only for non-global events, first for the event and then for each choice.
    /// </summary>
    protected override void OnEventActivation()
    {
        if(AvailableOptions.Count > 0)
        {
            // Send mail to only real empire players
            SendSummaryNotification();
        }

        if (this.RandomEventType != RandomEventTypes.GlobalEvent)
          {
            ComputeEventExternalTargets();
            foreach (var item in EmpiresChoices)
            {
                item.Value.ComputeEventExternalTargets();
            }
          }
    }

    /// <summary>
    /// Each target is passed through the virtual SendActivationNotificationToEmpire, so a subclass
    /// override changes the mail for every target. The session service is only asserted here.
    /// </summary>
    public override void SendActivationNotification()
    {
        ISessionManagementService sessionManagementService = _Services.GetService<ISessionManagementService>();
        Diagnostics.Assert(null != sessionManagementService);

        for(int i = 0; i < Targets.Count; i++)
        {
            SendActivationNotificationToEmpire(Targets[i]);
        }

    }

    /// <summary>
    /// Only empires with both a player and a controller get mail. The empire is both sender and
    /// recipient, and the body is the event UID.
    /// </summary>
    protected virtual void SendActivationNotificationToEmpire(Empire empire)
    {
        if (empire.Player != null && empire.Player.PlayerController != null)
        {
            Mail mail = new Mail(empire.Index, empire.Index, "Event.RandomEvent", UID.ToString());
            empire.Player.PlayerController.Mailbox.Send(mail);
        }
    }

    // this notification is sent to player only at the beginning of the event
    protected virtual void SendSummaryNotification()
    {
        // Same filtering as the activation mail, with the "Event.RandomEventSummary" type.
        ISessionManagementService sessionManagementService = _Services.GetService<ISessionManagementService>();
        Diagnostics.Assert(null != sessionManagementService);

        for (int i = 0; i < Targets.Count; i++)
        {
            if (Targets[i].Player != null && Targets[i].Player.PlayerController != null)
            {
                Mail mail = new Mail(Targets[i].Index, Targets[i].Index, "Event.RandomEventSummary", UID.ToString());
                Targets[i].Player.PlayerController.Mailbox.Send(mail);
            }
        }
    }
    #endregion
}
