/*
 * Shows the local player's trade routes in two tables: one row per other empire and one row per
 * route. Show groups routes by destination empire and sums dust and science income, then calls
 * Refresh. Refresh fills pooled rows and re-sorts both tables, with this panel acting as their row
 * comparer. Show builds the per-empire dictionary and totals that Refresh reads, so LoadGame must
 * run first to create the dictionary and cache both form tables. A hero property change sets a
 * flag that Update handles on the next frame by recomputing income from the stored routes and
 * refreshing.
 */
#region Imports
using System;
using System.Collections.Generic;
using UnityEngine;
#endregion

/// <summary>
/// Implements IComparer so both form tables can order their rows through Compare, which uses the
/// header-specific Comparable values set just before each Sort.
/// </summary>
public class TradeRoutesPanel : _ModalPanel, IComparer<AGEcontrol> {
    #region Inspector
    public AGEcontrol TotalIncome;
    /// <summary>
    /// Filled from the localized money format string, with its symbol and value placeholders
    /// replaced. Under the expansion the symbol can be food instead of money.
    /// </summary>
    public AGEcontrol TotalMoneyIncome;
    public AGEcontrol TotalScienceIncome;
    public AGEcontrol TotalOutgoingRoutes;
    public AGEcontrol TotalIncomingRoutes;
    public AGEcontrol TradeRouteInfoTable;
    public AGEcontrol TradeRoutesSummaryTable;
    /// <summary>
    /// MoneyTitle and FoodTitle are switched only by the expansion refresh, so exactly one of them
    /// is visible after it runs.
    /// </summary>
    public AGEcontrol MoneyTitle;
    public AGEcontrol FoodTitle;
    // Associated panels
    public HeroInspectionPanel HeroInspectionPanel;
    // Trade routes header controls
    public AGEcontrolButton TradeRoutesSummarySecurityHeader;
    /// <summary>
    /// Each summary header's GameObject is matched in SortSummaryTableBy to pick the column value.
    /// Clicking the same header again flips the sort direction.
    /// </summary>
    public AGEcontrolButton TradeRoutesSummaryOriginHeader;
    public AGEcontrolButton TradeRoutesSummaryPopulationHeader;
    public AGEcontrolButton TradeRoutesSummaryLeaderHeader;
    public AGEcontrolButton TradeRoutesSummaryDestinationHeader;
    public AGEcontrolButton TradeRoutesSummaryDestinationOwnerHeader;
    public AGEcontrolButton TradeRoutesSummaryScienceHeader;
    public AGEcontrolButton TradeRoutesSummaryMoneyHeader;
    public AGEcontrolButton TradeRoutesSummaryEffectsHeader;
    /// <summary>
    /// Info-table headers, matched in SortInfoTableBy the same way the summary headers are matched
    /// in SortSummaryTableBy.
    /// </summary>
    public AGEcontrolButton TradeRoutesInfoEmpireHeader;
    public AGEcontrolButton TradeRoutesInfoOutgoingHeader;
    public AGEcontrolButton TradeRoutesInfoIncomeHeader;
    public AGEcontrolButton TradeRoutesInfoCoopHeader;
    public AGEcontrolButton TradeRoutesInfoIncomingHeader;

    // Prefabs
    public Transform TradeRouteInfoPrefab;
    /// <summary>
    /// Both prefabs are instantiated only when a table has fewer child rows than needed. Rows are
    /// then reused and hidden, never destroyed, in the shown code.
    /// </summary>
    public Transform TradeRouteSummaryLinePrefab;
    #endregion

    #region Variables
    /// <summary>
    /// Set in Show and cleared in Hide. While it is null both refresh variants return at once, so a
    /// pending Update refresh after Hide does nothing.
    /// </summary>
    private Empire currentEmpire;

    private int availableEmpiresForTradingCount;
    /// <summary>
    /// Counts every route of every owned star system, including routes whose destination has no
    /// empire. It sets how many summary rows are needed.
    /// </summary>
    private int tradeRoutesCount;
    /// <summary>
    /// Sums of per-empire group income. Show zeroes them and BuildTradeRoutesByEmpires adds onto
    /// them, so Show must reset them before each build.
    /// </summary>
    private float totalMoneyIncome;
    private float totalScienceIncome;

    /// <summary>
    /// Outgoing counts only routes grouped under a destination empire. Incoming is the sum of what
    /// each other empire reports as its routes toward the local empire.
    /// </summary>
    private float totalOutgoingTradeRoutesCount;
    private float totalIncomingTradeRoutesCount;

    /// <summary>
    /// One entry per other empire: pre-seeded in Show, then extended with any route destination
    /// empire not already present.
    /// </summary>
    private Dictionary<Empire, EmpireTradeRoutesSummary> tradeRoutesByEmpire;
    /// <summary>
    /// Heroes whose PropertiesRefreshed event this panel subscribed to, kept so Hide can
    /// unsubscribe the same handler from each one.
    /// </summary>
    private List<Hero> associatedHeroes;
    #endregion

