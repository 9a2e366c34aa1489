/*
 * Shows an empire's treasury, research output, approval gauge, resources and bonus effects, and
 * lets the player set the tax rate with a slider. Refreshes are deferred: events only set
 * needRefresh, and Update redraws once per frame while it is set. Awake picks which drawing
 * routine Refresh uses. Tax changes go through two steps. Dragging writes the treasury's TaxRate
 * locally as a preview. Releasing sends OrderChangeTax and records lastValidatedTax. While the
 * turn is finishing, changes are refused and any unvalidated preview is rolled back. Show must get
 * the empire as its first parameter and subscribes to its events; Hide releases them.
 */
using System;
using UnityEngine;

public class EmpireManagementPanel : _Panel
{
    
    public AGEcontrol TaxGridContainer = null;

    public AGEcontrol MoneyGroup = null;

    public AGEcontrolLabel TaxRateTitleLabel = null;

    public AGEcontrolSlider TaxSlider = null;

    public ControlBanner ControlBanner = null;

    public AGEcontrolLabel DustLabel = null;

    public AGEcontrolLabel ResearchLabel = null;

    public AGEcontrolLabel ApprovalLabel = null;

    public AGEcontrolBox ApprovalGaugeValue = null;

    public AGEcontrol BonusTable = null;

    public AGEcontrolScrollView BonusTableSW = null;

    public EmpireResourcesPanel EmpireResourcePanel = null;
    
    public Transform EffectPrefab = null;

    public EmpireFactorsPanel EmpireFactorsPanel = null;
    
    private EffectMapper effectMapper = null;

    /// <summary>
    /// Cleared when the turn starts finishing and set again when the next turn begins; slider input
    /// is ignored or rolled back while it is false.
    /// </summary>
    private bool canChangeTax = true;
    
    private DepartmentOfTheTreasury departmentOfTheTreasury = null;

    private IGuiInfoDatatable guiDatatable = null;

    private GameSpeedFactor gameSpeed;

    private GameDifficultyFactor gameDifficulty;

    private IDatatable<SimulationObjectDescriptor> descriptorDatatable = null;

    /// <summary>
    /// The last rate sent by OrderChangeTax, or read from the treasury in Show; previews from
    /// dragging are rolled back to it.
    /// </summary>
    private float lastValidatedTax = 0f;

    /// <summary>
    /// Raised by events and slider handlers, consumed by Update; several events in one frame
    /// collapse into a single redraw.
    /// </summary>
    private bool needRefresh = false;



    private delegate void RefreshHandler();

    /// <summary>
    /// Set once in Awake to Refresh_Xp1 or Refresh_Vanilla, so Refresh never checks the expansion
    /// flag itself.
    /// </summary>
    private RefreshHandler refreshImpl;

    /// <summary>
    /// Same drawing as Refresh_Vanilla, plus handling of the "AffinityHarmony" tag: such an empire
    /// has its money group hidden and gets the Harmony tax title and tooltips. The flag is cleared
    /// first, so an empire that is gone still ends the refresh loop.
    /// </summary>
    private void Refresh_Xp1()
    {
        this.needRefresh = false;
        if (this.CurrentEmpire == null)
        {
            return;
        }

        if (CurrentEmpire.SimulationObject.Tags.Contains("AffinityHarmony"))
        {
            MoneyGroup.Visible = false;
        }
        else
        {
            this.MoneyGroup.Visible = true;
            FormatTreasury(CurrentEmpire, out this.DustLabel.Text);
        }
        FormatScience(this.CurrentEmpire, out this.ResearchLabel.Text);
        float approval = this.CurrentEmpire.SimulationObject.GetPropertyValue(SimulationObjectProperties.Approval, 0);
        // Approval is clamped to 0–100 before it drives the gauge width and the "$Percent" text:
        // 120 shows as 100 and -5 as 0.
        approval = approval < 0 ? 0 : approval;
        approval = approval > 100 ? 100 : approval;
        AGEcontrol.Localiser.LocalizeString("%EmpireApprovalFormat", out this.ApprovalLabel.Text);
        this.ApprovalGaugeValue.GetComponent<AGEformAnchor>().PercentRight = approval;
        string approvalStatusName = this.CurrentEmpire.SimulationObject.GetDescriptorNameFromType(SimulationObjectType.EmpireApprovalStatus);
        // With no approval status descriptor, the label is blanked and the gauge keeps its
        // previous color.
        if (!string.IsNullOrEmpty(approvalStatusName))
        {
            string title;
            AGEcontrol.Localiser.LocalizeString(this.guiDatatable.GetValue(approvalStatusName).Title, out title);
            this.ApprovalLabel.Text = this.ApprovalLabel.Text.Replace("$Status", title);
            this.ApprovalLabel.Text = this.ApprovalLabel.Text.Replace("$Percent", GuiHelpers.FormatGui(approval));
            AGEutils.HexaKeyToColor(this.guiDatatable.GetValue(approvalStatusName).ColorCode, ref this.ApprovalGaugeValue.LocalColor);
        }
        else
        {
            this.ApprovalLabel.Text = string.Empty;
        }
        this.EmpireResourcePanel.Refresh();
        if (CurrentEmpire.SimulationObject.Tags.Contains("AffinityHarmony"))
        {
            TaxRateTitleLabel.Text = "%EmpireVariableTaxRateHarmonyTitle";
            TaxRateTitleLabel.Tooltip = "General:EmpireVariableTaxRateHarmony";
            this.TaxGridContainer.Tooltip = "General:EmpireVariableTaxRateHarmony";
        }
        else
        {
            TaxRateTitleLabel.Text = "%EmpireVariableTaxRateTitle";
            TaxRateTitleLabel.Tooltip = "General:EmpireVariableTaxRate";
            this.TaxGridContainer.Tooltip = "General:EmpireVariableTaxRate";
        }

    }

