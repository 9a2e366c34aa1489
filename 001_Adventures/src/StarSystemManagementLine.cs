/*
 * Each instance is one row of a star-system management list, bound to a single star system and its
 * empire. Awake picks the base-game or expansion-pack versions of loading and of the hero-button
 * check, and Load must run after it. Load subscribes to the star system, its construction queue
 * and the empire's hangars; each of those events only marks the row dirty, and Update redraws it
 * on the next frame. Button callbacks switch tabs, open the hero chooser or post orders to the
 * empire's departments. Unload removes the subscriptions so the row can be bound to another
 * system.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
 
public class StarSystemManagementLine : _Behaviour
{
   /// <summary>
   /// Static panels shared by every row; they are assigned from outside this class and must be set
   /// before the related buttons are used.
   /// </summary>
   public static StarSystemChoicePanel StarSystemChoiceScreen;
   public static HeroInspectionPanel HeroInspectionPanel;

   public static HeroChoicePanel HeroChoiceScreen = null;
   /// <summary>
   /// Shared across all rows so that HighlightLine can hide whichever row was highlighted last,
   /// keeping a single row highlighted at a time.
   /// </summary>
   public static AGEcontrol PreviousLineHighlight;

   public AGEcontrol LineHighlight;

   public AGEcontrolButton LineSelectionButton;

   public AGEcontrolLabel SecurityValue;

   public AGEcontrolButton NameButton;
   public AGEcontrolLabel NameLabel;

   public AGEcontrolBox ApprovalGauge;
   public AGEcontrolBox ApprovalGaugeBack;

   public AGEcontrolLabel ApprovalLabel;
   
   public AGEcontrolLabel DustLabel;
   public AGEcontrolLabel FoodLabel;
   public AGEcontrolLabel IndustryLabel;
   public AGEcontrolLabel ScienceLabel;

   public AGEcontrol StackedOverProductionContainer;
   public AGEcontrol StackedOverProductionGauge;
   /// <summary>
   /// The gauge takes this colour once the stacked over-production reaches 99% of its maximum, and
   /// StackedOverProductionColor below that.
   /// </summary>
   public Color FullStackedOverProductionColor = Color.green;
   public Color StackedOverProductionColor = Color.yellow;

   public AGEcontrolButton PopulationButton;
   public AGEcontrolLabel PopulationLabel;
   public AGEcontrolLabel PopulationGrowthHourglass;
   public AGEcontrolLabel PopulationGrowthTurns;
   public AGEcontrolLabel PopulationGainImage;
   public AGEcontrolLabel PopulationLossImage;
   public AGEcontrolLabel PopulationStableImage;
   public AGEcontrol PopulationGaugeValueBack;
   public AGEcontrol PopulationGaugeValue;

   public AGEcontrolButton HeroButton;

   public AGEcontrolButton ProductionButton;
   public AGEcontrolLabel CurrentProductionNoProduction;
   public AGEcontrolLabel CurrentProductionRemainingTurns;
   public AGEcontrolLabel CurrentProductionImage;
   public AGEcontrolLabel CurrentProductionHourglass;
   public AGEcontrolLabel CurrentProductionTitle;
   
   public AGEcontrolButton HangarButton;
   public AGEcontrolLabel HangarValue;
   
   public AGEcontrolDropList AIDropList;

   /// <summary>
   /// While true, the row acts as one choice in a system picker: its own buttons are disabled and
   /// the hero card's tooltip is cleared on Refresh.
   /// </summary>
   private bool selectionMode;
   private StarSystem currentStarSystem;
   private ConstructionQueue constructionQueue;
   private TabPanelController tabPanel;
   /// <summary>
   /// Holds the assignations in the same order as the AI drop list items, so a drop-list index maps
   /// straight back to an assignation.
   /// </summary>
   private AIStarSystemAssignation[] starSystemAssignations;
   private IGuiInfoDatatable guiDatatable;
   private string security;
   /// <summary>
   /// Chosen once in Awake; Refresh calls it as its last step.
   /// </summary>
   private CanChangeHeroHandler canChangeHeroImpl;
   private LoadHandler loadImpl;
   private Texture2D aiImage;

   public Empire Empire { get; private set; }
   /// <summary>
   /// Setting the system moves the PropertiesRefreshed and DescriptorCollectionChanged
   /// subscriptions from the old system to the new one, so assigning null detaches the row.
   /// </summary>
   public StarSystem StarSystem
   {
      get { return currentStarSystem;  }

      private set
      {
         if (currentStarSystem != null)
         {
            currentStarSystem.PropertiesRefreshed -= this.CurrentStarSystem_PropertiesRefreshed;
            currentStarSystem.DescriptorCollectionChanged -= this.CurrentStarSystem_DescriptorCollectionChanged;
         }
         currentStarSystem = value;
         if (currentStarSystem != null)
         {
            currentStarSystem.PropertiesRefreshed += this.CurrentStarSystem_PropertiesRefreshed;
            currentStarSystem.DescriptorCollectionChanged += this.CurrentStarSystem_DescriptorCollectionChanged;
         }
      }
   }
   public IComparable Comparable { get; set; }
   /// <summary>
   /// Set by the event handlers and cleared at the start of Refresh; Update polls it, so many
   /// events in one frame cost a single redraw.
   /// </summary>
   public bool IsDurty { get; set; }

   /// <summary>
   /// The delegates must be set here, before Load or Refresh is called, because both dispatch
   /// through them.
   /// </summary>
   protected override void Awake()
   {
      base.Awake();

      if (DLC.ExpansionPack.Activated)
      {
         canChangeHeroImpl = CanChangeHero_Xp1;
         loadImpl = Load_Xp1;
      }
      else
      {
         canChangeHeroImpl = CanChangeHero_Vanilla;
         loadImpl = Load_Vanilla;
      }

   }

   public void Load(StarSystem starSystem, TabPanelController tabPanel)
   {
      this.loadImpl(starSystem, tabPanel);
   }

   /// <summary>
   /// Expansion-pack load: same as Load_Vanilla except that, for a Harmony empire, two assignations
   /// are removed from the AI drop list.
   /// </summary>
   private void Load_Xp1(StarSystem starSystem, TabPanelController tabPanel)
   {
      this.StarSystem = starSystem;
      this.Empire = this.StarSystem.Empire;
      this.tabPanel = tabPanel;

      this.guiDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();
      
      this.PopulationButton.OnActivateObject = this.gameObject;

      this.gameObject.name = starSystem.LocalizedName+" line";
      this.NameLabel.Text = starSystem.LocalizedName;
      this.NameButton.OnActivateObject = this.gameObject;
      this.NameButton.CustomAudioStyle = "SystemButton";

      this.HeroButton.OnActivateObject = this.gameObject;

      this.ProductionButton.OnActivateObject = this.gameObject;
      var departmentOfIndustry = this.StarSystem.Empire.DepartmentOfIndustry;
      // The queue is kept so Refresh can read the head item and Unload can detach from it.
      this.constructionQueue = departmentOfIndustry.GetConstructionQueueByStarSystem(this.StarSystem);
      this.constructionQueue.CollectionChanged += this.ConstructionQueue_CollectionChanged;

      this.HangarButton.OnActivateObject = this.gameObject;

      this.AIDropList.Init();
      this.AIDropList.OnSelectionObject = this.gameObject;

      IDatatable<AIStarSystemAssignation> starSystemAssignationDatatable = _Datatables.GetDatatable<IDatatable<AIStarSystemAssignation>>();
      
      //AIStarSystemAssignationMoney and AIStarSystemAssignationApproval are not available for harmony
      if (this.Empire.SimulationObject.Tags.Contains("AffinityHarmony"))
      {
         // Filtering here also shortens starSystemAssignations, which keeps drop-list indices
         // aligned with the filtered array used in OnAIDroplistChangedCB.
         starSystemAssignations = starSystemAssignationDatatable.GetValues()
                                                                .Where(a => a.Name != "AIStarSystemAssignationMoney"
                                                                         && a.Name != "AIStarSystemAssignationApproval")
                                                                .ToArray();
      }
      else
      {
         starSystemAssignations = starSystemAssignationDatatable.GetValues();
      }

      var guiInfoDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();
      Diagnostics.Assert(null != guiInfoDatatable, "[StarSystemManagementLine] Load : Invalid null guiInfo datatable.");
      AI_System systemAI = this.StarSystem.SystemAI as AI_System;
      string[] assignations = new string[starSystemAssignations.Length];
      int assignationIndex = 0;
      // Each assignation's small icon is registered again under the name "aiTexture" plus its
      // index, and that name becomes the drop-list item. With three assignations the items are
      // aiTexture0 to aiTexture2; if the system's current assignation is the second one, the
      // preselected index is 1. If none matches, the first item stays selected.
      for (int i = 0; i < starSystemAssignations.Length; ++i)
      {
         if (starSystemAssignations[i] == systemAI.Assignation)
         {
            assignationIndex = i;
         }
         _GuiDatatableElement departmentGuiData = guiInfoDatatable.GetValue(starSystemAssignations[i].Name);
         Texture2D icon = AGEmanager.Instance.FindDynamicTexture(departmentGuiData.Icon.Small);
         icon.name = "aiTexture" + i;
         AGEmanager.Instance.AddDynamicTexture(AGEmanager.Instance.FindDynamicTexture(departmentGuiData.Icon.Small), icon.name);
         assignations[i] = icon.name;
      }
      this.AIDropList.TooltipsList = new string[assignations.Length];
      // Tooltips use the same index as the items, one per assignation.
      for(int i = 0; i < this.AIDropList.TooltipsList.Length; ++i)
      {
         this.AIDropList.TooltipsList[i] = "General:" + starSystemAssignations[i].Name;
      }
      this.AIDropList.ItemsList = assignations;
      this.AIDropList.OnSelectionItem = assignationIndex;

      Diagnostics.Assert(this.StarSystem.Empire == this.Empire);
      // Paired with the unsubscription in Unload.
      this.Empire.DepartmentOfDefense.HangarCollectionChanged += this.DepartmentOfDefense_HangarCollectionChanged;

      // Draws the row at once instead of waiting for the dirty flag.
      this.Refresh();
   }
   
   /// <summary>
   /// Base-game load: binds the row to the system, wires every button to this game object and
   /// offers all assignations in the AI drop list.
   /// </summary>
   private void Load_Vanilla(StarSystem starSystem, TabPanelController tabPanel)
   {
      this.StarSystem = starSystem;
      this.Empire = this.StarSystem.Empire;
      this.tabPanel = tabPanel;

      this.guiDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();
      
      this.PopulationButton.OnActivateObject = this.gameObject;

      this.gameObject.name = starSystem.LocalizedName+" line";
      this.NameLabel.Text = starSystem.LocalizedName;
      this.NameButton.OnActivateObject = this.gameObject;
      this.NameButton.CustomAudioStyle = "SystemButton";

      this.HeroButton.OnActivateObject = this.gameObject;

      this.ProductionButton.OnActivateObject = this.gameObject;
      var departmentOfIndustry = this.StarSystem.Empire.DepartmentOfIndustry;
      this.constructionQueue = departmentOfIndustry.GetConstructionQueueByStarSystem(this.StarSystem);
      this.constructionQueue.CollectionChanged += this.ConstructionQueue_CollectionChanged;

      this.HangarButton.OnActivateObject = this.gameObject;

      this.AIDropList.Init();
      this.AIDropList.OnSelectionObject = this.gameObject;

      IDatatable<AIStarSystemAssignation> starSystemAssignationDatatable = _Datatables.GetDatatable<IDatatable<AIStarSystemAssignation>>();
      this.starSystemAssignations = starSystemAssignationDatatable.GetValues();

      var guiInfoDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();
      Diagnostics.Assert(null != guiInfoDatatable, "[StarSystemManagementLine] Load : Invalid null guiInfo datatable.");
      AI_System systemAI = this.StarSystem.SystemAI as AI_System;
      string[] assignations = new string[starSystemAssignations.Length];
      int assignationIndex = 0;
      for (int i = 0; i < starSystemAssignations.Length; ++i)
      {
         if (starSystemAssignations[i] == systemAI.Assignation)
         {
            assignationIndex = i;
         }
         _GuiDatatableElement departmentGuiData = guiInfoDatatable.GetValue(starSystemAssignations[i].Name);
         Texture2D icon = AGEmanager.Instance.FindDynamicTexture(departmentGuiData.Icon.Small);
         icon.name = "aiTexture" + i;
         AGEmanager.Instance.AddDynamicTexture(AGEmanager.Instance.FindDynamicTexture(departmentGuiData.Icon.Small), icon.name);
         assignations[i] = icon.name;
      }
      this.AIDropList.TooltipsList = new string[assignations.Length];
      for(int i = 0; i < this.AIDropList.TooltipsList.Length; ++i)
      {
         this.AIDropList.TooltipsList[i] = "General:" + starSystemAssignations[i].Name;
      }
      this.AIDropList.ItemsList = assignations;
      this.AIDropList.OnSelectionItem = assignationIndex;

      Diagnostics.Assert(this.StarSystem.Empire == this.Empire);
      this.Empire.DepartmentOfDefense.HangarCollectionChanged += this.DepartmentOfDefense_HangarCollectionChanged;

      this.Refresh();
   }


   /// <summary>
   /// Reverses what Load did. Clearing Empire and the queue makes a second call skip those steps,
   /// and setting StarSystem to null removes the star-system subscriptions through the property
   /// setter.
   /// </summary>
   public void Unload()
   {
      if (this.constructionQueue != null)
      {
         this.constructionQueue.CollectionChanged -= this.ConstructionQueue_CollectionChanged;
         this.constructionQueue = null;
      }
      if (this.Empire != null)
      {
         this.Empire.DepartmentOfDefense.HangarCollectionChanged -= this.DepartmentOfDefense_HangarCollectionChanged;
         this.Empire = null;
      }
      this.StarSystem = null;

      this.NameLabel.Text = "999 none";
      this.gameObject.name = "999 none";

      this.PopulationLabel.TooltipClientData = null;
      this.PopulationGrowthTurns.TooltipClientData = null;

      this.ApprovalLabel.TooltipClientData = null;
      this.ApprovalGauge.TooltipClientData = null;

      this.CurrentProductionTitle.TooltipClientData = null;

      this.DustLabel.TooltipClientData = null;
      this.ApprovalLabel.TooltipClientData = null;
      this.FoodLabel.TooltipClientData = null;
      this.IndustryLabel.TooltipClientData = null;
      this.PopulationLabel.TooltipClientData = null;

      // Empties the hero card so no hero from the previous binding stays on screen.
      this.HeroButton.GetComponent<HeroCard>().Clear();
   }


   /// <summary>
   /// In selection mode only LineSelectionButton responds, and it calls OnSelectLineCB; leaving the
   /// mode hides that button and re-enables the others.
   /// </summary>
   public void SetSelectionMode(bool mode)
   {
      this.selectionMode = mode;
      if (this.selectionMode)
      {
         this.LineSelectionButton.Visible = true;
         this.LineSelectionButton.OnActivateMethod = "OnSelectLineCB";
         this.LineSelectionButton.OnActivateObject = this.gameObject;         
         this.NameButton.Enable = false;
         this.PopulationButton.Enable = false;
         this.ProductionButton.Enable = false;
         this.HangarButton.Enable = false;
         this.AIDropList.Enable = false;
      }
      else
      {
         this.LineSelectionButton.Visible = false;
         this.NameButton.Enable = true;
         this.PopulationButton.Enable = true;
         this.ProductionButton.Enable = true;
         this.HangarButton.Enable = true;
         this.AIDropList.Enable = true;
      }
   }


   /// <summary>
   /// The current view is backed up before posting the change to the star system view.
   /// </summary>
   public void OnStarNameClickCB(GameObject obj)
   {  
      IViewService viewService = _Services.GetService<IViewService>();
      if (viewService != null)
      {
         viewService.BackupView();

         viewService.PostViewChange("StarSystemView", this.StarSystem);
      }
   }


   public void OnSelectPopulationCB(GameObject obj)
   {
      this.tabPanel.ChangeTab("StarSystemViewportTab", this.StarSystem);
      StarSystemManagementLine.HighlightLine(this.LineHighlight);
   }


   /// <summary>
   /// This row's game object is handed to the hero chooser, which can then call back
   /// AcknowledgeSystemAssignment or AcknowledgeUnassignment on it.
   /// </summary>
   public void OnChangeHeroCB(GameObject obj)
   {
      StarSystemManagementLine.HeroChoiceScreen.SetListMode(HeroListMode.SYSTEM_ASSIGNMENT, this.currentStarSystem.LocalizedName, this.gameObject, currentStarSystem);
      StarSystemManagementLine.HeroChoiceScreen.Show(currentStarSystem.Empire);
      StarSystemManagementLine.HighlightLine(this.LineHighlight);
   }

   /// <summary>
   /// The chooser passes the picked hero as an object, so it is cast to Hero; the order is posted,
   /// the chooser hidden and the row redrawn at once.
   /// </summary>
   public void AcknowledgeSystemAssignment(object obj)
   {
      Hero hero = (Hero)obj;
      this.currentStarSystem.Empire.DepartmentOfEducation.OrderAssignHeroToStarSystem(hero, this.currentStarSystem);
      StarSystemManagementLine.HeroChoiceScreen.Hide(false);

      this.Refresh();
   }

   /// <summary>
   /// The unassign order is sent through the hero's own system's empire, and only when the hero has
   /// a system that belongs to an empire; the chooser is hidden and the row redrawn either way.
   /// </summary>
   public void AcknowledgeUnassignment(Hero hero)
   {
      if (hero.StarSystem != null && hero.StarSystem.Empire != null)
      {
         hero.StarSystem.Empire.DepartmentOfEducation.OrderUnassignHeroToStarSystem(hero);
      }
      StarSystemManagementLine.HeroChoiceScreen.Hide(false);

      this.Refresh();
   }

   /// <summary>
   /// After posting the heal order the row listens for the empire's hero collection to change, so
   /// the chooser refreshes once the order lands; the handler removes itself after one call.
   /// </summary>
   public void AcknowledgeHeal(object obj)
   {
      Hero hero = (Hero)obj;
      this.currentStarSystem.Empire.DepartmentOfEducation.OrderHeroHeal(hero);
      this.currentStarSystem.Empire.DepartmentOfEducation.MyHeroesCollectionChanged += this.DepartmentOfEducation_HeroesCollectionChanged;
   }

   /// <summary>
   /// Same one-shot listener as AcknowledgeHeal, for a clone order.
   /// </summary>
   public void AcknowledgeCloning(object obj)
   {
      Hero hero = (Hero)obj;
      this.currentStarSystem.Empire.DepartmentOfEducation.OrderHeroClone(hero);
      this.currentStarSystem.Empire.DepartmentOfEducation.MyHeroesCollectionChanged += this.DepartmentOfEducation_HeroesCollectionChanged;
   }


   /// <summary>
   /// Used only while selection mode is on; hands this row's system to the system picker.
   /// </summary>
   public void OnSelectLineCB(GameObject obj)
   {
      StarSystemChoiceScreen.ValidateSystemAssignment(this.currentStarSystem);
   }


   public void OnSelectProductionCB(GameObject obj)
   {
      this.tabPanel.ChangeTab("ProductionTab", this.StarSystem);
      StarSystemManagementLine.HighlightLine(this.LineHighlight);
   }


   public void OnSelectHangarCB(GameObject obj)
   {
      this.tabPanel.ChangeTab("HangarTab", this.StarSystem);
      StarSystemManagementLine.HighlightLine(this.LineHighlight);
   }

   
   /// <summary>
   /// The selected index is read against starSystemAssignations, which is why Load builds the
   /// drop-list items in that array's order.
   /// </summary>
   public void OnAIDroplistChangedCB(GameObject obj)
   {
      this.Empire.DepartmentOfTheInterior.OrderChangeStarSystemAssigntion(this.StarSystem, this.starSystemAssignations[this.AIDropList.OnSelectionItem].Name);
   }


   /// <summary>
   /// Redraws at most once per frame, however many events set the flag.
   /// </summary>
   protected virtual void Update()
   {
      if (this.IsDurty)
      {
         this.Refresh();
      }
   }


   /// <summary>
   /// Hides the previously highlighted row, shows the new one and remembers it; passing null only
   /// clears the old highlight.
   /// </summary>
   private static void HighlightLine(AGEcontrol newLine)
   {
      if (StarSystemManagementLine.PreviousLineHighlight != null)
      {
         StarSystemManagementLine.PreviousLineHighlight.Visible = false;
      }
      if (newLine != null)
      {
         newLine.Visible = true;
      }
      StarSystemManagementLine.PreviousLineHighlight = newLine;
   }


   /// <summary>
   /// All the event handlers below only set the dirty flag, leaving the redraw to Update.
   /// </summary>
   private void DepartmentOfDefense_HangarCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs args)
   {
      this.IsDurty = true;
   }


   private void CurrentStarSystem_PropertiesRefreshed(object sender)
   {
      this.IsDurty = true;
   }


   private void CurrentStarSystem_DescriptorCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs args)
   {
      this.IsDurty = true;
   }


   private void ConstructionQueue_CollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs args)
   {
      this.IsDurty = true;
   }


   /// <summary>
   /// The flag is cleared first, so even the early return for an unbound row stops Update from
   /// calling this every frame.
   /// </summary>
   private void Refresh()
   {
      this.IsDurty = false;

      #region Null StarSystem case
      if (this.currentStarSystem == null)
      {
         return;
      }
      #endregion

      #region Security
      // Neutral unless a fleet orbits the system; a hostile fleet gives Danger and wins over any
      // own armed fleet, which gives Protected.
      this.security = "StarSystemSecurityNeutral";
      ReadOnlyCollection<Fleet> fleets = this.currentStarSystem.OrbitingFleets;
      if(fleets.Count > 0)
      {
         bool containsEmpireFleet = false;
         bool hostileFleet = false;

         for (int i = 0; i < fleets.Count; ++i)
         {
            Fleet fleet = fleets[i];
            // Once a hostile fleet is found, later foreign fleets fall through to the
            // military-power check; the result is still Danger because hostility is tested first
            // below.
            if (!hostileFleet && fleet.Empire != this.currentStarSystem.Empire)
            {
               // Pirate fleets always count as hostile, without a diplomatic lookup.
               if(fleet.Empire.EmpirePlayerType == global::Empire.PlayerType.Pirates)
               {
                  hostileFleet = true;
               }
               else
               {
                  DiplomaticStatusDatatableElement diplomaticStatus = this.currentStarSystem.Empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(fleet.Empire, DiplomaticStatusDatatableElement.ColdWar);
                  // Both War and ColdWar with the fleet's empire count as hostile.
                  if (diplomaticStatus.Name == DiplomaticStatusDatatableElement.War || diplomaticStatus.Name == DiplomaticStatusDatatableElement.ColdWar)
                  {
                     hostileFleet = true;
                  }
               }
            }
            else if(!containsEmpireFleet && fleet.GetPropertyValue(SimulationObjectProperties.MilitaryPower) > 0)
            {
               containsEmpireFleet = true;
            }
         }  

         if (hostileFleet)
         {
            this.security = "StarSystemSecurityDanger";
         }
         else if (containsEmpireFleet)
         {
            this.security = "StarSystemSecurityProtected";
         } 
      }

      // The icon texture and the tooltip key share the same security name.
      this.SecurityValue.Image = AGEmanager.Instance.FindDynamicTexture(security);
      this.SecurityValue.Tooltip = "General:" + security;
      #endregion

      #region Population
      SystemInfoPanel.DisplayPopulationInfo(this.StarSystem, null,
      this.PopulationLabel, this.PopulationGaugeValue, this.PopulationGaugeValueBack, this.PopulationGainImage, this.PopulationStableImage, this.PopulationLossImage,
      this.PopulationGrowthHourglass, this.PopulationGrowthTurns);
      #endregion

      #region Approval
      // The approval value is clamped to 0–100 so it can drive the gauge directly: 120 becomes 100
      // and fills the bar, -5 becomes 0 and empties it.
      string approvalStatus = this.StarSystem.SimulationObject.GetDescriptorNameFromType("ApprovalStatus");
      float approvalAmount = this.StarSystem.SimulationObject.GetPropertyValue(SimulationObjectProperties.Approval);      
      approvalAmount      = Mathf.Clamp(approvalAmount, 0f, 100f);

      // The localized format text holds $Status and $Percent, which are replaced by the localized
      // status title and the formatted percentage.
      AGEcontrol.Localiser.LocalizeString("%StarSystemApprovalFormat", out this.ApprovalLabel.Text);
      string approvalState;
      AGEcontrol.Localiser.LocalizeString(this.guiDatatable.GetValue(approvalStatus).Title, out approvalState);
      this.ApprovalLabel.Text = this.ApprovalLabel.Text.Replace("$Status", approvalState);
      this.ApprovalLabel.Text = this.ApprovalLabel.Text.Replace("$Percent", GuiHelpers.FormatGui(approvalAmount));
      this.ApprovalLabel.Tooltip = "SystemVariable:ApprovalState";
      this.ApprovalLabel.TooltipClientData = this.StarSystem;


      AGEformAnchor anchor = this.ApprovalGauge.GetComponent<AGEformAnchor>();
      anchor.PercentRight = approvalAmount;
      // The gauge colour is read from the datatable entry for the current approval status.
      AGEutils.HexaKeyToColor(this.guiDatatable.GetValue(approvalStatus).ColorCode, ref this.ApprovalGauge.LocalColor);
      this.ApprovalGauge.Tooltip = "SystemVariable:" + SimulationObjectProperties.Approval;
      this.ApprovalGauge.TooltipClientData = this.StarSystem;

      // The back of the gauge shows the same tooltip as the gauge.
      this.ApprovalGaugeBack.DuplicateTooltip(this.ApprovalGauge);
      #endregion

      #region Hero
      // The card gets the shared inspection panel before its content is set.
      HeroCard card = this.HeroButton.GetComponent<HeroCard>();
      card.HeroInspectionPanel = StarSystemManagementLine.HeroInspectionPanel;
      card.SetContent(this.StarSystem.Hero, HeroCardMode.OVERVIEW, HeroAssignmentType.STAR_SYSTEM);
      if (this.selectionMode)
      {
         card.Image.Tooltip = string.Empty;
      }
      #endregion

      #region NetSystemVariables
      // Each label reads one net value from the star system; see PrintSystemVariable.
      this.PrintSystemVariable(SimulationObjectProperties.MoneyNet, this.DustLabel);
      this.PrintSystemVariable(SimulationObjectProperties.FoodSurplus, this.FoodLabel);
      this.PrintSystemVariable(SimulationObjectProperties.Production, this.IndustryLabel);
      this.PrintSystemVariable(SimulationObjectProperties.ScienceNet, this.ScienceLabel);
      #endregion


      #region StackedOverProduction
      // The gauge shows when either the stacked amount or the stacking factor is non-zero. The
      // fill is value / max, capped at 1: 30 of 60 gives 0.5, a fill of 50 and the normal colour,
      // while 70 of 60 is capped to 1, a full bar and the full colour.
      if (this.StarSystem.SimulationObject != null)
      {
         float value = this.StarSystem.SimulationObject.GetPropertyValue(SimulationObjectProperties.StackedOverProduction);
         if (Mathf.Abs(value) > float.Epsilon || Mathf.Abs(this.StarSystem.SimulationObject.GetPropertyValue(SimulationObjectProperties.OverProductionToStackFactor))>float.Epsilon)
         {
            float maxvalue = this.StarSystem.SimulationObject.GetPropertyValue(SimulationObjectProperties.StackedOverProductionMaxValue);
            float percentage = 0.0f;
            if (value > maxvalue)
            {
               value = maxvalue;
               percentage = 1f;
            }
            else
            {
               percentage = value / maxvalue;
            }

            if (percentage >= 0.99f)
            {
               this.StackedOverProductionGauge.LocalColor = this.FullStackedOverProductionColor;
            }
            else
            {
               this.StackedOverProductionGauge.LocalColor = this.StackedOverProductionColor;
            }
            this.StackedOverProductionGauge.GetComponent<AGEformAnchor>().PercentRight = 100f * percentage;

            this.StackedOverProductionContainer.Tooltip = "SystemVariable:" + SimulationObjectProperties.StackedOverProduction;
            this.StackedOverProductionContainer.TooltipClientData = this.StarSystem;
            this.StackedOverProductionContainer.Visible = true;
         }
         else
         {
            this.StackedOverProductionContainer.Visible = false;
         }
      }
      #endregion
      
      #region Production
      // Only the head of the queue is shown.
      if (this.constructionQueue.Length > 0)
      {
         Construction construction = this.constructionQueue.Peek();
         int turnCount = this.constructionQueue.GetConstructionRemainingTurn(construction);
         // A non-negative turn count is raised to at least 1, so 0 shows as 1; -1 shows the
         // infinite symbol instead of a number.
         if (turnCount >= 0)
         {
            turnCount = Mathf.Max(1, turnCount);
         }
         this.CurrentProductionNoProduction.Visible = false;
         this.CurrentProductionHourglass.Visible = true;

         if (turnCount == -1)
         {
            this.CurrentProductionRemainingTurns.Text = AGEmanager.Instance.FetchSymbol("Infinite");
         }
         else
         {
            this.CurrentProductionRemainingTurns.Text = GuiHelpers.FormatGui(turnCount);
         }
         
         this.CurrentProductionImage.Image = AGEmanager.Instance.FindDynamicTexture(construction.ConstructibleElement._GuiDatatableElement.Icon.Small);
         // Ship designs show their upper-cased name, with the revision appended from revision 2
         // onward, e.g. revision 3 adds " 3".
         if (construction.ConstructibleElement.Category == "ShipDesign")
         {
            ShipDesign shipDesign = construction.ConstructibleElement as ShipDesign;
            AGEcontrol.Localiser.LocalizeString(shipDesign.LocalizedName, out this.CurrentProductionTitle.Text);
            this.CurrentProductionTitle.Text = this.CurrentProductionTitle.Text.ToUpper();
            if (shipDesign.ModelRevision > 1)
            {
               this.CurrentProductionTitle.Text += " " + shipDesign.ModelRevision.ToString();
            }
         }
         else
         {
            string planetName = string.Empty;
            // Constructions placed on a planet get a prefix with the system name, the localized
            // planet number and a dash.
            if (construction.Context is Planet)
            {
               Planet planetContext = construction.Context as Planet;
               if (planetContext != null)
               {
                  planetName = planetContext.StarSystem.LocalizedName + " " + AGEcontrol.Localiser.LocalizeString("%PlanetNb" + planetContext.Index) + " - ";
               }
            }
            this.CurrentProductionTitle.Text = planetName + AGEcontrol.Localiser.LocalizeString(construction.ConstructibleElement._GuiDatatableElement.Title);
         }

         // Ship designs use their serial as the tooltip key; other constructibles use their name.
         if (construction.ConstructibleElement.Category == "ShipDesign")
         {
            this.CurrentProductionTitle.Tooltip = "ShipDesign:" + (construction.ConstructibleElement as ShipDesign).Serial;
         }
         else
         {
            this.CurrentProductionTitle.Tooltip = "Constructible:" + construction.ConstructibleElement.Name;
         }
         this.CurrentProductionTitle.TooltipClientData = this.StarSystem;

         this.CurrentProductionImage.DuplicateTooltip(this.CurrentProductionTitle);
      }
      else
      {
         this.CurrentProductionNoProduction.Visible = true;
         this.CurrentProductionHourglass.Visible = false;
         this.CurrentProductionRemainingTurns.Text = string.Empty;
         this.CurrentProductionImage.Image = null;
         this.CurrentProductionTitle.Text = string.Empty;

         this.CurrentProductionTitle.Tooltip = "General:StarSystemNoProduction";

         this.CurrentProductionNoProduction.DuplicateTooltip(this.CurrentProductionTitle);
         this.CurrentProductionImage.DuplicateTooltip(this.CurrentProductionTitle);
      }
      #endregion

      #region Hangar
      // The hangar count is the number of non-null slots; a null array shows 0.
      Ship[]hangar = this.StarSystem.Empire.DepartmentOfDefense.GetHangarByStarSystem(this.StarSystem.Index);
      if (hangar == null)
      {
         this.HangarValue.Text = "0";
      }
      else
      {
         int hangarCount = 0;
         for (int i = 0; i < hangar.Length; i++)
         {
            if (hangar[i] != null)
            {
               hangarCount++;
            }
         }
         this.HangarValue.Text = GuiHelpers.FormatGui(hangarCount);
      }
      #endregion


      // When the system has no assignation, the drop list shows the icon of the
      // "AIStarSystemAssignationNone" entry.
      AI_System systemAI = this.StarSystem.SystemAI as AI_System;
      if (systemAI != null)
      {
         var guiInfoDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();
         Diagnostics.Assert(null != guiInfoDatatable, "[StarSystemManagementLine] Load : Invalid null guiInfo datatable.");
      
         if(systemAI.Assignation == null)
         {
            this.AIDropList.Image = AGEmanager.Instance.FindDynamicTexture(guiInfoDatatable.GetValue("AIStarSystemAssignationNone").Icon.Small);
         }
         else
         {
            this.AIDropList.Image = AGEmanager.Instance.FindDynamicTexture(guiInfoDatatable.GetValue(systemAI.Assignation.Name).Icon.Small);
         }
      }

      // Runs last so it can override the hero button after the hero card has been filled.
      canChangeHeroImpl();
   }
#region Refactorisation for ExpansionPack
   /// <summary>
   /// The base game never restricts hero changes.
   /// </summary>
   private void CanChangeHero_Vanilla()
   {
   }
   /// <summary>
   /// For a Harmony empire the hero button is disabled and given a tooltip explaining why.
   /// </summary>
   private void CanChangeHero_Xp1()
   {
      if (this.Empire.SimulationObject.Tags.Contains("AffinityHarmony"))
      {
         this.HeroButton.Enable = false;
         this.HeroButton.Tooltip = "General:HarmonyChangeHeroDisabled";
      }
   }
#endregion

   /// <summary>
   /// Writes the formatted value with a fixed prefix, and points the tooltip at the same variable
   /// with the system as its data. For MoneyNet on a Harmony empire, the tooltip is replaced by a
   /// Harmony-specific one.
   /// </summary>
   private void PrintSystemVariable(string variable, AGEcontrol label)
   {
      float value = this.StarSystem.GetPropertyValue(variable);      
      label.Text = @"#33CCFF#" + GuiHelpers.FormatGui(value);
      label.Tooltip = "SystemVariable:" + variable;
      label.TooltipClientData = this.StarSystem;
      if (variable == "MoneyNet" &&
         this.StarSystem.Empire.SimulationObject.Tags.Contains("AffinityHarmony"))
      {
         label.Tooltip = "General:SystemVariableMoneyNetHarmony";
      }
   }
   
   /// <summary>
   /// One-shot listener added by AcknowledgeHeal or AcknowledgeCloning: it refreshes the hero
   /// chooser, then unsubscribes itself.
   /// </summary>
   private void DepartmentOfEducation_HeroesCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs args)
   {
      HeroChoiceScreen.Refresh();

      currentStarSystem.Empire.DepartmentOfEducation.MyHeroesCollectionChanged -= this.DepartmentOfEducation_HeroesCollectionChanged;
   }

   private delegate void CanChangeHeroHandler();
   private delegate void LoadHandler(StarSystem starSystem, TabPanelController tabPanel);
}