    #region Unity implemented
    public override void Load() {
        base.Load();
    }

    public override void LoadGame() {
        base.LoadGame();

        // Init containers
        this.tradeRoutesByEmpire = new Dictionary<Empire, EmpireTradeRoutesSummary>();
        this.associatedHeroes = new List<Hero>();
        // Assigning this as ChildrenComparer makes each table's Sort call back into Compare.
        this.displayedTradeRouteSummariesFormTable = this.TradeRoutesSummaryTable.GetComponent<AGEformTable>();
        this.displayedTradeRouteSummariesFormTable.ChildrenComparer = this;
        this.displayedTradeRouteInfoFormTable = this.TradeRouteInfoTable.GetComponent<AGEformTable>();
        this.displayedTradeRouteInfoFormTable.ChildrenComparer = this;

        // Init sorting members
        this.summaryLastSortingHeader = null;
        this.OnChangeSummarySortingMethod(this.TradeRoutesSummaryOriginHeader.gameObject);
        this.infoLastSortingHeader = null;
        this.OnChangeInfoSortingMethod(this.TradeRoutesInfoOutgoingHeader.gameObject);
    }

    public override void UnloadGame() {
        base.UnloadGame();

        // After this, Show would fail on Clear until LoadGame recreates the dictionary.
        this.tradeRoutesByEmpire = null;
    }

    public override void Show(params object[] parameters) {
        base.Show();

        // The panel always reflects the local player's empire, read fresh on every Show.
        var sessionService = _Services.GetService<ISessionService>();
        this.currentEmpire = sessionService.LocalPlayer.Empire;
        Diagnostics.Assert(this.currentEmpire != null);

        // Reset because BuildTradeRoutesByEmpires only adds to these totals. Without the reset,
        // reopening the panel would double them.
        this.availableEmpiresForTradingCount = 0;
        this.tradeRoutesCount = 0;
        this.totalMoneyIncome = 0;
        this.totalScienceIncome = 0;
        this.totalOutgoingTradeRoutesCount = 0;
        this.totalIncomingTradeRoutesCount = 0;

        this.tradeRoutesByEmpire.Clear();
        // Pre-seeding every other empire not tagged Pirates gives each one an info row even when
        // no route goes there.
        foreach (Empire empire in this.currentEmpire.Galaxy.Empires) {
            if (empire == this.currentEmpire)
                continue;
            if (empire.Player.Tags.Contains("Pirates") == true)
                continue;
            this.availableEmpiresForTradingCount += 1;
            this.tradeRoutesByEmpire.Add(empire, new EmpireTradeRoutesSummary());
        }

        // Scrolls the summary table's parent scroll view back to the top, if the parent has one,
        // so a reopened panel does not keep the old scroll position.
        var parentScrollView = this.TradeRoutesSummaryTable.GetParentControl();
        if (parentScrollView != null) {
            var scrollViewComponent = parentScrollView.GetComponent<AGEcontrolScrollView>();
            if (scrollViewComponent != null)
                scrollViewComponent.ResetUp();
        }

        // Order matters, because Refresh reads the dictionary, counts and totals that the build
        // step fills.
        this.BuildTradeRoutesByEmpires();
        this.Refresh();
    }

    public override void Hide(bool instant) {
        // Unsubscribing every recorded hero stops further hero refreshes from flagging the panel
        // while it is closed. BuildTradeRoutesByEmpires then clears and refills the list on the
        // next Show.
        base.Hide(instant);
        if (this.associatedHeroes != null) {
            for (int i = 0; i < this.associatedHeroes.Count; ++i)
                this.associatedHeroes[i].PropertiesRefreshed -= this.Hero_PropertiesRefreshed;
        }
        this.currentEmpire = null;
    }
    #endregion

    #region Methods
    /// <summary>
    /// Base-game refresh: fills the info table, writes the money and science totals and route
    /// counts, then fills the summary table.
    /// </summary>
    private void Refresh_Vanilla() {
        if (this.currentEmpire == null)
            return;

        this.RefreshTradeRoutesInfo();

        // LocalizeString writes the format into Text through its out parameter, and the
        // placeholders are then replaced in place. A total of 12.6 becomes 13 via RoundToInt,
        // wrapped between the #33CCFF# and #REVERT# markers.
        AGEcontrol.Localiser.LocalizeString("%TradeRouteMoneyIncomeFormat", out this.TotalMoneyIncome.Text);
        this.TotalMoneyIncome.Text = this.TotalMoneyIncome.Text.Replace(
            "$Symbol", AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.Money));
        this.TotalMoneyIncome.Text = this.TotalMoneyIncome.Text.Replace("$Value", "#33CCFF#" + Mathf.RoundToInt(this.totalMoneyIncome) + "#REVERT#");