    public Empire CurrentEmpire
    {
		get;
        private set;
	}

    #region MonoBehaviour Methods

    protected override void Awake()
    {
        base.Awake();
        // The expansion check happens once here, so toggling the expansion afterwards does not
        // switch the routine.
        if (DLC.ExpansionPack.Activated)
        {
            this.refreshImpl = Refresh_Xp1;
        }
        else
        {
            this.refreshImpl = Refresh_Vanilla;
        }
    }

    /// <summary>
    /// Static so other panels can format the same money line. A negative MoneyNet picks
    /// "%EmpireMoneyFormat", and zero or positive picks the "Plus" variant. The bank balance fills
    /// $Balance and the net income fills $Profit.
    /// </summary>
    public static void FormatTreasury(Empire empire, out string text)
    {
        float credits = empire.DepartmentOfTheTreasury.BankAccount;
        float balance = empire.GetPropertyValue("MoneyNet");
        if (balance < 0)
        {
            AGEcontrol.Localiser.LocalizeString("%EmpireMoneyFormat", out text);
        }
        else
        {
            AGEcontrol.Localiser.LocalizeString("%EmpireMoneyFormatPlus", out text);
        }

        text = text.Replace("$Balance", GuiHelpers.FormatGui(credits));
        text = text.Replace("$Profit", GuiHelpers.FormatGui(balance));
        text = "#33CCFF#" + text;
    }

