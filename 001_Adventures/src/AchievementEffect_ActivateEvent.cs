/*
 * Chooses one event from a weighted list, plus a turn delay for it, and asks the achievement
 * manager to activate that event for an empire when the effect is applied. InitialiazeEffect makes
 * both draws from one generator seeded with AchievementManager.Instance.RandomEventSeed: the event
 * index first, then the delay, so swapping the two calls changes which numbers each draw gets. The
 * choice is kept in SelectedEventIndex and SelectedDelay, which start at -1 and are written to and
 * read back from XML. Both BuildEffectDescription and DoApplyEffect do nothing unless that choice
 * is valid. Candidates whose datatable entry is tagged pirates-only are dropped when the game is
 * set to have no pirates.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;

[XmlType("ActivateEvent")]
public class AchievementEffect_ActivateEvent : AchievementEffect
{
    #region Class EventData
    /// <summary>
    /// One candidate event read from XML: the event name, its weight in the draw, a description
    /// format key, and a delay given either as one number or as a "min:max" range.
    /// </summary>
    public class EventData
    {
        #region Constructors
        public EventData()
        {
            DelayMin = 0;
            DelayMax = 0;
        }
        #endregion

        #region Non XML Serializable Properties
        /// <summary>
        /// Position of this entry in AvailableEvents, written by ComputeEventToSelect before each
        /// draw; it lands on the shared objects themselves, because the filtered list holds the
        /// same references.
        /// </summary>
        [XmlIgnore]
        public int Index { get; set; }
        [XmlIgnore]
        public int DelayMin { get; private set; }
        [XmlIgnore]
        public int DelayMax { get; private set; }
        #endregion

        #region XML Serializable Properties
        [XmlAttribute("Name")]
        public string EventName { get; set; }
        [XmlAttribute("RandWeight")]
        public int RandWeight { get; set; }
        [XmlAttribute("EffectDescription")]
        public string EffectDescription { get; set; }

        /// <summary>
        /// Round-trips the delay range: "4" sets both bounds to 4, and "2:5" sets DelayMin to 2 and
        /// DelayMax to 5. The getter writes a single number when the bounds are equal and "min:max"
        /// otherwise.
        /// </summary>
        [XmlAttribute("Delay")]
        public string XmlSerializableDelay
        {
            get
            {
                if(DelayMin == DelayMax)
                {
                    return DelayMax.ToString();
                }

                return string.Format("{0}:{1}", DelayMin, DelayMax);
            }
            set
            {
                // Empty pieces are dropped, so "2::5" still yields two entries and ":3" yields
                // one.
                string[] delaysStr = value.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                Diagnostics.Assert(delaysStr.Length >= 1 && delaysStr.Length < 3, 
                    "[AchievementEffect_ActivateEvent][EventData] XmlSerializableDelay: the given range (" + value + ") cannot be decoded.");

                // In both branches a piece that does not parse as an integer leaves its bound
                // unchanged, which is 0 after construction.
                if (delaysStr.Length == 1)
                {
                    int value1 = 0;
                    if (int.TryParse(delaysStr[0], out value1))
                    {
                        DelayMin = value1;
                        DelayMax = value1;
                    }
                }
                else
                {
                    int value1 = 0;
                    int value2 = 0;
                    if (int.TryParse(delaysStr[0], out value1))
                    {
                        DelayMin = value1;
                    }
                    if (int.TryParse(delaysStr[1], out value2))
                    {
                        DelayMax = value2;
                    }

                    Diagnostics.Assert(DelayMin <= DelayMax, "[AchievementEffect_ActivateEvent][EventData] XmlSerializableDelay: the bound max must be higher (or equal) than the bound min.");
                }
            }
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Draws within the inclusive range: for 2:5, Next(2, 6) returns 2, 3, 4 or 5, because the
        /// upper argument of Next is exclusive. A fixed delay makes no draw and leaves the
        /// generator untouched.
        /// </summary>
        public int ComputeRandomDelay(System.Random random)
        {
            if (DelayMax == DelayMin)
            {
                return DelayMin;
            }
            else 
            {
                return random.Next(DelayMin, DelayMax + 1);
            }
        }
        #endregion
    }
    #endregion

    #region Constructors
    /// <summary>
    /// -1 in both fields means no choice has been made yet; the validity checks in the description
    /// and apply methods treat it as nothing to show or do.
    /// </summary>
    public AchievementEffect_ActivateEvent() : base ()
    {
        SelectedEventIndex = -1;
        SelectedDelay = -1;
    }
    #endregion
    #region XML Serializable Properties

    /// <summary>
    /// Each &lt;Event&gt; child element becomes one EventData, and the array order defines the
    /// indexes stored in SelectedEventIndex.
    /// </summary>
    [XmlElement(Type = typeof(EventData), ElementName = "Event")]
    public EventData[] AvailableEvents { get; set; }

    #endregion

    #region Non XML Serializable Properties
    [XmlIgnore]
    public int SelectedEventIndex { get; set; }
    [XmlIgnore]
    public int SelectedDelay { get; set; }
    #endregion

    #region Overrides
    /// <summary>
    /// Makes both choices here. The description and apply methods only read them and never draw on
    /// their own.
    /// </summary>
    public override void InitialiazeEffect()
    {
        base.InitialiazeEffect();

        //Select the delay and event to use
        System.Random random = new System.Random(AchievementManager.Instance.RandomEventSeed);
        ComputeEventToSelect(random);
        ComputeDelayToSelect(random);
    }

    /// <summary>
    /// Returns an empty string until a valid event and a non-negative delay are chosen, or when the
    /// event has no description key. Otherwise it localizes the key, fills $Delay with the chosen
    /// turns and fills $EventName with the localized name of the matching datatable element. If the
    /// event name is not in the datatable, $EventName stays in the text.
    /// </summary>
    public override string BuildEffectDescription()
    {
        string description = string.Empty;
        if (IsSelectedEventIndexValid() && SelectedDelay >= 0)
        {
            int index = SelectedEventIndex;
            string descFormat = AvailableEvents[index].EffectDescription;
            if (!string.IsNullOrEmpty(descFormat))
            {
                description = AGEcontrol.Localiser.LocalizeString(descFormat);
                description = description.Replace("$Delay", SelectedDelay.ToString());

                IAchievementElementDatatable datatable = _Datatables.GetDatatable<IAchievementElementDatatable>();
                Diagnostics.Assert(null != datatable);

                AchievementDatatableElement element = null;
                if (datatable.TryGetValue(AvailableEvents[index].EventName, out element))
                {
                    description = description.Replace("$EventName", AGEcontrol.Localiser.LocalizeString((string)element.Name));
                }
            }
        }
        return description;
    }

    /// <summary>
    /// Duration text appears only for an effect lasting more than one turn that repeats at a
    /// positive interval; otherwise an empty string is returned.
    /// </summary>
    public override string BuildEffectDurationDescription()
    {
        if (Duration > 1 && TurnsBetweenExecutions > 0)
        {
            return base.BuildEffectDurationDescription();
        }

        return string.Empty;
    }

    /// <summary>
    /// Restores the choice saved by WriteXml. A missing or empty attribute keeps the constructor's
    /// -1, and a non-numeric one makes int.Parse throw.
    /// </summary>
    public override void ReadXml(System.Xml.XmlReader reader)
    {
        base.ReadXml(reader);

        string content = reader.GetAttribute("SelectedEventIndex");
        if (!string.IsNullOrEmpty(content))
        {
            SelectedEventIndex = int.Parse(content);
        }
        content = reader.GetAttribute("SelectedDelay");
        if (!string.IsNullOrEmpty(content))
        {
            SelectedDelay = int.Parse(content);
        }
    }

    /// <summary>
    /// Saves the drawn choice next to the base data, so a reloaded effect applies the same event
    /// and delay without a new draw.
    /// </summary>
    public override void WriteXml(System.Xml.XmlWriter writer)
    {
        base.WriteXml(writer);
        writer.WriteAttributeString("SelectedEventIndex", SelectedEventIndex.ToString());
        writer.WriteAttributeString("SelectedDelay", SelectedDelay.ToString());
    }

    /// <summary>
    /// Past the base call, an eliminated empire or an invalid choice ends here. Otherwise the
    /// chosen event name, the delay in turns and this effect's activation contexts go to the
    /// achievement manager.
    /// </summary>
    protected override void DoApplyEffect(Empire target)
    {
        base.DoApplyEffect(target);
        if (target.IsEliminated)
        {
            return;
        }

        if (IsSelectedEventIndexValid() && SelectedDelay >= 0)
        {
            int index = SelectedEventIndex;
            string eventName = AvailableEvents[index].EventName;
            AchievementManager.Instance.ActivateAchievementForEmpire(eventName, target, SelectedDelay, this.ActivationContexts);
        }
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Fills SelectedEventIndex by a weighted draw over AvailableEvents. It leaves the index
    /// unchanged and logs a warning when every candidate is filtered out.
    /// </summary>
    private void ComputeEventToSelect(System.Random random)
    {
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(gameService != null);

        IAchievementElementDatatable datatable = _Datatables.GetDatatable<IAchievementElementDatatable>();
        Diagnostics.Assert(null != datatable);


        // True unless the game's pirate difficulty is the no-pirates setting; pirate-only events
        // are kept only when it is true.
        bool PiratesGameSetting = !(gameService.GameInfo.GameSettings.PiratesDifficulty == "PiratesDifficultyNoPirates");

        // Copy the list of available events to select one, and remove those not able to be triggered in the current game conditions
        List<EventData> availableEventsCopy = new List<EventData>(AvailableEvents);
        int totalWeights = 0;
        // Walking backwards lets RemoveAt drop entries without shifting the ones still to visit,
        // so iEvent still equals the position in AvailableEvents when Index is written. An event
        // whose name is missing from the datatable stays in the copy but adds nothing to
        // totalWeights.
        for (int iEvent = availableEventsCopy.Count - 1; iEvent >= 0; iEvent--)
        {
            //Initialized the index property and compute the total weight
            availableEventsCopy[iEvent].Index = iEvent;

            //Check if the event data can be applied to the current game
            AchievementDatatableElement currentAchievement = null;
            if (datatable.TryGetValue(availableEventsCopy[iEvent].EventName, out currentAchievement))
            {
                if (!PiratesGameSetting && currentAchievement.HasTag(AchievementDatatableElement.Tag_WithPiratesOnly))
                {
                    availableEventsCopy.RemoveAt(iEvent);
                }
                else
                {
                    totalWeights += availableEventsCopy[iEvent].RandWeight;
                }
            }
        }

        if (availableEventsCopy.Count > 0)
        {
            // With a single remaining event no draw is made and the first entry of the filtered
            // copy is taken.
            int selectedEvent = availableEventsCopy[0].Index;
            if (availableEventsCopy.Count > 1)
            {
                // Example with weights 3, 1 and 6: the total is 10 and the target falls between 0
                // and 9. The running sums are 3, 4 and 10, so a target of 0 to 2 picks the first
                // event, 3 picks the second and 4 to 9 pick the third.
                int targetWeight = random.Next(0, totalWeights);
                int cumulatedWeight = 0;

                // Select the event for which the cumulated value is higher than the target one.
                for (int iEvent = 0; iEvent < availableEventsCopy.Count; iEvent++)
                {
                    cumulatedWeight += availableEventsCopy[iEvent].RandWeight;
                    // If totalWeights is 0, Next returns 0 and no event satisfies the test, so
                    // the first remaining event stays selected.
                    if (targetWeight < cumulatedWeight)
                    {
                        selectedEvent = availableEventsCopy[iEvent].Index;
                        break;
                    }
                }
            }

            //Set the selected event
            SelectedEventIndex = selectedEvent;
        }
        else
        {
            Diagnostics.LogWarning("[AchievementEffect_ActivateEvent] ComputeEventToSelect: no valid events were found. Please check the corresponding xml file and the tags of the events to activate");
        }
    }

    /// <summary>
    /// Sets SelectedDelay from the chosen event's range, and only when an event was chosen;
    /// otherwise it stays -1 and applying the effect does nothing.
    /// </summary>
    private void ComputeDelayToSelect(System.Random random)
    {
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(gameService != null);

        // Select the time at which the effect will be launched
        if (IsSelectedEventIndexValid())
        {
            int index = SelectedEventIndex;
            string eventName = AvailableEvents[index].EventName;

            // Select a random delay for the achievement to trigger
            int delay = AvailableEvents[index].ComputeRandomDelay(random);

            // Update the delay according to the game setting factor
            if (delay != 0)
            {
                // The delay is scaled by the registry coefficient (1 when unset) and rounded up: a
                // delay of 3 with a coefficient of 1.5 gives 4.5 and then 5. A zero delay skips
                // the scaling and stays 0.
                delay = Mathf.CeilToInt(delay * gameService.GameInfo.Registry.GetValue("/Game/RandomEventFactors/EventDurationCoef", 1.0f));
            }

            SelectedDelay = delay;

        }
    }

    /// <summary>
    /// True only when SelectedEventIndex points inside AvailableEvents; the -1 set at construction
    /// fails this check.
    /// </summary>
    private bool IsSelectedEventIndexValid()
    {
        if (SelectedEventIndex >= 0 && SelectedEventIndex < AvailableEvents.Length)
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    #endregion

}
