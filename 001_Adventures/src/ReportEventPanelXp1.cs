/*
 * Shows a popup for two kinds of combat report mail, a land invasion and a bombing, and configures
 * the matching event icons. Load reads the panel's full height, derives a minimum height and
 * records where both area titles start. LoadGame records the local player's empire. Refresh splits
 * the mail body on commas and fills the top and bottom areas. It also grows a reusable pool of
 * item controls for lost improvements, and each case ends with RefreshPanelDimensions. That method
 * sizes and positions the panel and stores the y that Show reapplies. UnloadGame destroys the
 * pooled items, and Hide releases the report picture.
 */
using System;
using UnityEngine;

public class ReportEventPanelXp1 : EventPanel
{
    public AGEcontrol ReportEventTitle;
    public AGEcontrol ReportEventImage;

    /// <summary>
    /// Top area: the invader's losses in an invasion report, but the defender's losses in a bombing
    /// report.
    /// </summary>
    public AGEcontrol TopAreaTitle;
    public AGEcontrol TopAreaDescription;
    public AGEcontrolScrollView TopAreaScrollview;
    public AGEcontrol TopAreaTable;
    public AGEcontrol TopAreaBg;
    public AGEcontrol TopAreaLineLabel1;
    public AGEcontrol TopAreaLineValue1;
    public AGEcontrol TopAreaLineLabel2;
    public AGEcontrol TopAreaLineValue2;
    public AGEcontrol TopAreaLineLabel3;
    public AGEcontrol TopAreaLineValue3;

    /// <summary>
    /// Bottom area: the defender's losses, used only by the invasion report and hidden entirely for
    /// bombing.
    /// </summary>
    public AGEcontrol BottomAreaTitle;
    public AGEcontrolScrollView BottomAreaScrollview;
    public AGEcontrol BottomAreaTable;
    public AGEcontrol BottomAreaBg;
    public AGEcontrol BottomAreaLineLabel1;
    public AGEcontrol BottomAreaLineValue1;
    public AGEcontrol BottomAreaLineLabel2;
    public AGEcontrol BottomAreaLineValue2;
    public AGEcontrol BottomAreaLineLabel3;
    public AGEcontrol BottomAreaLineValue3;

    public AGEcontrol ButtonsBg;
    public AGEcontrolButton MinimizeButton;
    public AGEcontrolButton CancelButton;

    /// <summary>
    /// Template cloned into TopAreaTable or BottomAreaTable, once per lost-item icon. Clones stay
    /// under their table and are reused by later refreshes until UnloadGame destroys them.
    /// </summary>
    public Transform ItemPrefab = null;

    public Texture2D CaptionInvasionTexture = null;
    public Texture2D CaptionBombingTexture = null;
    public Texture2D CaptionRazingTexture = null;

    /// <summary>
    /// Holds the last bombing tooltip text built by ConfigureEventIcon.
    /// </summary>
    protected string format;
    /// <summary>
    /// Local player's empire, set in LoadGame. Refresh compares it by reference with the invading
    /// empire to choose between invader-side and defender-side wording.
    /// </summary>
    private Empire currentEmpire = null;

    /// <summary>
    /// Vertical gap in pixels between stacked rows, also used in the minimum-height deduction in
    /// Load.
    /// </summary>
    private float margin = 4f; // pixels
    /// <summary>
    /// Panel height as laid out in the scene, read once in Load.
    /// </summary>
    private float maxHeight = 0f;
    /// <summary>
    /// Height with the optional rows removed. RefreshPanelDimensions starts from this value and
    /// adds back each visible row.
    /// </summary>
    private float minHeight = 0f;
    /// <summary>
    /// Original y of the area titles, captured in Load. The invasion layout overwrites
    /// BottomAreaTitle.Position.y, so it starts from bottomAreaYAnchor to keep repeated refreshes
    /// from piling offsets onto one another.
    /// </summary>
    private float topAreaYAnchor = 0f;
    private float bottomAreaYAnchor = 0f;
    /// <summary>
    /// Panel y computed by RefreshPanelDimensions and reapplied by Show. It stays 0 until the first
    /// refresh.
    /// </summary>
    private float newY = 0f;