    public static void FormatScience(Empire empire, out string text)
    {
        AGEcontrol.Localiser.LocalizeString("%ResearchOutputTwoLinesFormat", out text);
        // ScienceNet is rounded with Mathf.Round, so 12.6 shows as 13 and an exact half goes to
        // the even neighbour (12.5 shows as 12).
        text = text.Replace("$Value", Mathf.Round(empire.GetPropertyValue(SimulationObjectProperties.ScienceNet)).ToString());
        text = text.Replace("$Symbol", AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.ScienceNet) + "#33CCFF#");
        text = "#33CCFF#" + text;
    }

    public override void Load()
    {
        base.Load();

        // The slider spans 0 to 100 in steps of 5; the change and release callbacks are named
        // methods on this panel's game object.
        this.TaxSlider.Max = 100;
        this.TaxSlider.Min = 0;
        this.TaxSlider.Increment = 5;
        this.TaxSlider.OnChangeMethod = "OnTaxSliderValueChanged";
        this.TaxSlider.OnChangeObject = gameObject;
        this.TaxSlider.OnSliderReleased = "OnTaxSliderReleased";
        this.TaxSlider.OnSliderReleasedObject = gameObject;
    }

    public override void LoadGame()
    {
        base.LoadGame();

        this.guiDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();

        this.effectMapper = GetComponent<EffectMapper>();
        this.effectMapper.Init(this.BonusTable, this.EffectPrefab, name, false);
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(gameService != null);

        this.descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
        Diagnostics.Assert(this.descriptorDatatable != null);
        IDatatable<GameDifficultyFactor> difficultiesDico = _Datatables.GetDatatable<IDatatable<GameDifficultyFactor>>();
        Diagnostics.Assert(difficultiesDico != null);
        IDatatable<GameSpeedFactor> speedsDico = _Datatables.GetDatatable<IDatatable<GameSpeedFactor>>();
        Diagnostics.Assert(speedsDico != null);

        this.gameSpeed = speedsDico.GetValue(gameService.GameInfo.GameSpeed);
        this.gameDifficulty = difficultiesDico.GetValue(gameService.GameInfo.GameDifficulty);
        // Turn events gate tax edits; they are removed in UnloadGame, so LoadGame and UnloadGame
        // must come in pairs.
        gameService.TurnFinishing += this.GameService_TurnFinishing;
        gameService.TurnBegun += this.GameService_TurnBegun;
        

        ISessionService session = _Services.GetService<ISessionService>();
        // Until Show passes an empire, CurrentEmpire defaults to the local player's; its tag picks
        // the initial slider tooltip.
        CurrentEmpire = session.LocalPlayer.Empire as Empire;
        Diagnostics.Assert(CurrentEmpire != null);
        if (CurrentEmpire.SimulationObject.Tags.Contains("AffinityHarmony"))
        {
            this.TaxSlider.Tooltip = "TaxBonusHarmony:TaxBonus8";
        }
        else
        {
            this.TaxSlider.Tooltip = "TaxBonus:TaxBonus8";
        }
    }

    public override void UnloadGame()
    {
        this.EmpireResourcePanel.UnloadGame();
        this.BonusTable.DestroyAllChildren();

        IGameService gameService = _Services.GetService<IGameService>();
        // Unsubscribes through a freshly fetched service, which is expected to be the same
        // instance that LoadGame subscribed to.
        gameService.TurnFinishing -= this.GameService_TurnFinishing;
        gameService.TurnBegun -= this.GameService_TurnBegun;

        base.UnloadGame();
    }

    #endregion

    #region Backup Methods
    public override void Show(params object[] parameters)
    {
        base.Show(parameters);

        Diagnostics.Assert(null != parameters, "[EmpireManagementPanel] Show : Invalid null parameters.");
        Diagnostics.Assert(0 < parameters.Length, "[EmpireManagementPanel] Show : Invalid parameters count. The paremeters must not be empty.");

        // The first parameter replaces the empire set in LoadGame; anything that is not an Empire
        // becomes null and trips the assertion.
        this.CurrentEmpire = parameters[0] as Empire;
        Diagnostics.Assert(null != CurrentEmpire, "[EmpireManagementPanel] Show : Invalid first parameter. This must be an empire.");

        this.departmentOfTheTreasury = CurrentEmpire.DepartmentOfTheTreasury;
        // Slider position, clamped value and lastValidatedTax all start from the treasury's
        // current rate, so the first release or reset has a correct baseline.
        this.TaxSlider.Value = departmentOfTheTreasury.TaxRate;
        this.TaxSlider.ClampedValue = departmentOfTheTreasury.TaxRate;
        this.TaxSlider.Text = string.Empty;
        this.lastValidatedTax = departmentOfTheTreasury.TaxRate;

        this.EmpireResourcePanel.Show(this.CurrentEmpire);
        if (CurrentEmpire.SimulationObject.Tags.Contains("AffinityHarmony"))
        {
            this.DustLabel.Tooltip = "General:EmpireVariableMoneyHarmony";
        }
        else
        {
            this.DustLabel.Tooltip = "EmpireVariable:Money";
        }
        this.DustLabel.TooltipClientData = this.CurrentEmpire;
        this.ResearchLabel.TooltipClientData = this.CurrentEmpire;

        this.departmentOfTheTreasury.BankAccountChanged += this.DepartmentOfTheTreasury_BankAccountChanged;
        this.CurrentEmpire.PropertiesRefreshed += this.CurrentEmpire_PropertiesRefreshed;

        // Redrawn immediately rather than waiting for Update, so the panel is filled on its first
        // frame.
        this.Refresh();
    }

    public override void Hide()
    {


        base.Hide();

        if(this.CurrentEmpire != null)
        {
            this.CurrentEmpire.PropertiesRefreshed -= this.CurrentEmpire_PropertiesRefreshed;
            // Clearing the empire makes a refresh still pending in Update return early instead of
            // drawing stale data.
            this.CurrentEmpire = null;
        }

        if (null != departmentOfTheTreasury)
        {
            this.departmentOfTheTreasury.BankAccountChanged -= this.DepartmentOfTheTreasury_BankAccountChanged;
            departmentOfTheTreasury = null;
        }


        this.DustLabel.TooltipClientData = null;
        this.ResearchLabel.TooltipClientData = null;
    }

    public void OnEmpireFactorsPanelCB()
    {
        this.EmpireFactorsPanel.Show();
    }
    #endregion

    #region Private Methods

    private void GameService_TurnBegun(IGameService gameService)
    {        
        this.canChangeTax = true;
    }

    private void GameService_TurnFinishing(IGameService gameService)
    {
        this.canChangeTax = false;
        // A rate previewed by dragging but never released differs from lastValidatedTax; it is
        // rolled back so the turn does not end on an unsent value.
        if (null != departmentOfTheTreasury && departmentOfTheTreasury.TaxRate != lastValidatedTax)
        {
            this.ResetTaxRate();
            this.needRefresh = true;
        }
    }

    private void OnTaxSliderValueChanged()
    {
        if (this.canChangeTax)
        {
            // Only a local preview: the treasury's TaxRate is written directly so bonuses and
            // tooltips update, but nothing is ordered until release.
            this.departmentOfTheTreasury.TaxRate = this.TaxSlider.ClampedValue;
            this.needRefresh = true;
            this.BonusTableSW.ResetUp();

            // The "TaxBonus" descriptor chosen for the new rate supplies the tooltip key, prefixed
            // by the Harmony or normal tooltip group.
            SimulationObjectDescriptor descriptor  = departmentOfTheTreasury.Empire.SimulationObject.GetDescriptorFromType("TaxBonus");
            Diagnostics.Assert(null != descriptor);
            if (CurrentEmpire.SimulationObject.Tags.Contains("AffinityHarmony"))
            {
                this.TaxSlider.Tooltip = "TaxBonusHarmony:" + descriptor.Name;
            }
            else
            {
                this.TaxSlider.Tooltip = "TaxBonus:" + descriptor.Name;
            }
        }
    }

    private void OnTaxSliderReleased()
    {
        if (this.canChangeTax)
        {
            this.lastValidatedTax = this.TaxSlider.ClampedValue;
            // Releasing commits the rate, and the control banner is refreshed at once to reflect
            // it.
            this.departmentOfTheTreasury.OrderChangeTax(this.lastValidatedTax);
            this.ControlBanner.Refresh();
        }
        else
        {
            // A release while the turn is finishing discards the drag and restores the last
            // committed rate.
            this.ResetTaxRate();
        }
        this.needRefresh = true;
    }

    private void ResetTaxRate()
    {   
        // Restores the slider and the treasury's local rate together, so the preview and the
        // display never disagree after a rollback.
        this.TaxSlider.ClampedValue = this.lastValidatedTax;
        this.TaxSlider.Value = this.lastValidatedTax;
        this.TaxSlider.Text = string.Empty;

        this.departmentOfTheTreasury.TaxRate = this.lastValidatedTax;
        this.BonusTableSW.ResetUp();
    }

    private void Refresh()
    {
        this.refreshImpl();
    }

    private void Refresh_Vanilla()
    {
        this.needRefresh = false;
        if (this.CurrentEmpire == null)
        {
            return;
        }

        FormatTreasury(CurrentEmpire, out this.DustLabel.Text);
        FormatScience(this.CurrentEmpire, out this.ResearchLabel.Text);
        float approval = this.CurrentEmpire.SimulationObject.GetPropertyValue(SimulationObjectProperties.Approval, 0);
        approval = approval < 0 ? 0 : approval;
        approval = approval > 100 ? 100 : approval;
        AGEcontrol.Localiser.LocalizeString("%EmpireApprovalFormat", out this.ApprovalLabel.Text);
        this.ApprovalGaugeValue.GetComponent<AGEformAnchor>().PercentRight = approval;
        string approvalStatusName = this.CurrentEmpire.SimulationObject.GetDescriptorNameFromType(SimulationObjectType.EmpireApprovalStatus);
        if (!string.IsNullOrEmpty(approvalStatusName))
        {
            string title;
            AGEcontrol.Localiser.LocalizeString(this.guiDatatable.GetValue(approvalStatusName).Title, out title);
            this.ApprovalLabel.Text = this.ApprovalLabel.Text.Replace("$Status", title);
            this.ApprovalLabel.Text = this.ApprovalLabel.Text.Replace("$Percent", GuiHelpers.FormatGui(approval));
            AGEutils.HexaKeyToColor(this.guiDatatable.GetValue(approvalStatusName).ColorCode, ref this.ApprovalGaugeValue.LocalColor);
        }
        else
        {
            this.ApprovalLabel.Text = string.Empty;
        }
        this.EmpireResourcePanel.Refresh();
    }

    private void DepartmentOfTheTreasury_BankAccountChanged(object sender, System.EventArgs args)
    {
        this.needRefresh = true;
    }

    
    private void CurrentEmpire_PropertiesRefreshed(object sender)
    {
        this.needRefresh = true;
    }
    
    /// <summary>
    /// Polls the deferred flag each frame; nothing redraws while the panel's CurrentEmpire is null.
    /// </summary>
    private void Update()
    {
        if(this.needRefresh)
        {
            this.Refresh();
        }
    }
    #endregion
}
