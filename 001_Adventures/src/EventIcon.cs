/*
 * Drives one event notification icon. It fades and slides in, plays a sound chosen by the Subject
 * of its Message, and reports activation or right-click removal to an owner object through
 * SendMessage. Init must run first: it stores the owner and method names, initialises both
 * modifiers and fetches the sound service that FadeIn asserts. The position modifier moves the
 * icon horizontally in FadeIn and FadeOut and vertically in InitShift, ShiftUp and ShiftDown.
 * Update hides the icon once Removed is set and the alpha animation completes.
 */
using UnityEngine;

public class EventIcon : MonoBehaviour
{
    public AGEcontrol AGEcontrol;
    public AGEcontrolToggle ActivateToggle;

    public AGEcontrolSector LeftPowerGauge;
    public AGEcontrolSector RightPowerGauge;

    public AGEcontrol CaptionGroup;
    public AGEcontrolSector CaptionGauge;
    public AGEmodifierSector CaptionGaugeModifier;
    public AGEcontrol CaptionLabel;
    public AGEcontrol CaptionIcon;

    public AGEmodifierAlpha AlphaModifier;
    public AGEmodifierPosition PositionModifier;

    public bool Removed; // Set to True when the alpha modifier has completed its ReverseAnimation

    /// <summary>
    /// Sound events played by FadeIn; defaultSoundEvent covers unmatched subjects and construction
    /// completions where no empty queue was found.
    /// </summary>
    private readonly StaticString researchSoundEvent = (StaticString)"GUI/Events/GUI_Research_01";
    private readonly StaticString constructionListEmptySoundEvent= (StaticString)"GUI/Events/GUI_ConstructionListEmpty_01";
    private readonly StaticString wonderConstructionDoneSoundEvent = (StaticString)"GUI/Events/GUI_Achievement_01";
    private readonly StaticString gameEventSoundEvent = (StaticString)"GUI/Events/GUI_Achievement_02";
    private readonly StaticString heroLvlUpSoundEvent = (StaticString)"GUI/Events/GUI_HeroLvlUp_01";
    private readonly StaticString heroInjuredSoundEvent = (StaticString)"GUI/Events/GUI_HeroInjured_01";
    private readonly StaticString defaultSoundEvent = (StaticString)"GUI/Events/GUI_Event_01";
    private readonly StaticString battleIncomingSoundEvent = (StaticString)"GUI/Events/GUI_Battle_Incoming";
    private readonly StaticString battleStartSoundEvent = (StaticString)"GUI/Events/GUI_Battle_Start";
    private readonly StaticString battleEndSoundEvent = (StaticString)"GUI/Events/GUI_Battle_End";
    private readonly StaticString invasionStartSoundEvent = (StaticString)"GUI/Events/GUI_Invasion_01";
    private readonly StaticString contractProposalSoundEvent = (StaticString)"GUI/Events/GUI_ContractProposal_01";
    private readonly StaticString contractAcceptedSoundEvent = (StaticString)"GUI/Events/GUI_ContractAccepted_01";
    private readonly StaticString contractBrokenSoundEvent = (StaticString)"GUI/Events/GUI_ContractBroken_01";
    private readonly StaticString contractRefusedSoundEvent = (StaticString)"GUI/Events/GUI_ContractRefused_01";
    private readonly StaticString eventAllianceSoundEvent = (StaticString)"GUI/Events/GUI_EventAlliance_01";
    private readonly StaticString warSoundEvent = (StaticString)"GUI/Events/GUI_War_01";
    private readonly StaticString leaveAllianceSoundEvent = (StaticString)"GUI/Events/GUI_LeaveAlliance_01";
    private readonly StaticString peaceSoundEvent = (StaticString)"GUI/Events/GUI_Peace_01";
    private readonly StaticString firstContactSoundEvent = (StaticString)"GUI/Events/GUI_NationDiscovered_01";
                     
    private ISoundService soundService;

    /// <summary>
    /// When Data holds an Encounter, HandleMessage matches incoming message bodies against its ID.
    /// </summary>
    public object Data { get; set; }
    public int InternalState { get; set; }

    public EventPanel EventPanel { get; set; }
    public Mail Message { get; set; }

    private GameObject behaviourObject;
    private string activateMethod;
    private string closeMethod;

    public int Rank { get; set; }

    /// <summary>
    /// Stores the owner and method names used by OnActivateIconCB and Update, resets both modifiers
    /// and clears Removed so Update does not hide the icon.
    /// </summary>
    public void Init(GameObject behaviourObject, string activateMethod, string closeMethod)
    {
        this.behaviourObject = behaviourObject;
        this.activateMethod = activateMethod;
        this.closeMethod = closeMethod;

        AlphaModifier.Init();
        PositionModifier.Init();

        Removed = false;

        // Load Sound Service
        soundService = _Services.GetService<ISoundService>();
    }