    public override void Load()
    {
        base.Load();

        // Subjects this panel handles; Refresh and ConfigureEventIcon switch on these same two
        // strings.
        this.EventTypes = new string[2] { "Event.ReportInvasion", "Event.ReportBombing" };

        // init geometry parameters
        this.maxHeight = this.AGEcontrol.Position.height;
        // Subtracts the title, first two lines and scroll view of both areas, plus 2 * margin * 4
        // = 32 pixels. Example: height 400, titles and lines of 20 each, and scroll views of 60
        // give 400 - 120 - 120 - 32 = 128. The third lines are not deducted.
        this.minHeight = this.maxHeight - TopAreaTitle.Position.height - TopAreaLineLabel1.Position.height
                        - TopAreaLineLabel2.Position.height - TopAreaScrollview.Position.height
                        - BottomAreaTitle.Position.height - BottomAreaLineLabel1.Position.height
                        - BottomAreaLineLabel2.Position.height - BottomAreaScrollview.Position.height
                        - (2f * margin * 4f);
        // Must run before any Refresh, because the invasion layout moves BottomAreaTitle and would
        // otherwise change the anchor it reads.
        this.topAreaYAnchor = TopAreaTitle.Position.y;
        this.bottomAreaYAnchor = BottomAreaTitle.Position.y;
    }

    public override void LoadGame()
    {
        // The flag only supplies the expected value true, so the second assert requires the
        // session to be ready before the local player is read.
        bool requiresNotNull = true;

        base.LoadGame();

        ISessionService service = _Services.GetService<ISessionService>();
        Diagnostics.Assert(service != null);
        Diagnostics.Assert(requiresNotNull == service.Ready);
        this.currentEmpire = service.LocalPlayer.Empire;
    }

    public override void UnloadGame()
    {
        base.UnloadGame();
        this.currentEmpire = null;
        // Destroys the pooled item controls, so the next game's first refresh rebuilds them from a
        // child count of zero.
        this.TopAreaTable.DestroyAllChildren();
        this.BottomAreaTable.DestroyAllChildren();
    }

    public override void Show(params object[] parameters)
    {
        base.Show(parameters);
        // Reapplies the y stored by the last RefreshPanelDimensions after the base show. Before
        // any refresh, this places the panel at y 0.
        this.AGEcontrol.Position.y = this.newY;
    }

    public override void Hide()
    {
        base.Hide();

        // Releases the picture through AGEmanager by its texture name and then clears it, so a
        // second Hide releases nothing. The picture released here is the one assigned at the end
        // of Refresh.
        if (this.ReportEventImage.Image != null)
        {
            AGEmanager.Instance.ReleaseDynamicTexture(this.ReportEventImage.Image.name);
            this.ReportEventImage.Image = null;
        }
    }