        AGEcontrol.Localiser.LocalizeString("%TradeRouteScienceIncomeFormat", out this.TotalScienceIncome.Text);
        this.TotalScienceIncome.Text = this.TotalScienceIncome.Text.Replace(
            "$Symbol", AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.Science));
        this.TotalScienceIncome.Text = this.TotalScienceIncome.Text.Replace("$Value", "#33CCFF#" + Mathf.RoundToInt(this.totalScienceIncome) + "#REVERT#");

        // These counts are floats, so ToString prints whole values such as 4 because they only
        // ever hold sums of integers.
        this.TotalOutgoingRoutes.Text = this.totalOutgoingTradeRoutesCount.ToString();
        this.TotalIncomingRoutes.Text = this.totalIncomingTradeRoutesCount.ToString();
        this.RefreshTradeRoutesSummary();
    }

    /// <summary>
    /// Same as Refresh_Vanilla, except that the money line's symbol and the visible title depend on
    /// the empire's tag and technology check below.
    /// </summary>
    private void Refresh_Xp1()
    {
        if (this.currentEmpire == null)
            return;

        this.RefreshTradeRoutesInfo();
        AGEcontrol.Localiser.LocalizeString("%TradeRouteMoneyIncomeFormat", out this.TotalMoneyIncome.Text);

        // Both conditions are needed: the empire must carry the AffinityHarmony tag and have
        // TechT13Harmony unlocked. Then the total keeps its money value but shows the food symbol
        // and the food title.
        if (currentEmpire.SimulationObject.Tags.Contains("AffinityHarmony") && currentEmpire.DepartmentOfScience.IsTechnologyUnlocked("TechT13Harmony"))
        {
            this.TotalMoneyIncome.Text = this.TotalMoneyIncome.Text.Replace(
                "$Symbol", AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.Food));

            this.FoodTitle.Visible = true;
            this.MoneyTitle.Visible = false;
        }
        else
        {
            this.TotalMoneyIncome.Text = this.TotalMoneyIncome.Text.Replace(
            "$Symbol", AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.Money));

            this.MoneyTitle.Visible = true;
            this.FoodTitle.Visible = false;
        }

        this.TotalMoneyIncome.Text = this.TotalMoneyIncome.Text.Replace("$Value", "#33CCFF#" + Mathf.RoundToInt(this.totalMoneyIncome) + "#REVERT#");

        AGEcontrol.Localiser.LocalizeString("%TradeRouteScienceIncomeFormat", out this.TotalScienceIncome.Text);
        this.TotalScienceIncome.Text = this.TotalScienceIncome.Text.Replace(
            "$Symbol", AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.Science));
        this.TotalScienceIncome.Text = this.TotalScienceIncome.Text.Replace("$Value", "#33CCFF#" + Mathf.RoundToInt(this.totalScienceIncome) + "#REVERT#");

        this.TotalOutgoingRoutes.Text = this.totalOutgoingTradeRoutesCount.ToString();
        this.TotalIncomingRoutes.Text = this.totalIncomingTradeRoutesCount.ToString();
        this.RefreshTradeRoutesSummary();
    }

    /// <summary>
    /// Dispatches to whichever variant the constructor chose, so callers never check the expansion
    /// themselves.
    /// </summary>
    public void Refresh()
    {
        refreshImpl.Invoke();
    }
    #endregion

    #region IComparer implemented
    /// <summary>
    /// Hidden rows compare as smaller than any visible row, so they collect at one end of the
    /// table. Two hidden rows compare as equal.
    /// </summary>
    public int Compare(AGEcontrol x, AGEcontrol y) {
        if (x.Visible == false)
            return (y.Visible == false) ? 0 : -1;
        if (y.Visible == false)
            return 1;

        // Check if we should sort summaries
        var summaryX = x.GetComponent<TradeRouteSummaryLine>();
        var summaryY = y.GetComponent<TradeRouteSummaryLine>();
        if (summaryX != null && summaryY != null)
            return this.CompareTradeRouteSummaries(summaryX, summaryY);

        // Check if we should sort infos
        var tradeRouteInfoX = x.GetComponent<TradeRouteInfo>();
        var tradeRouteInfoY = y.GetComponent<TradeRouteInfo>();
        if (tradeRouteInfoX != null && tradeRouteInfoY != null)
            return this.CompareTradeRouteInfo(tradeRouteInfoX, tradeRouteInfoY);

        return 0;
    }
    #endregion

    #region Events
    /// <summary>
    /// Recomputes each row's Comparable from the row's current content under the last chosen
    /// header, then sorts. It runs after every content refresh, since values cached for the
    /// previous content would be stale.
    /// </summary>
    public void RefreshInfoSort() {
        this.SortInfoTableBy(this.infoLastSortingHeader);
    }

    public void RefreshSummarySort() {
        this.SortSummaryTableBy(this.summaryLastSortingHeader);
    }

    /// <summary>
    /// Close button callback, hiding with the normal, non-instant transition.
    /// </summary>
    public void OnCloseCB(GameObject obj) {
       this.Hide(false);
    }

    /// <summary>
    /// Clicking the active header flips direction. Clicking a different header resets to descending
    /// and makes it the active one. Example: Outgoing, Outgoing, Income gives descending,
    /// ascending, descending.
    /// </summary>
    public void OnChangeInfoSortingMethod(GameObject sender) {
        if (this.infoLastSortingHeader == sender)
            this.infoDescendingSorting = !this.infoDescendingSorting;
        else {
            this.infoDescendingSorting = true;
            this.infoLastSortingHeader = sender;
        }
        this.SortInfoTableBy(sender);
    }

    public void OnChangeSummarySortingMethod(GameObject sender) {
        if (this.summaryLastSortingHeader == sender)
            this.summaryDescendingSorting = !this.summaryDescendingSorting;
        else {
            this.summaryDescendingSorting = true;
            this.summaryLastSortingHeader = sender;
        }
        this.SortSummaryTableBy(sender);
    }

    protected override void Update() {
        base.Update();
        // The flag batches any number of hero events into one recompute and refresh per frame.
        // Only income is recomputed here; route lists and route counts keep the values from the
        // last Show.
        if (this.needRefresh == true) {
            this.UpdateTradeRoutesByEmpire();
            this.Refresh();
            this.needRefresh = false;
        }
    }
    #endregion

    #region Utils
    /// <summary>
    /// Sets each visible row's Comparable to the value for the clicked column and then sorts. A
    /// sender matching no header leaves the old Comparable values in place but still sorts.
    /// </summary>
    private void SortInfoTableBy(GameObject sender) {
        if (sender == this.TradeRoutesInfoEmpireHeader.gameObject) {
            // Hidden rows are skipped because they hold leftover content, and Compare orders them
            // by visibility alone.
            for (int i = 0; i < this.TradeRouteInfoTable.GetChildrenControls().Count; i++) {
                if (this.TradeRouteInfoTable.GetChildrenControls()[i].Visible == false)
                    continue;
                var info = this.TradeRouteInfoTable.GetChildrenControls()[i].GetComponent<TradeRouteInfo>();
                info.Comparable = info.EmpireName.Text;
            }
        }
        else if (sender == this.TradeRoutesInfoOutgoingHeader.gameObject) {
            for (int i = 0; i < this.TradeRouteInfoTable.GetChildrenControls().Count; i++) {
                if (this.TradeRouteInfoTable.GetChildrenControls()[i].Visible == false)
                    continue;
                var info = this.TradeRouteInfoTable.GetChildrenControls()[i].GetComponent<TradeRouteInfo>();
                info.Comparable = info.OutgoingTradeRoutesCount;
            }
        }
        else if (sender == this.TradeRoutesInfoIncomeHeader.gameObject) {
            for (int i = 0; i < this.TradeRouteInfoTable.GetChildrenControls().Count; i++) {
                if (this.TradeRouteInfoTable.GetChildrenControls()[i].Visible == false)
                    continue;
                var info = this.TradeRouteInfoTable.GetChildrenControls()[i].GetComponent<TradeRouteInfo>();
                // Sorting by income uses science plus money. For example, 5 science and 10 money
                // compare as 15.
                info.Comparable = info.ScienceIncomeValue + info.MoneyIncomeValue;
            }
        }
        else if (sender == this.TradeRoutesInfoCoopHeader.gameObject) {
            for (int i = 0; i < this.TradeRouteInfoTable.GetChildrenControls().Count; i++) {
                if (this.TradeRouteInfoTable.GetChildrenControls()[i].Visible == false)
                    continue;
                var info = this.TradeRouteInfoTable.GetChildrenControls()[i].GetComponent<TradeRouteInfo>();
                info.Comparable = info.CoopAgreementBonusValue;
            }
        }
        else if (sender == this.TradeRoutesInfoIncomingHeader.gameObject) {
            for (int i = 0; i < this.TradeRouteInfoTable.GetChildrenControls().Count; i++) {
                if (this.TradeRouteInfoTable.GetChildrenControls()[i].Visible == false)
                    continue;
                var info = this.TradeRouteInfoTable.GetChildrenControls()[i].GetComponent<TradeRouteInfo>();
                info.Comparable = info.IncomingTradeRoutesCount;
            }
        }

        // Sort calls back into Compare for each pair of rows.
        this.displayedTradeRouteInfoFormTable.Sort();
    }

    /// <summary>
    /// Non-string values are multiplied by -1, so strings and numbers run in opposite directions
    /// under the same flag. With the descending flag set, numbers 5 and 3 give -1 * 1 = -1, and
    /// strings "A" and "B" give 1 * -1 = -1. Toggling the flag flips both results.
    /// </summary>
    private int CompareTradeRouteSummaries(TradeRouteSummaryLine l, TradeRouteSummaryLine r) {
        // Need to invert the result for string comparison because the string will be on the left
        int stringInversion = 1;
        // The factor is chosen from the left value only, so both rows are expected to hold the
        // same Comparable type, which the per-header loops in SortSummaryTableBy ensure.
        if ((l.Comparable is string) == false)
            stringInversion = -1;

        if (this.summaryDescendingSorting == true)
            return stringInversion * l.Comparable.CompareTo(r.Comparable);
        return stringInversion * -1 * l.Comparable.CompareTo(r.Comparable);
    }

    private int CompareTradeRouteInfo(TradeRouteInfo l, TradeRouteInfo r) {
        // Need to invert the result for string comparison because the string will be on the left
        int stringInversion = 1;
        if ((l.Comparable is string) == false)
            stringInversion = -1;

        // Same rule as the summary comparison, driven by the info table's own direction flag.
        if (this.infoDescendingSorting == true)
            return stringInversion * l.Comparable.CompareTo(r.Comparable);
        return stringInversion * -1 * l.Comparable.CompareTo(r.Comparable);
    }

    /// <summary>
    /// Summary counterpart of SortInfoTableBy. Each header maps to a value taken from the row's
    /// current content.
    /// </summary>
    private void SortSummaryTableBy(GameObject sender) {
        if (sender == this.TradeRoutesSummarySecurityHeader.gameObject) {
            for (int i = 0; i < this.TradeRoutesSummaryTable.GetChildrenControls().Count; i++) {
                if (this.TradeRoutesSummaryTable.GetChildrenControls()[i].Visible == false)
                    continue;
                var summaryLine = this.TradeRoutesSummaryTable.GetChildrenControls()[i].GetComponent<TradeRouteSummaryLine>();
                // The security column is sorted by the name of its image, so the order follows the
                // sprite names rather than any numeric level.
                summaryLine.Comparable = summaryLine.SecurityValue.Image.name;
            }
        }
        else if (sender == this.TradeRoutesSummaryOriginHeader.gameObject) {
            for (int i = 0; i < this.TradeRoutesSummaryTable.GetChildrenControls().Count; i++) {
                if (this.TradeRoutesSummaryTable.GetChildrenControls()[i].Visible == false)
                    continue;
                var summaryLine = this.TradeRoutesSummaryTable.GetChildrenControls()[i].GetComponent<TradeRouteSummaryLine>();
                summaryLine.Comparable = summaryLine.OriginValue.Text;
            }
        }
        else if (sender == this.TradeRoutesSummaryPopulationHeader.gameObject) {
            for (int i = 0; i < this.TradeRoutesSummaryTable.GetChildrenControls().Count; i++) {
                if (this.TradeRoutesSummaryTable.GetChildrenControls()[i].Visible == false)
                    continue;
                var summaryLine = this.TradeRoutesSummaryTable.GetChildrenControls()[i].GetComponent<TradeRouteSummaryLine>();
                summaryLine.Comparable = summaryLine.OriginPopulation;
            }
        }
        else if (sender == this.TradeRoutesSummaryLeaderHeader.gameObject) {
            for (int i = 0; i < this.TradeRoutesSummaryTable.GetChildrenControls().Count; i++) {
                if (this.TradeRoutesSummaryTable.GetChildrenControls()[i].Visible == false)
                    continue;
                var summaryLine = this.TradeRoutesSummaryTable.GetChildrenControls()[i].GetComponent<TradeRouteSummaryLine>();
                // Rows are ordered by the hero's last name joined directly to the first name, with
                // no separator. Systems without a hero use an empty string, so they group at one
                // end.
                if (summaryLine.TradeRouteOrigin.Hero != null)
                    summaryLine.Comparable = summaryLine.TradeRouteOrigin.Hero.LastName + summaryLine.TradeRouteOrigin.Hero.FirstName;
                else
                    summaryLine.Comparable = string.Empty;
            }
        }
        else if (sender == this.TradeRoutesSummaryDestinationHeader.gameObject) {
            for (int i = 0; i < this.TradeRoutesSummaryTable.GetChildrenControls().Count; i++) {
                if (this.TradeRoutesSummaryTable.GetChildrenControls()[i].Visible == false)
                    continue;
                var summaryLine = this.TradeRoutesSummaryTable.GetChildrenControls()[i].GetComponent<TradeRouteSummaryLine>();
                summaryLine.Comparable = summaryLine.DestinationValue.Text;
            }
        }
        else if (sender == this.TradeRoutesSummaryDestinationOwnerHeader.gameObject) {
            for (int i = 0; i < this.TradeRoutesSummaryTable.GetChildrenControls().Count; i++) {
                if (this.TradeRoutesSummaryTable.GetChildrenControls()[i].Visible == false)
                    continue;
                var summaryLine = this.TradeRoutesSummaryTable.GetChildrenControls()[i].GetComponent<TradeRouteSummaryLine>();
                summaryLine.Comparable = summaryLine.DestinationOwnerValue.Text;
            }
        }
        else if (sender == this.TradeRoutesSummaryScienceHeader.gameObject) {
            for (int i = 0; i < this.TradeRoutesSummaryTable.GetChildrenControls().Count; i++) {
                if (this.TradeRoutesSummaryTable.GetChildrenControls()[i].Visible == false)
                    continue;
                var summaryLine = this.TradeRoutesSummaryTable.GetChildrenControls()[i].GetComponent<TradeRouteSummaryLine>();
                summaryLine.Comparable = summaryLine.ScienceIncome;
            }
        }
        else if (sender == this.TradeRoutesSummaryMoneyHeader.gameObject) {
            for (int i = 0; i < this.TradeRoutesSummaryTable.GetChildrenControls().Count; i++) {
                if (this.TradeRoutesSummaryTable.GetChildrenControls()[i].Visible == false)
                    continue;
                var summaryLine = this.TradeRoutesSummaryTable.GetChildrenControls()[i].GetComponent<TradeRouteSummaryLine>();
                summaryLine.Comparable = summaryLine.MoneyIncome;
            }
        }
        else if (sender == this.TradeRoutesSummaryEffectsHeader.gameObject) {
            for (int i = 0; i < this.TradeRoutesSummaryTable.GetChildrenControls().Count; i++) {
                if (this.TradeRoutesSummaryTable.GetChildrenControls()[i].Visible == false)
                    continue;
                var summaryLine = this.TradeRoutesSummaryTable.GetChildrenControls()[i].GetComponent<TradeRouteSummaryLine>();
                // The effects column sorts by the route's squared distance, not by a bonus value.
                summaryLine.Comparable = summaryLine.SqrDistance;
            }
        }

        this.displayedTradeRouteSummariesFormTable.Sort();
    }

    /// <summary>
    /// Recomputes each group's income from the routes it already holds and re-sums the totals. It
    /// does not rebuild groups or find new routes, so it stays cheap enough to run from Update.
    /// </summary>
    private void UpdateTradeRoutesByEmpire() {
        this.totalMoneyIncome = 0;
        this.totalScienceIncome = 0;
        foreach (var pair in this.tradeRoutesByEmpire) {
            pair.Value.UpdateTradeRoutesIncome();
            this.totalMoneyIncome += pair.Value.MoneyIncome;
            this.totalScienceIncome += pair.Value.ScienceIncome;
        }
    }

    /// <summary>
    /// Walks every owned star system, records its hero for change events, and sorts each route into
    /// the group of its destination empire. The totals are summed afterwards.
    /// </summary>
    private void BuildTradeRoutesByEmpires()
    {
        // Hide has already unsubscribed these heroes, so clearing here only drops references
        // before the list is refilled.
        this.associatedHeroes.Clear();

        if (this.currentEmpire == null)
            return;

        for (int i = 0; i < this.currentEmpire.DepartmentOfTheInterior.StarSystems.Count; ++i) {
            var starSystem = this.currentEmpire.DepartmentOfTheInterior.StarSystems[i];
            if (starSystem == null)
                continue;

            // Subscribing lets a change to this hero's properties trigger a deferred refresh
            // through needRefresh.
            if (starSystem.Hero != null) {
                this.associatedHeroes.Add(starSystem.Hero);
 				starSystem.Hero.PropertiesRefreshed += this.Hero_PropertiesRefreshed;
            }

            var tradeRoutes = this.currentEmpire.DepartmentOfCommerce.GetTradeRoutes(starSystem);
            if (tradeRoutes != null) {
                for (int j = 0; j < tradeRoutes.Count; ++j) {
                    // A route whose destination system has no empire is still counted in
                    // tradeRoutesCount and gets a summary row. It joins no group, so its income is
                    // left out of the totals and outgoing count.
                    var routeDestination = tradeRoutes[j].DestinationSystem.Empire;
                    // Adds destination empires that Show did not pre-seed, such as one tagged
                    // Pirates, so their routes still get an info row.
                    if (routeDestination != null && this.tradeRoutesByEmpire.ContainsKey(routeDestination) == false)
                        this.tradeRoutesByEmpire.Add(routeDestination, new EmpireTradeRoutesSummary());
                    if (routeDestination != null)
                        this.tradeRoutesByEmpire[routeDestination].AddTradeRoute(tradeRoutes[j]);
                    this.tradeRoutesCount += 1;
                }
            }
        }

        // Runs once all routes are grouped, so each group's income is complete before it is added
        // to the totals.
        foreach (var pair in this.tradeRoutesByEmpire) {
            this.totalMoneyIncome += pair.Value.MoneyIncome;
            this.totalScienceIncome += pair.Value.ScienceIncome;

            // Incoming routes are asked from the other empire's commerce department, since it owns
            // those routes.
            pair.Value.IncomingTradeRoutesCount = pair.Key.DepartmentOfCommerce.GetTradeRoutesCountWithEmpire(this.currentEmpire);
            this.totalIncomingTradeRoutesCount += pair.Value.IncomingTradeRoutesCount;
            this.totalOutgoingTradeRoutesCount += pair.Value.TradeRoutes.Count;
        }
    }

    /// <summary>
    /// Makes sure there is one info row per dictionary entry, fills rows in dictionary enumeration
    /// order, hides the rest, then re-sorts.
    /// </summary>
    private void RefreshTradeRoutesInfo() {
        // Grows the pool to the dictionary's size. The loop bound is fixed from the count before
        // any prefab is added.
        if (this.TradeRouteInfoTable.GetChildrenControls().Count < this.tradeRoutesByEmpire.Count) {
            for (int i = this.TradeRouteInfoTable.GetChildrenControls().Count; i < this.tradeRoutesByEmpire.Count; ++i){
                var routeInfoTransform = Instantiate(this.TradeRouteInfoPrefab) as Transform;
                if (routeInfoTransform != null) {
                    // Parenting under the table makes the new row one of its child controls, which
                    // the fill loop below indexes into.
                    routeInfoTransform.parent = this.TradeRouteInfoTable.transform;
                    routeInfoTransform.GetComponent<AGEcontrol>().Init();
                    routeInfoTransform.GetComponent<TradeRouteInfo>().Init();
                }
            }
        }

        int controlIndex = 0;
        foreach (var pair in this.tradeRoutesByEmpire) {
            var empire = pair.Key;
            var routeInfo = this.TradeRouteInfoTable.GetChildrenControls()[controlIndex].GetComponent<TradeRouteInfo>();
            // The row is made visible before the component check, so a row without a
            // TradeRouteInfo still shows but keeps its old content.
            this.TradeRouteInfoTable.GetChildrenControls()[controlIndex].GetComponent<AGEcontrol>().Visible = true;
            if (routeInfo != null) {
                var moneyIncome = pair.Value.MoneyIncome;
                var scienceIncome = pair.Value.ScienceIncome;
                // The flag is true only when the empire is not eliminated and commerce allows
                // trading with it.
                bool peaceOffer = (empire.IsEliminated == false && this.currentEmpire.DepartmentOfCommerce.CanTradeWith(empire) == true);

                // The percentage is this empire's share of total money income. For example, 30 out
                // of 120 gives 25.
                var totalPercentage = (moneyIncome / this.totalMoneyIncome) * 100;

                routeInfo.SetContent(this.currentEmpire, empire, peaceOffer,
                    pair.Value.TradeRoutes.Count, moneyIncome, scienceIncome, totalPercentage, this.currentEmpire.DepartmentOfCommerce.GetTradeBonusForEmpire(empire),
                    pair.Value.IncomingTradeRoutesCount);
            }

            controlIndex += 1;
        }
        // Rows left over from an earlier, larger empire list are hidden rather than destroyed, and
        // Compare pushes them to one end.
        for (; controlIndex < this.TradeRouteInfoTable.GetChildrenControls().Count; ++controlIndex) {
            this.TradeRouteInfoTable.GetChildrenControls()[controlIndex].GetComponent<AGEcontrol>().Visible = false;
        }
        this.RefreshInfoSort();
    }

    /// <summary>
    /// Builds one summary row per route, in star-system order, and reuses pooled rows the same way
    /// as the info table.
    /// </summary>
    private void RefreshTradeRoutesSummary() {
        if (this.TradeRoutesSummaryTable.GetChildrenControls().Count < this.tradeRoutesCount) {
            for (int i = this.TradeRoutesSummaryTable.GetChildrenControls().Count; i < this.tradeRoutesCount; ++i){
                var routeLine = Instantiate(this.TradeRouteSummaryLinePrefab) as Transform;
                if (routeLine != null) {
                    routeLine.parent = this.TradeRoutesSummaryTable.transform;
                    // The name carries the pool index at creation, not the row's later sorted
                    // position.
                    routeLine.name = "TradeRouteSummary" + i;
                    routeLine.GetComponent<AGEcontrol>().Init();
                    routeLine.GetComponent<TradeRouteSummaryLine>().Init();
                    // Each new row's leader card is wired to the shared hero inspection panel
                    // once, at creation.
                    routeLine.GetComponent<TradeRouteSummaryLine>().LeaderValue.GetComponent<HeroCard>().HeroInspectionPanel = this.HeroInspectionPanel;
                }
            }
        }
        int controlIndex = 0;
        // This repeats the traversal in BuildTradeRoutesByEmpires, so the number of rows filled
        // matches tradeRoutesCount as long as the routes have not changed since Show.
        for (int i = 0; i < this.currentEmpire.DepartmentOfTheInterior.StarSystems.Count; ++i) {
            var starSystem = this.currentEmpire.DepartmentOfTheInterior.StarSystems[i];
            if (starSystem == null)
                continue;
            var tradeRoutes = this.currentEmpire.DepartmentOfCommerce.GetTradeRoutes(starSystem);
            if (tradeRoutes != null) {
                for (int j = 0; j < tradeRoutes.Count; ++j) {
                    var routeLine = this.TradeRoutesSummaryTable.GetChildrenControls()[controlIndex].GetComponent<TradeRouteSummaryLine>();
                    this.TradeRoutesSummaryTable.GetChildrenControls()[controlIndex].GetComponent<AGEcontrol>().Visible = true;

                    // Gains are read from the route at refresh time, not from the group totals.
                    var science = tradeRoutes[j].GetScienceGain();
                    var dust = tradeRoutes[j].GetDustGain();
                    // The bonus stays null when the destination system or its empire is missing.
                    // Such rows are filled with a null bonus.
                    TradeRoute.TradeRouteBonus bonus = null;
                    if (tradeRoutes[j].DestinationSystem != null && tradeRoutes[j].DestinationSystem.Empire != null)
                        bonus = this.currentEmpire.DepartmentOfCommerce.GetTradeBonusForEmpire(tradeRoutes[j].DestinationSystem.Empire);
                    routeLine.SetContent(starSystem, tradeRoutes[j].DestinationSystem, science, dust, bonus, tradeRoutes[j].SqrDistance);
                    controlIndex += 1;
                }
            }
        }
        // Surplus pooled rows are hidden so they drop out of sorting and display.
        for (; controlIndex < this.TradeRoutesSummaryTable.GetChildrenControls().Count; ++controlIndex) {
            this.TradeRoutesSummaryTable.GetChildrenControls()[controlIndex].GetComponent<AGEcontrol>().Visible = false;
        }
        this.RefreshSummarySort();
    }

    /// <summary>
    /// Only sets the flag. The actual work is deferred to Update, so several events in one frame
    /// cause a single refresh.
    /// </summary>
    private void Hero_PropertiesRefreshed(object sender) {
        this.needRefresh = true;
    }
    #endregion

    #region Local class definition
    /// <summary>
    /// Groups the local empire's routes to one destination empire, with their summed dust and
    /// science gains.
    /// </summary>
    private class EmpireTradeRoutesSummary
    {
        public EmpireTradeRoutesSummary() {
            this.MoneyIncome = 0;
            this.ScienceIncome = 0;
            this.TradeRoutes = new List<TradeRoute>();
        }

        public float MoneyIncome { get; private set; }
        public float ScienceIncome { get; private set; }
        public List<TradeRoute> TradeRoutes { get; private set; }

        /// <summary>
        /// Set from the other empire's commerce in BuildTradeRoutesByEmpires and not recomputed by
        /// UpdateTradeRoutesIncome.
        /// </summary>
        public int IncomingTradeRoutesCount { get; set; }

        /// <summary>
        /// Income is accumulated as routes are added. Adding the same route twice counts its gains
        /// twice.
        /// </summary>
        public void AddTradeRoute(TradeRoute tradeRoute) {
            this.TradeRoutes.Add(tradeRoute);
            this.MoneyIncome += tradeRoute.GetDustGain();
            this.ScienceIncome += tradeRoute.GetScienceGain();
        }

        /// <summary>
        /// Rebuilds both sums from zero over the stored routes, so current gains replace stale ones
        /// without accumulating.
        /// </summary>
        public void UpdateTradeRoutesIncome() {
            this.MoneyIncome = 0;
            this.ScienceIncome = 0;
            for (int i = 0; i < this.TradeRoutes.Count; ++i) {
                this.MoneyIncome += this.TradeRoutes[i].GetDustGain();
                this.ScienceIncome += this.TradeRoutes[i].GetScienceGain();
            }
        }
    }
    #endregion

    #region Variables

    private AGEformTable displayedTradeRouteSummariesFormTable;
    private AGEformTable displayedTradeRouteInfoFormTable;
    private GameObject summaryLastSortingHeader;
    private GameObject infoLastSortingHeader;
    /// <summary>
    /// Set by hero events and cleared in Update after one refresh.
    /// </summary>
    private bool needRefresh;

    /// <summary>
    /// Both directions start descending. The first click on a new header resets its table's flag to
    /// true anyway.
    /// </summary>
    private bool summaryDescendingSorting = true;
    private bool infoDescendingSorting = true;
    #endregion

    #region Unity implemented
    /// <summary>
    /// Holds the refresh variant chosen once per panel instance.
    /// </summary>
    private delegate void RefreshHandler();
    private RefreshHandler refreshImpl;

    /// <summary>
    /// The expansion flag is read once, at construction. Switching it later does not change which
    /// refresh this panel uses.
    /// </summary>
    public TradeRoutesPanel()
    {
        if (DLC.ExpansionPack.Activated)
            refreshImpl = this.Refresh_Xp1;
        else
            refreshImpl = this.Refresh_Vanilla;
    }
    #endregion
}
