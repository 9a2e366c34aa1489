/*
 * Shows an empire's identity, score, diplomatic status, AI attitude and active deals, as seen by a
 * given player empire. Show expects the viewing empire and the inspected empire as its first two
 * parameters. Refresh then fills every control and rebuilds the deals list from scratch each time.
 * Each deal row's break button calls OnBreakDealCB with its row index. The chosen contract is kept
 * in contractToCancel, so DoBreakDeal can act on it directly or after a confirmation dialog.
 * LoadGame subscribes to the local empire's contract collection, and UnloadGame unsubscribes.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using UnityEngine;
using Cyrotor;

public class EmpireInspectionPanel : _ModalPanel
{
    /// <summary>
    /// Leader names are cut to this many characters, with '.' marking the cut.
    /// </summary>
    public const int MaxLeaderChars = 15;

    public AGEcontrol EmpireTitle;

    public AGEcontrol LeaderTitle;

    public AGEcontrol EmpirePortrait;

    public AGEcontrol EmpireStatus;

    public AGEcontrol EmpireAttitude;

    public AGEcontrol EmpireScore;

    public TraitsList TraitsList;

    public AGEcontrol CurrentDealsTitle;

    public AGEcontrol DealsList;

    public DiplomacyScreen DiplomacyScreen;

    public Transform FactionTraitPrefab;

    public Transform CurrentDealPrefab;

    /// <summary>
    /// Holds the contract chosen in OnBreakDealCB until DoBreakDeal runs, which may be after a
    /// confirmation dialog.
    /// </summary>
    private DepartmentOfForeignAffairs.Contract contractToCancel;

    private Empire localPlayerEmpire;

    private IDatatable<Faction> factionDatatable;

    /// <summary>
    /// Reused buffer for the truncated strings built in Refresh.
    /// </summary>
    private string line = string.Empty;

    /// <summary>
    /// Hex color key for the inspected empire. It is put in front of the faction name so the name
    /// is drawn in the empire's color.
    /// </summary>
    private string empireColor = string.Empty;

    public Empire PlayerEmpire
    {
        get;
        private set;
    }

    public Empire InspectedEmpire
    {
        get;
        private set;
    }

    public override void Load()
    {
        base.Load();
        // The traits list gets its item prefab once, at panel load, rather than per game.
        this.TraitsList.Load(this.FactionTraitPrefab);
    }

    public override void LoadGame()
    {
        base.LoadGame();
        ISessionService service = _Services.GetService<ISessionService>();
        Diagnostics.Assert(null != service);
        Diagnostics.Assert(service.Ready);
        this.localPlayerEmpire = service.LocalPlayer.Empire;
        if (this.localPlayerEmpire != null)
        {
            // Subscribed once per loaded game, so a deal removed while the panel is open can
            // trigger a refresh.
            this.localPlayerEmpire.DepartmentOfForeignAffairs.ContractCollectionChanged += new CollectionChangeEventHandler(this.DepartmentOfForeignAffairs_OnContractCollectionChanged);
        }
        this.factionDatatable = _Datatables.GetDatatable<IDatatable<Faction>>();
    }

    public override void UnloadGame()
    {
        if (this.localPlayerEmpire != null)
        {
            this.localPlayerEmpire.DepartmentOfForeignAffairs.ContractCollectionChanged -= new CollectionChangeEventHandler(this.DepartmentOfForeignAffairs_OnContractCollectionChanged);
            this.localPlayerEmpire = null;
        }
        // Deal rows are destroyed along with the game, because they point at that game's
        // contracts.
        this.DealsList.DestroyAllChildren();
        this.PlayerEmpire = null;
        this.InspectedEmpire = null;
        this.contractToCancel = null;
        base.UnloadGame();
    }

    public override void Show(params object[] parameters)
    {
        base.Show(new object[0]);
        Diagnostics.Assert(null != parameters, "[EmpireInspectionScreen] Show: invalid null parameters.");
        // parameters[0] is the viewing empire and parameters[1] is the inspected empire.
        Diagnostics.Assert(parameters.Length > 1, "[EmpireInspectionScreen] Show: invalid parameters count; the parameters count must be >= 2");
        this.PlayerEmpire = (parameters[0] as Empire);
        Diagnostics.Assert(null != this.PlayerEmpire, "[EmpireInspectionScreen] Show: invalid first parameter; must be a empire.");
        this.InspectedEmpire = (parameters[1] as Empire);
        Diagnostics.Assert(null != this.InspectedEmpire, "[EmpireInspectionScreen] Show: invalid second parameter; must be a empire.");
        Faction faction = this.InspectedEmpire.Player.Faction;
        // A random faction is looked up again in the faction datatable by its name.
        if (faction.Random)
        {
            faction = this.factionDatatable.GetValue(this.InspectedEmpire.Player.Faction.Name);
        }
        this.TraitsList.SetContentConsult(this.InspectedEmpire.Player.Faction, true, false, null, true);
        Diagnostics.Assert(!(this.InspectedEmpire == null));
        this.Refresh();
        // Reports that the empire information view was opened, for the tutorial.
        AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialEmpireInformationView, null, null);
    }

    public override void Hide(bool instant)
    {
        base.Hide(instant);
        // Destroys the deal rows on close, because Refresh recreates them on the next Show.
        if (this.DealsList != null && this.DealsList.GetChildrenControls() != null)
        {
            for (int i = 0; i < this.DealsList.GetChildrenControls().Count; i++)
            {
                UnityEngine.Object.DestroyImmediate(this.DealsList.GetChildrenControls()[i].gameObject);
            }
            this.DealsList.GetChildrenControls().Clear();
        }
    }

    public void Refresh()
    {
        Faction faction = this.InspectedEmpire.Player.Faction;
        // For the viewer's own empire, the localized format has "$Player" replaced by the
        // upper-case player name, cut to 15 characters.
        if (this.PlayerEmpire == this.InspectedEmpire)
        {
            AGEcontrol.Localiser.LocalizeString("%PlayerOwnFormat", out this.LeaderTitle.Text);
            AGEutils.TruncateString(this.InspectedEmpire.Player.Name.ToUpper(), 15, ref this.line, '.');
            this.LeaderTitle.Text = this.LeaderTitle.Text.Replace("$Player", this.line);
        }
        else
        {
            // For another empire, the leader name is upper-cased and truncated straight into the
            // title text.
            AGEutils.TruncateString(GuiHelpers.GetLeaderName(this.InspectedEmpire.Player, faction, true).ToUpper(), 15, ref this.LeaderTitle.Text, '.');
        }
        AGEutils.ColorToHexaKey(this.InspectedEmpire.Color, out this.empireColor);
        // This overload truncates against the EmpireTitle control itself, not a fixed character
        // count.
        AGEutils.TruncateString(GuiHelpers.GetFactionName(faction, true).ToUpper(), this.EmpireTitle, ref this.line, '.');
        this.EmpireTitle.Text = this.empireColor + this.line;
        this.EmpireTitle.Tooltip = GuiHelpers.GetFactionTooltip(faction, true);
        this.EmpirePortrait.Image = GuiHelpers.GetFactionImage(faction, true, true);
        this.EmpirePortrait.Tooltip = this.EmpireTitle.Tooltip;
        this.EmpireScore.Text = this.InspectedEmpire.Scoring.GetScore(Scoring.ScoreNames.TotalScore).ToString();
        // Diplomatic status only makes sense toward another empire, so it is hidden when
        // inspecting oneself.
        if (this.PlayerEmpire == this.InspectedEmpire)
        {
            this.EmpireStatus.Visible = false;
        }
        else
        {
            this.EmpireStatus.Visible = true;
            DiplomaticStatusDatatableElement diplomaticStatusFor = this.InspectedEmpire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(this.PlayerEmpire);
            this.EmpireStatus.Text = diplomaticStatusFor._GuiDatatableElement.Title;
            // The tooltip key is "General:DiplomacyStatus" followed by the status name.
            this.EmpireStatus.Tooltip = "General:DiplomacyStatus" + diplomaticStatusFor.Name;
        }
        // Attitude is shown only for an AI empire other than the viewer. Without an AI_Empire
        // controller or an attitude element, the text and tooltip are left empty.
        if (this.PlayerEmpire == this.InspectedEmpire || this.InspectedEmpire.EmpirePlayerType != Empire.PlayerType.AI)
        {
            this.EmpireAttitude.Visible = false;
        }
        else
        {
            this.EmpireAttitude.Visible = true;
            AttitudeDatatableElement attitudeDatatableElement = null;
            AI_Empire aiEmpire = this.InspectedEmpire.EmpireAI as AI_Empire;
            if (aiEmpire != null)
            {
                attitudeDatatableElement = aiEmpire.AttitudeLayer.GetAttitudeTowards(this.PlayerEmpire);
                if (attitudeDatatableElement != null)
                {
                    Attitude empireAttitude = aiEmpire.AttitudeLayer.GetEmpireAttitude(this.PlayerEmpire);
                    this.EmpireAttitude.Text = AGEcontrol.Localiser.LocalizeString(attitudeDatatableElement._GuiDatatableElement.Title);
                    // A symbol for the attitude trend state is added after the localized attitude
                    // title.
                    this.EmpireAttitude.Text = this.EmpireAttitude.Text + " " + AGEmanager.Instance.FetchSymbol(empireAttitude.GetEmpireAttitudeRealTrendState().ToString());
                    this.EmpireAttitude.Tooltip = "DiplomacyAttitude:" + attitudeDatatableElement.Name;
                    this.EmpireAttitude.TooltipClientData = empireAttitude;
                }
                else
                {
                    this.EmpireAttitude.Text = string.Empty;
                    this.EmpireAttitude.Tooltip = string.Empty;
                }
            }
            else
            {
                this.EmpireAttitude.Text = string.Empty;
                this.EmpireAttitude.Tooltip = string.Empty;
            }
        }
        if (this.InspectedEmpire == this.PlayerEmpire)
        {
            AGEcontrol.Localiser.LocalizeString("%DiplomacyCurrentDealsOwnTitle", out this.CurrentDealsTitle.Text);
        }
        else
        {
            AGEcontrol.Localiser.LocalizeString("%DiplomacyCurrentDealsOtherTitle", out this.CurrentDealsTitle.Text);
            // "$Empire" is replaced by the colored faction name.
            this.CurrentDealsTitle.Text = this.CurrentDealsTitle.Text.Replace("$Empire", this.empireColor + GuiHelpers.GetFactionName(this.InspectedEmpire.Player.Faction, true));
        }
        // The deals list is rebuilt from scratch on every refresh.
        for (int i = 0; i < this.DealsList.GetChildrenControls().Count; i++)
        {
            UnityEngine.Object.DestroyImmediate(this.DealsList.GetChildrenControls()[i].gameObject);
        }
        this.DealsList.GetChildrenControls().Clear();
        // When inspecting another empire, only contracts with that empire are listed. When
        // inspecting oneself, contracts with every empire are listed.
        if (this.PlayerEmpire != this.InspectedEmpire)
        {
            if (this.PlayerEmpire.DepartmentOfForeignAffairs.ContractsBetweenEmpires != null && this.PlayerEmpire.DepartmentOfForeignAffairs.ContractsBetweenEmpires.ContainsKey(this.InspectedEmpire))
            {
                List<DepartmentOfForeignAffairs.Contract> contracts = this.PlayerEmpire.DepartmentOfForeignAffairs.ContractsBetweenEmpires[this.InspectedEmpire];
                // lineIndex counts only the rows actually created, so row names and callback
                // indices have no gaps even when contracts are skipped.
                int lineIndex = 0;
                for (int j = 0; j < contracts.Count; j++)
                {
                    this.ProcessContract(contracts[j], ref lineIndex);
                }
            }
        }
        else if (this.PlayerEmpire.DepartmentOfForeignAffairs.ContractsBetweenEmpires != null)
        {
            int lineIndex = 0;
            foreach (KeyValuePair<Empire, List<DepartmentOfForeignAffairs.Contract>> empireContracts in this.PlayerEmpire.DepartmentOfForeignAffairs.ContractsBetweenEmpires)
            {
                foreach (DepartmentOfForeignAffairs.Contract contract in empireContracts.Value)
                {
                    this.ProcessContract(contract, ref lineIndex);
                }
            }
        }
        // Rows stack with 4 units after each one. For example, heights of 30 and 30 give y
        // positions 0 and 34 and a list height of 68.
        float dealsHeight = 0f;
        for (int k = 0; k < this.DealsList.GetChildrenControls().Count; k++)
        {
            this.DealsList.GetChildrenControls()[k].Position.y = dealsHeight;
            dealsHeight += this.DealsList.GetChildrenControls()[k].Position.height + 4f;
        }
        this.DealsList.Position.height = dealsHeight;
    }

    public void OnBreakDealCB(GameObject obj)
    {
        Diagnostics.Assert(obj != null);
        AGEcontrolButton button = obj.GetComponent<AGEcontrolButton>();
        Diagnostics.Assert(button != null);
        // The button's activation data is parsed as the row index in DealsList.
        int index = int.Parse(button.OnActivateData);
        Diagnostics.Assert(index <= this.DealsList.GetChildrenControls().Count);
        CurrentDeal currentDeal = this.DealsList.GetChildrenControls()[index].GetComponent<CurrentDeal>();
        this.contractToCancel = currentDeal.Contract;
        Diagnostics.Assert(!(this.contractToCancel == null));
        // A negative penalty asks for confirmation first. OK then calls DoBreakDeal by name on
        // this GameObject. Otherwise the contract is broken at once.
        if (this.contractToCancel.Penalty < 0f)
        {
            RequesterPanel.Instance.RequestOKCancel("%DealBreakConfirmation", base.gameObject, "DoBreakDeal");
        }
        else
        {
            this.DoBreakDeal();
        }
    }

    public void DoBreakDeal()
    {
        this.PlayerEmpire.DepartmentOfForeignAffairs.OrderBreakContract(this.contractToCancel);
        // Refreshes at once so the broken deal leaves the list.
        this.Refresh();
    }

    public void OnCloseCB(GameObject obj)
    {
        this.Hide(false);
    }

    private void ProcessContract(DepartmentOfForeignAffairs.Contract contract, ref int lineIndex)
    {
        // Contracts that are not in progress get no row and do not advance lineIndex.
        if (DepartmentOfForeignAffairs.CheckIfContractIsInProgress(contract))
        {
            Transform transform = UnityEngine.Object.Instantiate(this.CurrentDealPrefab) as Transform;
            transform.parent = this.DealsList.transform;
            transform.name = "Deal" + lineIndex;
            transform.GetComponent<AGEcontrol>().Init();
            CurrentDeal component = transform.GetComponent<CurrentDeal>();
            component.SetContent(this.PlayerEmpire, contract, base.gameObject, "OnBreakDealCB", lineIndex);
            component.DealControl.Visible = true;
            // The break button is both shown and enabled only for contracts that can be cancelled.
            bool @enable = DepartmentOfForeignAffairs.ContractIsCancelable(contract);
            component.BreakButtonBack.Enable = @enable;
            component.BreakButtonBack.Visible = @enable;
            lineIndex++;
        }
    }

    private void DepartmentOfForeignAffairs_OnContractCollectionChanged(object sender, CollectionChangeEventArgs e)
    {
        // Only contract removals trigger a refresh, and only while the diplomacy or negotiation
        // view is current.
        if (e.Element is DepartmentOfForeignAffairs.Contract && e.Action == CollectionChangeAction.Remove)
        {
            IViewService service = _Services.GetService<IViewService>();
            Diagnostics.Assert(!(service == null));
            if (service.CurrentView.Name == "DiplomacyView" || service.CurrentView.Name == "NegotiationView")
            {
                this.Refresh();
            }
        }
    }
}