    /// <summary>
    /// The tooltip key is 'Event:' plus text, anchored to this icon and popping up on its right.
    /// </summary>
    public void ConfigureTooltip(string text)
    {
        this.AGEcontrol.Tooltip = "Event:" + text;
        this.AGEcontrol.TooltipAnchor = this.AGEcontrol;
        this.AGEcontrol.TooltipAnchorMode = AGEtooltipAnchorMode.PopupOnRight;
    }

    /// <summary>
    /// Starts the alpha and horizontal slide animations after delay, then picks a sound from
    /// Message.Subject. Message must be set first, and Init must have run for the sound service
    /// assert to hold.
    /// </summary>
    public void FadeIn(float delay)
    {
        AlphaModifier.StartDelay = delay;
        AlphaModifier.StartAnimation();

        PositionModifier.AnimateX = true;
        PositionModifier.AnimateY = false;
        PositionModifier.StartDelay = delay;
        PositionModifier.StartAnimation();

        Diagnostics.Assert(null != soundService);

        // Play sound
        switch (Message.Subject)
        {
            case "Event.ResearchComplete":
                soundService.Play2DSound(researchSoundEvent);
                break;

			case "Event.HeroLevelUp":
                soundService.Play2DSound(heroLvlUpSoundEvent);
                break;

			case "Event.HeroInjured":
                soundService.Play2DSound(heroInjuredSoundEvent);
                break;

            // Encounter Event
            case "Encounter.Mode":
            case "Encounter.Start":
                soundService.Play2DSound(battleIncomingSoundEvent);
                break;

            case "Encounter.Ignition":
                soundService.Play2DSound(battleStartSoundEvent);
                break;

            case "Encounter.Report":
                soundService.Play2DSound(battleEndSoundEvent);
                break;

            case "Encounter.Cancel":
                // No sound
                break;

            // Diplomacy
            case "Event.ContractProposal":
                soundService.Play2DSound(contractProposalSoundEvent);
                break;

            case "Event.ContractAccepted":
                // filter sound (we play: ceasefire, war, alliance, defaultcontract) default
                bool containsDeclareWar = false;
                bool containsCeaseFire = false;
                bool containsPeace = false;
                bool containsJoinAlliance = false;
                // Contracts are split by newline and terms by ';', and a term's name is its first
                // ','-separated field. For example, 'A,1;B\nC' checks A, B and C. A match anywhere
                // sets its flag.
                string[] contracts = Message.Body.Split('\n');
                for (int i = 0; i < contracts.Length; i++)
                {
                    string[] contract = contracts[i].Split(';');
                    for (int j = 0; j < contract.Length; j++)
                    {
                        string[] termEntry = contract[j].Split(',');
                        containsDeclareWar = containsDeclareWar || Term.DeclareWarTerm == termEntry[0];
                        containsCeaseFire = containsCeaseFire || Term.CeaseFireTerm == termEntry[0];
                        containsPeace = containsPeace || Term.PeaceTerm == termEntry[0];
                        containsJoinAlliance = containsJoinAlliance || Term.CreateAllianceTerm == termEntry[0];
                        containsJoinAlliance = containsJoinAlliance || Term.InviteToAllianceTerm == termEntry[0];
                    }
                }

                // Priority order: a war declaration, then peace or ceasefire, then alliance
                // creation or invitation, else the generic accepted sound.
                if (containsDeclareWar)
                {
                    // more specific sound.
                }
                else if (containsPeace || containsCeaseFire)
                {
                    soundService.Play2DSound(peaceSoundEvent);
                }
                else if (containsJoinAlliance)
                {
                    soundService.Play2DSound(eventAllianceSoundEvent);
                }
                else
                {
                    soundService.Play2DSound(contractAcceptedSoundEvent);
                }
                break;

            case "Event.ContractBroken":
                soundService.Play2DSound(contractBrokenSoundEvent);
                break;

            case "Event.ContractRefused":
                soundService.Play2DSound(contractRefusedSoundEvent);
                break;

            case "Event.DeclareWar":
                soundService.Play2DSound(warSoundEvent);
                break;

            case "Event.LeaveAlliance":
                soundService.Play2DSound(leaveAllianceSoundEvent);
                break;

            case "Event.ConstructionComplete":
                // Distinguish wonder/building completion from all
                bool anyStarSystemEmptySpaceLeft = false;
                // Entries are split by Mail.ThreadSeparator and fields by ','. The first field is
                // the building name and the second field is parsed as a star system index. Each
                // victory building entry plays the wonder sound, on top of the final empty-list or
                // default sound.
                string[] constructionNames = Message.Body.Split(Mail.ThreadSeparator);
                IGameService gameService = _Services.GetService<IGameService>();
                for (int i = 0; i < constructionNames.Length; i++)
                {
                    string[] construction = constructionNames[i].Split(',');
                    if (construction[0] == "StarSystemImprovementBuildingVictory")
                    {
                        soundService.Play2DSound(wonderConstructionDoneSoundEvent);
                    }
                    int starSystemIndex;
                    if (false == anyStarSystemEmptySpaceLeft &&
                        int.TryParse(construction[1], out starSystemIndex))
                    {
                        // Star systems are checked until one with an owning empire has an empty
                        // construction queue. After that the flag skips further lookups and the
                        // empty-list sound replaces the default.
                        StarSystem starSystem = gameService.Game.Galaxy.StarSystems[starSystemIndex];
                        if (null != starSystem.Empire)
                        {
                            ConstructionQueue cq = starSystem.Empire.DepartmentOfIndustry.GetConstructionQueueByStarSystem(starSystem);
                            anyStarSystemEmptySpaceLeft |= cq.Length == 0;
                        }
                    }
                }

                if (anyStarSystemEmptySpaceLeft)
                {
                    soundService.Play2DSound(constructionListEmptySoundEvent);
                }
                else
                {
                    soundService.Play2DSound(defaultSoundEvent);
                }
                break;

            case "Event.WarningInvasionStarted":
                soundService.Play2DSound(invasionStartSoundEvent);
                break;

            case "Event.FirstContact":
				soundService.Play2DSound(firstContactSoundEvent);
                break;

            case "Event.NarrativeEvent":
                soundService.Play2DSound(gameEventSoundEvent);
                break;

            default:
                soundService.Play2DSound(defaultSoundEvent);
                break;
        }

    }

