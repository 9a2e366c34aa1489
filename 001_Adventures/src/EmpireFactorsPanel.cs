/*
 * Shows the local player's empire modifiers next to a list of the random events currently
 * affecting that empire. LoadGame must run before Show, because it attaches the EffectMapper and
 * reads the speed and difficulty factors for the current game. Show subscribes to the empire's
 * PropertiesRefreshed event, and Hide unsubscribes. The event only sets needRefresh, and Update
 * then rebuilds the panel at most once per frame. Refresh first fills the effect table, then
 * RefreshAppliedEvents gathers the in-progress events, lays out one row per event, and widens or
 * narrows the panel to match.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Cyrotor;

public class EmpireFactorsPanel : _ModalPanel
{
    public AGEcontrol ContentPanel;

    public AGEcontrol EmpireFactorsContentPanel;

    public AGEcontrol RandomEventsContentPanel;

    public AGEcontrol EmpireFactorsTable;

    public AGEcontrolScrollView EmpireFactorsTableSW;

    public Transform EffectPrefab;

    public AGEcontrol EventsTable;

    public AGEcontrolScrollView EventsTableSW;

    public Transform EventEffectsPrefab;

    private EffectMapper effectMapper;

    private GameSpeedFactor gameSpeed;

    private GameDifficultyFactor gameDifficulty;

    private IDatatable<SimulationObjectDescriptor> descriptorDatatable;

    private bool needRefresh;

    /// <summary>
    /// Maps each event that targets the local empire, or every empire, to its effects on the local
    /// empire. FillAppliedEffectsLists rebuilds it on each refresh.
    /// </summary>
    private Dictionary<AchievementDatatableElement_Event, List<AchievementEffect>> appliedEffectsByEvents;

    /// <summary>
    /// Effects on the local empire from events owned by other empires. They share one row, which
    /// gets a null event.
    /// </summary>
    private List<AchievementEffect> appliedExternalEffects;

    public Empire CurrentEmpire
    {
        get;
        private set;
    }

    public EmpireFactorsPanel()
    {
    }

    public override void Load()
    {
        base.Load();
    }

    public override void LoadGame()
    {
        base.LoadGame();
        // The EffectMapper must sit on the same GameObject as this panel. Init binds it to
        // EmpireFactorsTable, which receives one EffectPrefab copy per effect.
        this.effectMapper = base.GetComponent<EffectMapper>();
        this.effectMapper.Init(this.EmpireFactorsTable, this.EffectPrefab, base.name, false);
        IGameService service = _Services.GetService<IGameService>();
        Diagnostics.Assert(!(service == null));
        IDatatable<GameDifficultyFactor> difficultyDatatable = _Datatables.GetDatatable<IDatatable<GameDifficultyFactor>>();
        Diagnostics.Assert(!(difficultyDatatable == null));
        IDatatable<GameSpeedFactor> speedDatatable = _Datatables.GetDatatable<IDatatable<GameSpeedFactor>>();
        Diagnostics.Assert(!(speedDatatable == null));
        // Speed and difficulty are looked up once per loaded game, from the keys in the game info.
        this.gameSpeed = speedDatatable.GetValue(service.GameInfo.GameSpeed);
        this.gameDifficulty = difficultyDatatable.GetValue(service.GameInfo.GameDifficulty);
        this.descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
        Diagnostics.Assert(!(this.descriptorDatatable == null));
        // Created here so later refreshes can clear and refill the same collections.
        this.appliedEffectsByEvents = new Dictionary<AchievementDatatableElement_Event, List<AchievementEffect>>();
        this.appliedExternalEffects = new List<AchievementEffect>();
    }

    public override void Show(params object[] parameters)
    {
        // The caller's parameters are ignored, and the panel always shows the local player's
        // empire.
        base.Show(new object[0]);
        ISessionService service = _Services.GetService<ISessionService>();
        this.CurrentEmpire = service.LocalPlayer.Empire;
        Diagnostics.Assert(!(this.CurrentEmpire == null));
        // Lets simulation changes mark the panel dirty while it is open.
        this.CurrentEmpire.PropertiesRefreshed += new SimulationObjectWrapper.PropertiesRefreshedEventHandler(this.CurrentEmpire_PropertiesRefreshed);
        this.EventsTableSW.ResetUp();
        this.Refresh();
    }

    public override void Hide(bool instant)
    {
        base.Hide(instant);
        if (this.CurrentEmpire != null)
        {
            // Removal works with a new delegate instance because C# delegates compare equal when
            // their target and method match.
            this.CurrentEmpire.PropertiesRefreshed -= new SimulationObjectWrapper.PropertiesRefreshedEventHandler(this.CurrentEmpire_PropertiesRefreshed);
            this.CurrentEmpire = null;
        }
    }

    public void Refresh()
    {
        // Rebuilds the whole list from scratch. Effects come from the empire's descending
        // providers, then from each game-speed descriptor, then from each game-difficulty
        // descriptor, and are sorted once at the end.
        this.effectMapper.ResetEffects();
        for (int i = 0; i < this.CurrentEmpire.SimulationObject.DescendingProviders.Count; i++)
        {
            this.effectMapper.GenerateEffect(this.CurrentEmpire.SimulationObject, this.CurrentEmpire.SimulationObject.DescendingProviders[i]);
        }
        for (int j = 0; j < this.gameSpeed.Descriptors.Length; j++)
        {
            // The factor stores descriptor names, which are resolved through the descriptor
            // datatable before mapping.
            SimulationObjectDescriptor speedDescriptor = this.descriptorDatatable.GetValue(this.gameSpeed.Descriptors[j]);
            this.effectMapper.GenerateEffect(speedDescriptor, this.CurrentEmpire.SimulationObject, true, true, false, false);
        }
        for (int k = 0; k < this.gameDifficulty.Descriptors.Length; k++)
        {
            SimulationObjectDescriptor difficultyDescriptor = this.descriptorDatatable.GetValue(this.gameDifficulty.Descriptors[k]);
            this.effectMapper.GenerateEffect(difficultyDescriptor, this.CurrentEmpire.SimulationObject, true, true, false, false);
        }
        this.effectMapper.SortEffects();
        this.RefreshAppliedEvents();
        // Cleared last, so a property change raised during this rebuild is still picked up on the
        // next Update.
        this.needRefresh = false;
    }

    public void OnCloseCB(GameObject obj)
    {
        this.Hide(false);
    }

    protected override void Update()
    {
        base.Update();
        // Several PropertiesRefreshed events within one frame cause only one rebuild.
        if (this.needRefresh)
        {
            this.Refresh();
        }
    }

    private void CurrentEmpire_PropertiesRefreshed(object sender)
    {
        // Only sets the flag; the actual work is deferred to Update.
        this.needRefresh = true;
    }

    private void RefreshAppliedEvents()
    {
        this.FillAppliedEffectsLists();
        // With no event effects, the events column is hidden and the container shrinks to the
        // factors column alone.
        if (this.appliedEffectsByEvents.Count == 0 && this.appliedExternalEffects.Count == 0)
        {
            this.RandomEventsContentPanel.Visible = false;
            this.ContentPanel.Position.width = this.EmpireFactorsContentPanel.Position.width;
            return;
        }
        this.RandomEventsContentPanel.Visible = true;
        // The container spans both columns plus a 28-unit gap. For example, 400 plus 300 gives a
        // width of 728.
        this.ContentPanel.Position.width = this.EmpireFactorsContentPanel.Position.width + this.RandomEventsContentPanel.Position.width + 28f;
        // One row per event, plus one shared row when any external effects exist. For example,
        // three events plus external effects give four rows.
        int rowCount = this.appliedEffectsByEvents.Keys.Count + ((this.appliedExternalEffects.Count <= 0) ? 0 : 1);
        // Row controls are only ever added, never destroyed. Rows beyond the count needed are
        // hidden at the end.
        if (this.EventsTable.GetChildrenControls().Count < rowCount)
        {
            for (int i = this.EventsTable.GetChildrenControls().Count; i < rowCount; i++)
            {
                Transform transform = UnityEngine.Object.Instantiate(this.EventEffectsPrefab) as Transform;
                if (transform != null)
                {
                    transform.parent = this.EventsTable.transform;
                    // Names follow the child index, so a new row gets "Event" followed by its
                    // position in the table.
                    transform.name = "Event" + i;
                    transform.GetComponent<AGEcontrol>().Init();
                    transform.GetComponent<EventEffectsItem>().Init();
                }
            }
        }
        // Rows stack from the top with 4 units after each one. For example, heights of 50 and 60
        // give y positions 0 and 54 and a table height of 118.
        int j = 0;
        float rowY = 0f;
        this.EventsTable.Position.height = 0f;
        foreach (KeyValuePair<AchievementDatatableElement_Event, List<AchievementEffect>> current in this.appliedEffectsByEvents)
        {
            EventEffectsItem component = this.EventsTable.GetChildrenControls()[j].GetComponent<EventEffectsItem>();
            component.AGEcontrol.Visible = true;
            component.SetContent(current.Key, current.Value);
            j++;
            component.AGEcontrol.Position.y = rowY;
            rowY += component.PositionHeight + 4f;
            this.EventsTable.Position.height = this.EventsTable.Position.height + (component.PositionHeight + 4f);
        }
        // The external row always comes after all event rows and is passed a null event.
        if (this.appliedExternalEffects.Count > 0)
        {
            EventEffectsItem component = this.EventsTable.GetChildrenControls()[j].GetComponent<EventEffectsItem>();
            this.EventsTable.GetChildrenControls()[j].GetComponent<AGEcontrol>().Visible = true;
            component.SetContent(null, this.appliedExternalEffects);
            j++;
            component.AGEcontrol.Position.y = rowY;
            rowY += component.PositionHeight + 4f;
            this.EventsTable.Position.height = this.EventsTable.Position.height + (component.PositionHeight + 4f);
        }
        // Hides the rows left over from a previous refresh that showed more events.
        for (; j < this.EventsTable.GetChildrenControls().Count; j++)
        {
            this.EventsTable.GetChildrenControls()[j].GetComponent<AGEcontrol>().Visible = false;
        }
    }

    private void FillAppliedEffectsLists()
    {
        // Without an achievement manager the method returns before clearing, so both collections
        // keep their previous content. They are empty after LoadGame.
        if (AchievementManager.Instance == null)
        {
            return;
        }
        this.appliedEffectsByEvents.Clear();
        this.appliedExternalEffects.Clear();
        var currentAchievements = AchievementManager.Instance.CurrentAchievements;
        // Shifts the container's anchor left by half its width, for example -400 for a width of
        // 800.
        this.ContentPanel.GetComponent<AGEformAnchor>().PixelOffsetLeft = Convert.ToInt32(-0.5f * this.ContentPanel.Position.width);
        for (int i = 0; i < currentAchievements.Count; i++)
        {
            AchievementDatatableElement_Event currentEvent = currentAchievements[i] as AchievementDatatableElement_Event;
            // Only events with an InProgress status are considered. Finished or pending events
            // contribute nothing.
            if (currentEvent != null && currentEvent.Status == AchievementDatatableElement_Event.EventStatus.InProgress)
            {
                List<AchievementEffect> appliedEffects = currentEvent.GetEffectsThatAreAppliedTo(this.CurrentEmpire, true);
                if (appliedEffects.Count > 0)
                {
                    // An EmpireIndex of -1 marks an event that is not tied to a single empire, so
                    // it is listed like the local empire's own events.
                    if (currentEvent.EmpireIndex == -1 || currentEvent.EmpireIndex == this.CurrentEmpire.Index)
                    {
                        this.appliedEffectsByEvents.Add(currentEvent, appliedEffects);
                    }
                    else
                    {
                        this.appliedExternalEffects.AddRange(appliedEffects);
                    }
                }
            }
        }
        Dictionary<int, AchievementDatatableElement> currentExplorationAchievements = AchievementManager.Instance.CurrentExplorationAchievements;
        // Exploration achievements are filtered and split exactly like the current achievements
        // above.
        foreach (KeyValuePair<int, AchievementDatatableElement> current in currentExplorationAchievements)
        {
            AchievementDatatableElement_Event explorationEvent = current.Value as AchievementDatatableElement_Event;
            if (explorationEvent != null && explorationEvent.Status == AchievementDatatableElement_Event.EventStatus.InProgress)
            {
                List<AchievementEffect> appliedEffects = explorationEvent.GetEffectsThatAreAppliedTo(this.CurrentEmpire, true);
                if (appliedEffects.Count > 0)
                {
                    if (explorationEvent.EmpireIndex == -1 || explorationEvent.EmpireIndex == this.CurrentEmpire.Index)
                    {
                        this.appliedEffectsByEvents.Add(explorationEvent, appliedEffects);
                    }
                    else
                    {
                        this.appliedExternalEffects.AddRange(appliedEffects);
                    }
                }
            }
        }
    }
}