    public override void Refresh()
    {
        Diagnostics.Assert(null != this.CurrentEvent);
        Diagnostics.Assert(this.CurrentEvent.Message != null);

        string systemName = string.Empty;
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(gameService != null);

        // The body is a comma-separated record: [0] star system id, [1] invaded empire index, [2]
        // invading empire index, then subject-specific fields from [3] on. A missing field throws
        // IndexOutOfRangeException, and a non-numeric one makes int.Parse throw FormatException.
        string[] reportElements = this.CurrentEvent.Message.Body.Split(',');

        int systemId = int.Parse(reportElements[0]);
        StarSystem starSystem = gameService.Game.Galaxy.StarSystems[systemId];
        systemName = starSystem.LocalizedName;

        int invadingEmpireIndex = int.Parse(reportElements[2]);
        int invadedEmpireIndex = int.Parse(reportElements[1]);

        // The invading empire comes from field 2 and the invaded empire from field 1.
        Empire invadingEmpire = gameService.Game.Galaxy.Empires[invadingEmpireIndex];
        Empire invadedEmpire = gameService.Game.Galaxy.Empires[invadedEmpireIndex];

        string invadedEmpireColorTag = string.Empty;
        string invadingEmpireColorTag = string.Empty;
        // Turns each empire colour into a text colour tag; the name replacements below open with
        // that tag and close with #REVERT#.
        AGEutils.ColorToHexaKey(invadedEmpire.Color, out invadedEmpireColorTag);
        AGEutils.ColorToHexaKey(invadingEmpire.Color, out invadingEmpireColorTag);

        // Default picture. It is kept when no subject-specific bitmap loads, or when the subject
        // matches neither case.
        Texture2D bgTexture2D = Resources.Load("Gui/DynamicBitmaps/Events/AchievementEmpireDeath") as Texture2D;

        // what was the report about?
        switch (this.CurrentEvent.Message.Subject)
        {
            case "Event.ReportInvasion":
                ConstructibleElement constructibleElement;
                IConstructibleElementDatatable constructibleElementDatatable = _Datatables.GetDatatable<IConstructibleElementDatatable>();
                Diagnostics.Assert(null != constructibleElementDatatable);

                #region string parsing
                // losses
                bool invasionSuccess = bool.Parse(reportElements[3]);
                // Field 3 is the success flag, read by bool.Parse, which ignores case. Fields 4-8
                // are defender lost troops and improvements, then invader lost troops, fighters
                // and bombers. Fields 9-13 are the five matching totals in the same order.
                int defenderLostTroops = int.Parse(reportElements[4]);
                int defenderLostImprovements = int.Parse(reportElements[5]);
                int invaderLostTroops = int.Parse(reportElements[6]);
                int invaderLostFighters = int.Parse(reportElements[7]);
                int invaderLostBombers = int.Parse(reportElements[8]);

                // totals
                int defenderTotalTroops = int.Parse(reportElements[9]);
                int defenderTotalImprovements = int.Parse(reportElements[10]);
                int invaderTotalTroops = int.Parse(reportElements[11]);
                int invaderTotalFighters = int.Parse(reportElements[12]);
                int invaderTotalBombers = int.Parse(reportElements[13]);

                // text elements
                string lostImprovements = reportElements[14];
                #endregion

                // Field 14, read just above, is the semicolon-separated list of lost improvement
                // names. Because the body was split on commas, those names cannot contain commas.
                // OperationResult picks both the localization key suffix and the bitmap name.
                string OperationResult = invasionSuccess ? "Success" : "Fail";
                float currentOwnership = starSystem.CurrentOwnership;

                // Grows the pool to defenderLostTroops + defenderLostImprovements controls,
                // starting from the current child count so existing clones are reused and none are
                // removed. Example: with 3 children and 2 + 4 needed, it creates 3 more (i = 3, 4,
                // 5).
                for (int i = this.BottomAreaTable.GetChildrenControls().Count; i < defenderLostTroops + defenderLostImprovements; i++)
                {
                    Transform result = UnityEngine.Object.Instantiate(this.ItemPrefab) as Transform;

                    if (result != null)
                    {
                        // The clone is named from the loop index, and Init runs only after it is
                        // reparented under the table.
                        result.name = "1_Completed" + i;
                        result.parent = this.BottomAreaTable.transform;
                        result.GetComponent<AGEcontrol>().Init();
                    }
                }

                // Hides every pooled item, including any left over from an earlier report, before
                // showing one item per lost name.
                for (int i = 0; i < this.BottomAreaTable.GetChildrenControls().Count; i++)
                {
                    this.BottomAreaTable.GetChildrenControls()[i].Visible = false;
                }

                // Splitting an empty string yields one empty element, hence the emptiness check
                // before showing items. Item i matches name i. A name that doesn't resolve still
                // leaves item i visible, with whatever image and tooltip it already held.
                string[] lostImprovementsList = lostImprovements.Split(';');
                if (!string.IsNullOrEmpty(lostImprovements))
                {
                    for (int i = 0; i < lostImprovementsList.Length; i++)
                    {
                        this.BottomAreaTable.GetChildrenControls()[i].Visible = true;

                        // Names are resolved through the industry department of the star system's
                        // current empire.
                        constructibleElement = starSystem.Empire.DepartmentOfIndustry.ResolveConstructibleElementByName(lostImprovementsList[i]);
                        if (constructibleElement != null)
                        {
                            // Shows the element's small icon, and sets a Constructible tooltip
                            // that receives the star system as client data.
                            this.BottomAreaTable.GetChildrenControls()[i].Image = AGEmanager.Instance.FindDynamicTexture(constructibleElement._GuiDatatableElement.Icon.Small, false);
                            this.BottomAreaTable.GetChildrenControls()[i].Text = string.Empty;
                            this.BottomAreaTable.GetChildrenControls()[i].Tooltip = "Constructible:" + ((string)constructibleElement.Name);
                            this.BottomAreaTable.GetChildrenControls()[i].TooltipClientData = starSystem;
                        }
                    }
                }

                //invader section visible elements
                this.TopAreaScrollview.Visible = false;
                // Invasion hides the top list, so the invader side shows only the troop line and
                // the fighter line.
                this.TopAreaBg.Visible = false;
                this.TopAreaLineLabel2.Visible = true;
                this.TopAreaLineValue2.Visible = true;
                this.TopAreaLineLabel3.Visible = false;
                this.TopAreaLineValue3.Visible = false;

                //defender section visible elements
                this.BottomAreaTitle.Visible = true;
                // The defender's improvement list appears only when improvements were lost. The
                // third bottom line stays hidden in both branches.
                if (defenderLostImprovements != 0)
                {
                    this.BottomAreaLineLabel3.Visible = false;
                    this.BottomAreaScrollview.Visible = true;
                    this.BottomAreaBg.Visible = true;
                }
                else
                {
                    this.BottomAreaLineLabel3.Visible = false;
                    this.BottomAreaScrollview.Visible = false;
                    this.BottomAreaBg.Visible = false;
                }

                this.BottomAreaLineLabel1.Visible = true;
                this.BottomAreaLineValue1.Visible = true;
                this.BottomAreaLineLabel2.Visible = true;
                this.BottomAreaLineValue2.Visible = true;
                this.BottomAreaLineValue3.Visible = false;

                // place elements relative to the panel anchor
                this.BottomAreaTitle.Position.y = this.bottomAreaYAnchor - margin - (this.TopAreaScrollview.Position.height);
                this.BottomAreaLineLabel1.Position.y = this.BottomAreaTitle.Position.y + margin + this.BottomAreaTitle.Position.height;
                this.BottomAreaLineValue1.Position.y = this.BottomAreaLineLabel1.Position.y;
                this.BottomAreaLineLabel2.Position.y = this.BottomAreaLineLabel1.Position.y + margin + this.BottomAreaLineLabel1.Position.height;
                this.BottomAreaLineValue2.Position.y = this.BottomAreaLineLabel2.Position.y;
                this.BottomAreaLineLabel3.Position.y = this.BottomAreaLineLabel2.Position.y + this.BottomAreaLineLabel2.Position.height;
                this.BottomAreaLineValue3.Position.y = this.BottomAreaLineLabel3.Position.y;
                this.BottomAreaScrollview.Position.y = this.BottomAreaLineLabel3.Position.y;
                this.BottomAreaBg.Position.y = this.BottomAreaLineLabel3.Position.y;

                #region localize the report contents
                // The $System placeholder in PanelTitle is filled further down.
                AGEcontrol.Localiser.LocalizeString("%LandInvasionReportTitle", out this.PanelTitle.Text);

                // Compares by reference with the local empire. The invader sees its own wording,
                // plus the current ownership in blue; any other viewer gets the defender wording.
                // Example: a failed invasion seen by the invader uses
                // %InvasionReportEventInvaderSideFailFormat.
                if (this.currentEmpire == invadingEmpire)
                {
                    AGEcontrol.Localiser.LocalizeString("%InvasionReportEventInvaderSide" + OperationResult + "Format", out this.ReportEventTitle.Text);
                    this.ReportEventTitle.Text = this.ReportEventTitle.Text.Replace("$Ownership", "#33CDFF#" + GuiHelpers.FormatGui(currentOwnership, true, false) + "#REVERT#");
                }
                else
                {
                    AGEcontrol.Localiser.LocalizeString("%InvasionReportEventDefenderSide" + OperationResult + "Format", out this.ReportEventTitle.Text);
                }

                AGEcontrol.Localiser.LocalizeString("%ReportEventInvaderLossesFormat", out this.TopAreaTitle.Text);
                AGEcontrol.Localiser.LocalizeString("General:ReportEventInvaderLosses", out this.TopAreaTitle.Tooltip);
                AGEcontrol.Localiser.LocalizeString("%ReportEventDefenderLossesFormat", out this.BottomAreaTitle.Text);
                AGEcontrol.Localiser.LocalizeString("General:ReportEventDefenderLosses", out this.BottomAreaTitle.Tooltip);

                this.PanelTitle.Text = this.PanelTitle.Text.Replace("$System", "#33CDFF#" + systemName + "#REVERT#");
                // Empire names are upper-cased in the headline, but left as they are in the area
                // titles below.
                this.ReportEventTitle.Text = this.ReportEventTitle.Text.Replace("$InvadedEmpire", invadedEmpireColorTag + GuiHelpers.GetEmpireName(invadedEmpire.Player, invadedEmpire.Player.Faction).ToUpper() + "#REVERT#");
                this.ReportEventTitle.Text = this.ReportEventTitle.Text.Replace("$InvadingEmpire", invadingEmpireColorTag + GuiHelpers.GetEmpireName(invadingEmpire.Player, invadingEmpire.Player.Faction).ToUpper() + "#REVERT#");

                this.TopAreaTitle.Text = this.TopAreaTitle.Text.Replace("$InvadingEmpire", invadingEmpireColorTag + GuiHelpers.GetEmpireName(invadingEmpire.Player, invadingEmpire.Player.Faction) + "#REVERT#");
                this.BottomAreaTitle.Text = this.BottomAreaTitle.Text.Replace("$InvadedEmpire", invadedEmpireColorTag + GuiHelpers.GetEmpireName(invadedEmpire.Player, invadedEmpire.Player.Faction) + "#REVERT#");

                // Plain summary of all the parsed values, with DEFENDER and ATTACKER headers
                // coloured by inline tags.
                this.TopAreaDescription.Text = string.Format(
                                                            "State={0}\n" +
                                                            "#A000FF#DEFENDER#REVERT#\n" +
                                                            "PopulationLoss={1}/{2}\n" +
                                                            "ImprovementLoss={3}/{4}\n" +
                                                            "#A000FF#ATTACKER#REVERT#\n" +
                                                            "TroopsLoss={5}/{6}\n" +
                                                            "FightersLoss={7}/{8}\n" +
                                                            "BombersLoss={9}/{10}\n",
                                                            OperationResult,
                                                            defenderLostTroops, defenderTotalTroops,
                                                            defenderLostImprovements, defenderTotalImprovements,
                                                            invaderLostTroops, invaderTotalTroops,
                                                            invaderLostFighters, invaderTotalFighters,
                                                            invaderLostBombers, invaderTotalBombers,
                                                            lostImprovements);

                this.TopAreaLineLabel1.Text = "%ReportPanelTroopsTitle";
                // Each value line reads '<lost> <symbol> (<remaining label> <total - lost>
                // <symbol>)'. Example: 3 troops lost out of 10 shows 3, then 7 remaining.
                this.TopAreaLineValue1.Text = string.Format("{0} {1} ({2} {3} {4})",
                                                            invaderLostTroops, AGEmanager.Instance.FetchSymbol("LostTroops"),
                                                            AGEcontrol.Localiser.LocalizeString("%ReportPanelRemaining"), invaderTotalTroops - invaderLostTroops, AGEmanager.Instance.FetchSymbol("Population"));
                // Label and value share one tooltip key.
                this.TopAreaLineLabel1.Tooltip = this.TopAreaLineValue1.Tooltip = "General:ReportPanelLostTroops";

                this.TopAreaLineLabel2.Text = "%ReportPanelFightersAndBombersTitle";
                // This line shows fighter counts only; bomber numbers appear only in the summary
                // text.
                this.TopAreaLineValue2.Text = string.Format("{0} {1} ({2} {3} {4})",
                                                            invaderLostFighters, AGEmanager.Instance.FetchSymbol("LostSubShips"), AGEcontrol.Localiser.LocalizeString("%ReportPanelRemaining"),
                                                            invaderTotalFighters - invaderLostFighters, AGEmanager.Instance.FetchSymbol("SubShips"));
                this.TopAreaLineLabel2.Tooltip = this.TopAreaLineValue2.Tooltip = "General:ReportPanelLostFightersAndBombers";

                // Loads ReportEventLandInvasionSuccess or ReportEventLandInvasionFail; if the load
                // returns null, the default picture is kept.
                string imageName = string.Format("Gui/DynamicBitmaps/Events/ReportEventLandInvasion{0}", OperationResult);
                Texture2D _texture2D = Resources.Load(imageName) as Texture2D;
                if (null != _texture2D)
                {
                    bgTexture2D = _texture2D;
                }

                this.BottomAreaLineLabel1.Text = "%PopulationTitle";
                this.BottomAreaLineValue1.Text = string.Format("{0} {1} ({2} {3} {4})",
                                                            defenderLostTroops, AGEmanager.Instance.FetchSymbol("LostTroops"), AGEcontrol.Localiser.LocalizeString("%ReportPanelRemaining"),
                                                            defenderTotalTroops - defenderLostTroops, AGEmanager.Instance.FetchSymbol("Population"));
                this.BottomAreaLineLabel1.Tooltip = this.BottomAreaLineValue1.Tooltip = "General:ReportPanelLostPopulation";

                this.BottomAreaLineLabel2.Text = "%ReservePanelImprovementsFormat";
                this.BottomAreaLineValue2.Text = string.Format("{0} {1} ({2} {3} {4})",
                                                            defenderLostImprovements, AGEmanager.Instance.FetchSymbol("LostImprovements"), AGEcontrol.Localiser.LocalizeString("%ReportPanelRemaining"),
                                                            defenderTotalImprovements - defenderLostImprovements, AGEmanager.Instance.FetchSymbol("Improvements"));
                this.BottomAreaLineLabel2.Tooltip = this.BottomAreaLineValue2.Tooltip = "General:ReportPanelLostImprovements";

                this.BottomAreaLineLabel3.Text = "%ReportPanelDetailsTitle";

                // Must come after every Visible change above, because the height it computes
                // depends on which rows are visible.
                this.RefreshPanelDimensions();
                #endregion
                break;

            case "Event.ReportBombing":
                #region string parsing
                // Fields 3-7 are the bombing type string, the hit count, the lost and total item
                // counts, and the semicolon-separated names of the lost items.
                string type = reportElements[3];
                int hits = int.Parse(reportElements[4]);
                int lostItems = int.Parse(reportElements[5]);
                int totalItems = int.Parse(reportElements[6]);
                string lostItemsNames = reportElements[7];
                #endregion

                // Same pool growth as in the invasion case, but on the top table and sized to
                // lostItems.
                for (int i = this.TopAreaTable.GetChildrenControls().Count; i < lostItems; i++)
                {
                    Transform result = UnityEngine.Object.Instantiate(this.ItemPrefab) as Transform;

                    if (result != null)
                    {
                        result.name = "1_Completed" + i;
                        result.parent = this.TopAreaTable.transform;
                        result.GetComponent<AGEcontrol>().Init();
                    }
                }

                // Hides every pooled top item before any are shown again.
                for (int i = 0; i < this.TopAreaTable.GetChildrenControls().Count; i++)
                {
                    this.TopAreaTable.GetChildrenControls()[i].Visible = false;
                }

                // Item icons are filled only for the improvement-destroying type; other types
                // leave every item hidden.
                if (type == "Bomb.DestroyImprovements" && !string.IsNullOrEmpty(lostItemsNames))
                {
                    ConstructibleElement destroyedElement;
                    IConstructibleElementDatatable destroyedElementDatatable = _Datatables.GetDatatable<IConstructibleElementDatatable>();
                    Diagnostics.Assert(null != destroyedElementDatatable);

                    string[] lostItemsList = lostItemsNames.Split(';');

                    for (int i = 0; i < lostItemsList.Length; i++)
                    {
                        this.TopAreaTable.GetChildrenControls()[i].Visible = true;

                        destroyedElement = starSystem.Empire.DepartmentOfIndustry.ResolveConstructibleElementByName(lostItemsList[i]);
                        if (destroyedElement != null)
                        {
                            this.TopAreaTable.GetChildrenControls()[i].Image = AGEmanager.Instance.FindDynamicTexture(destroyedElement._GuiDatatableElement.Icon.Small, false);
                            this.TopAreaTable.GetChildrenControls()[i].Text = string.Empty;
                            this.TopAreaTable.GetChildrenControls()[i].Tooltip = "Constructible:" + ((string)destroyedElement.Name);
                            this.TopAreaTable.GetChildrenControls()[i].TooltipClientData = starSystem;
                        }
                    }
                }

                this.TopAreaLineLabel2.Visible = false;
                this.TopAreaLineValue2.Visible = false;
                // The top list shows only when improvements were destroyed and lostItems is
                // positive. The third top line is hidden in both branches.
                if (type == "Bomb.DestroyImprovements" && lostItems > 0)
                {
                    this.TopAreaLineLabel3.Visible = false;
                    this.TopAreaLineValue3.Visible = false;
                    this.TopAreaScrollview.Visible = true;
                    this.TopAreaBg.Visible = true;
                }
                else
                {
                    this.TopAreaLineLabel3.Visible = false;
                    this.TopAreaLineValue3.Visible = false;
                    this.TopAreaScrollview.Visible = false;
                    this.TopAreaBg.Visible = false;
                }

                // A bombing report uses only the top area. Hiding the bottom title also stops
                // RefreshPanelDimensions from adding any bottom height.
                this.BottomAreaTitle.Visible = false;
                this.BottomAreaLineLabel1.Visible = false;
                this.BottomAreaLineValue1.Visible = false;
                this.BottomAreaLineLabel2.Visible = false;
                this.BottomAreaLineValue2.Visible = false;
                this.BottomAreaLineLabel3.Visible = false;
                this.BottomAreaLineValue3.Visible = false;
                this.BottomAreaScrollview.Visible = false;
                this.BottomAreaBg.Visible = false;

                this.TopAreaLineLabel3.Position.y = this.TopAreaLineLabel1.Position.y + this.TopAreaTitle.Position.height;
                this.TopAreaScrollview.Position.y = this.TopAreaLineLabel3.Position.y;
                this.TopAreaBg.Position.y = this.TopAreaLineLabel3.Position.y;

                #region localize the report contents
                // In a bombing report, the top area carries the defender's losses, with the
                // defender title and tooltip.
                AGEcontrol.Localiser.LocalizeString("%BombingReportTitle", out this.PanelTitle.Text);
                AGEcontrol.Localiser.LocalizeString("%ReportEventDefenderLossesFormat", out this.TopAreaTitle.Text);
                AGEcontrol.Localiser.LocalizeString("General:ReportEventDefenderLosses", out this.TopAreaTitle.Tooltip);

                // The local invader gets the invader wording; any other viewer gets the defender
                // wording.
                if (this.currentEmpire == invadingEmpire)
                {
                    AGEcontrol.Localiser.LocalizeString("%BombingReportEventInvaderSideFormat", out this.ReportEventTitle.Text);
                }
                else
                {
                    AGEcontrol.Localiser.LocalizeString("%BombingReportEventDefenderSideFormat", out this.ReportEventTitle.Text);
                }

                // Here $System is filled in the headline rather than in PanelTitle.
                this.ReportEventTitle.Text = this.ReportEventTitle.Text.Replace("$System", "#33CDFF#" + systemName + "#REVERT#");
                this.ReportEventTitle.Text = this.ReportEventTitle.Text.Replace("$InvadedEmpire", invadedEmpireColorTag + GuiHelpers.GetEmpireName(invadedEmpire.Player, invadedEmpire.Player.Faction).ToUpper() + "#REVERT#");
                this.ReportEventTitle.Text = this.ReportEventTitle.Text.Replace("$InvadingEmpire", invadingEmpireColorTag + GuiHelpers.GetEmpireName(invadingEmpire.Player, invadingEmpire.Player.Faction).ToUpper() + "#REVERT#");

                this.TopAreaTitle.Text = this.TopAreaTitle.Text.Replace("$InvadedEmpire", invadedEmpireColorTag + GuiHelpers.GetEmpireName(invadedEmpire.Player, invadedEmpire.Player.Faction) + "#REVERT#");

                // Hits appear first through argument {4}, ahead of the type, losses and names.
                this.TopAreaDescription.Text = string.Format("Hits: {4}\n" +
                                                             "Type: {0}\n" +
                                                             "Losses: {1}/{2}\n" +
                                                             "Params: {3}", type, lostItems, totalItems, lostItemsNames, hits);

                // The bitmap name is the type appended to the path. Example:
                // Bomb.DestroyImprovements loads
                // Gui/DynamicBitmaps/Events/ReportEventBomb.DestroyImprovements.
                string bombingImageName = string.Format("Gui/DynamicBitmaps/Events/ReportEvent{0}", type);
                Texture2D bombingTexture2D = Resources.Load(bombingImageName) as Texture2D;
                if (null != bombingTexture2D)
                {
                    bgTexture2D = bombingTexture2D;
                }

                // Any type other than destroying improvements is shown as a population loss.
                if (type == "Bomb.DestroyImprovements")
                {
                    this.TopAreaLineLabel1.Text = "%ReservePanelImprovementsFormat";
                    this.TopAreaLineValue1.Text = string.Format("{0} {1} ({2} {3} {4})",
                                                            lostItems, AGEmanager.Instance.FetchSymbol("LostImprovements"), AGEcontrol.Localiser.LocalizeString("%ReportPanelRemaining"),
                                                            totalItems - lostItems, AGEmanager.Instance.FetchSymbol("Improvements"));
                    this.TopAreaLineLabel1.Tooltip = this.TopAreaLineValue1.Tooltip = "General:ReportPanelLostImprovements";
                }
                else
                {
                    this.TopAreaLineLabel1.Text = "%PopulationTitle";
                    this.TopAreaLineValue1.Text = string.Format("{0} {1} ({2} {3} {4})",
                                                            lostItems, AGEmanager.Instance.FetchSymbol("LostTroops"), AGEcontrol.Localiser.LocalizeString("%ReportPanelRemaining"),
                                                            totalItems - lostItems, AGEmanager.Instance.FetchSymbol("Population"));
                    this.TopAreaLineLabel1.Tooltip = this.TopAreaLineValue1.Tooltip = "General:ReportPanelLostPopulation";
                }

                this.TopAreaLineLabel3.Text = "%ReportPanelDetailsTitle";
                this.TopAreaLineValue3.Text = string.Empty;

                // Runs after all visibility for the bombing layout has been set.
                this.RefreshPanelDimensions();
                #endregion
                break;
        }

        // Shared by both cases and the fallback; Hide later releases this picture by name.
        this.ReportEventImage.Image = bgTexture2D;
    }