    /// <summary>
    /// Runs the alpha and horizontal slide animations in reverse after delay, without playing a
    /// sound.
    /// </summary>
    public void FadeOut(float delay)
    {
        AlphaModifier.ReverseStartDelay = delay;
        AlphaModifier.StartAnimationReverse();

        PositionModifier.AnimateX = true;
        PositionModifier.AnimateY = false;
        PositionModifier.ReverseStartDelay = delay;
        PositionModifier.StartAnimationReverse();
    }

    /// <summary>
    /// Returns true when Data is an Encounter and the first ';' field of the body equals its ID.
    /// For example, body '7;1;0;X' matches encounter ID '7'. Any other Data, or an exception while
    /// checking, gives false, and exceptions are logged rather than rethrown.
    /// </summary>
    public bool HandleMessage(Mail message)
    {
        try
        {
            if ((null != Data) &&
                (Data is Encounter))
            {
                string[] battleData = message.Body.Split(';');
                if (battleData[0] == (Data as Encounter).ID)
                {
                    return true;
                }
            }
        }
        catch (System.Exception e)
        {
            Diagnostics.LogError("[EventIcon] HandleMessage: exception caught.", e.ToString());
        }

        return false;
    }

    /// <summary>
    /// Switches the position modifier to vertical mode with start and end both at the current y, so
    /// the animation begins with no movement until ShiftUp or ShiftDown changes EndY.
    /// </summary>
    public void InitShift()
    {
        PositionModifier.AnimateX = false;
        PositionModifier.AnimateY = true;
        PositionModifier.StartY = this.AGEcontrol.GetPrivatePosition().y;
        PositionModifier.EndY = this.AGEcontrol.GetPrivatePosition().y;
        PositionModifier.StartDelay = 0;
        PositionModifier.StartAnimation();
    }

    public void ShiftUp()
    {
        // Each call moves the target y by one icon height and calls accumulate. For example, two
        // ShiftUp calls and one ShiftDown leave EndY one height below its start value.
        PositionModifier.EndY -= this.AGEcontrol.Position.height;
    }

    public void ShiftDown()
    {
        PositionModifier.EndY += this.AGEcontrol.Position.height;
    }

    public void Select(bool state)
    {
        ActivateToggle.State = state;
    }

    /// <summary>
    /// Calls the owner's activate method with this icon's GameObject. RequireReceiver makes Unity
    /// log an error if nothing on the owner has that method.
    /// </summary>
    public void OnActivateIconCB()
    {
        behaviourObject.SendMessage(activateMethod, this.gameObject, SendMessageOptions.RequireReceiver);
    }

    /// <summary>
    /// Only a visible icon is processed. A removed icon is hidden once its alpha animation is
    /// complete; otherwise a finished position animation is reset.
    /// </summary>
    public void Update()
    {
        if (this.AGEcontrol.Visible)
        {
            if (Removed)
            {
                if (AlphaModifier.IsComplete())
                {
                    this.AGEcontrol.Visible = false;
                }
            }
            else
            {
                if (PositionModifier.IsStarted() && PositionModifier.IsComplete())
                {
                    PositionModifier.Reset();
                }
            }

            // Detect a Right-Click to remove the Event Icon
            if (Input.GetMouseButtonDown(1))
            {
                // Input.mousePosition measures y from the bottom of the screen, so y is flipped to
                // measure from the top before testing against the icon's global rect.
                Vector2 mousePosition = Input.mousePosition;
                mousePosition.y = Screen.height - mousePosition.y;
                Rect globalPos = new Rect();
                this.AGEcontrol.ComputeGlobalPosition(out globalPos);

                if (globalPos.Contains(mousePosition))
                {
                    // A right-click inside the icon asks the owner to close it through
                    // closeMethod.
                    behaviourObject.SendMessage(closeMethod, this.gameObject, SendMessageOptions.RequireReceiver);
                }
            }
        }
    }
}