    public override bool ConfigureEventIcon(EventIcon eventIcon, Mail eventMessage)
    {
        // Only when the base accepts the icon is the caption group hidden, then shown again with a
        // subject-specific caption texture and tooltip. Other subjects keep the group hidden. The
        // method returns the base result unchanged.
        if (base.ConfigureEventIcon(eventIcon, eventMessage))
        {
            eventIcon.CaptionGroup.Visible = false;
            eventIcon.CaptionIcon.Visible = true;
            switch (eventMessage.Subject)
            {
                case "Event.ReportInvasion":
                    eventIcon.ConfigureTooltip("%LandInvasionReportEventTooltipTitle");
                    // Looks up the dynamic texture by the name of the caption texture assigned in
                    // the inspector.
                    eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(this.CaptionInvasionTexture.name, false);
                    eventIcon.CaptionIcon.Visible = true;
                    eventIcon.CaptionGroup.Visible = true;
                    break;
                case "Event.ReportBombing":
                    // The $System placeholder is replaced by an empty blue colour span, and the
                    // result is also kept in the format field.
                    this.format = AGEcontrol.Localiser.LocalizeString("%BombingReportEventTooltipTitle").Replace("$System", "#33CDFF##REVERT#");
                    eventIcon.ConfigureTooltip(this.format);

                    eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(this.CaptionBombingTexture.name, false);
                    eventIcon.CaptionIcon.Visible = true;
                    eventIcon.CaptionGroup.Visible = true;
                    break;
            }

            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Starts from minHeight. For each area whose title is visible, it adds the title plus 4, each
    /// visible value line plus 4, and the scroll view when visible. Example: minHeight 128 with a
    /// visible top title and two lines of 20, and no scroll view, gives 128 + 24 + 24 + 24 = 200.
    /// </summary>
    private void RefreshPanelDimensions()
    {
        float finalHeight = this.minHeight;

        if (this.TopAreaTitle.Visible)
        {
            finalHeight += this.TopAreaTitle.Position.height + 4f;
            finalHeight += this.TopAreaLineValue1.Visible ? this.TopAreaLineValue1.Position.height + 4f : 0f;
            finalHeight += this.TopAreaLineValue2.Visible ? this.TopAreaLineValue2.Position.height + 4f : 0f;
            finalHeight += this.TopAreaLineValue3.Visible ? this.TopAreaLineValue3.Position.height + 4f : 0f;
            finalHeight += this.TopAreaScrollview.Visible ? this.TopAreaScrollview.Position.height : 0f;
        }

        if (this.BottomAreaTitle.Visible)
        {
            finalHeight += this.BottomAreaTitle.Position.height + 4f;
            finalHeight += this.BottomAreaLineValue1.Visible ? this.BottomAreaLineValue1.Position.height + 4f : 0f;
            finalHeight += this.BottomAreaLineValue2.Visible ? this.BottomAreaLineValue2.Position.height + 4f : 0f;
            finalHeight += this.BottomAreaLineValue3.Visible ? this.BottomAreaLineValue3.Position.height + 4f : 0f;
            finalHeight += this.BottomAreaScrollview.Visible ? this.BottomAreaScrollview.Position.height : 0f;
        }

        this.AGEcontrol.Position.height = finalHeight;

        // calculate the new y axis of the panel
        float fleetPanelLimit = FleetControlPanel.Instance.AGEcontrol.GetPrivatePosition().y - 8f;
        // Centres the panel vertically. If the fleet control panel is visible and the panel's
        // bottom edge would pass a limit 8 pixels above the fleet panel's top, the panel is moved
        // up to end at that limit. Example: screen 768 and height 300 give y 234 and a bottom at
        // 534; a fleet panel at 500 sets the limit to 492, so y becomes 192.
        this.newY = 0.5f * (Screen.height - this.AGEcontrol.Position.height);
        if ((this.newY + this.AGEcontrol.Position.height) > fleetPanelLimit && FleetControlPanel.Instance.AGEcontrol.Visible)
        {
            this.newY = fleetPanelLimit - this.AGEcontrol.Position.height;
        }
        // Applied right away and also kept in newY for the next Show.
        this.AGEcontrol.Position.y = this.newY;
    }
}
