/*
 * Fills one row of a trade overview that sums up trade with another empire: its name, outgoing and
 * incoming route counts, money and science income, income percentage and cooperation-agreement
 * bonus. Awake picks one of two implementations depending on whether the expansion pack is active,
 * and the public SetContent forwards every argument to it unchanged. The two implementations run
 * the same steps, except that the expansion one switches the money symbol to food and sets Harmony
 * tooltips when the viewing empire has the AffinityHarmony tag and has unlocked TechT13Harmony.
 * Alongside the formatted labels, the unrounded inputs are copied into public fields for other
 * code to read.
 */
using System;
using UnityEngine;

public class TradeRouteInfo : MonoBehaviour {
    public AGEcontrolLabel EmpireName;
    public AGEcontrolLabel ScienceIncome;
    public AGEcontrolLabel MoneyIncome;
    public AGEcontrolLabel PercentageIncome;
    public AGEcontrolLabel OutgoingRoutes;
    public AGEcontrolLabel IncomingRoutes;
    public AGEcontrolLabel CooperationAgreementBonus;
    /// <summary>
    /// Written by SetContent from its arguments before any rounding. CoopAgreementBonusValue is
    /// reset to 0 each call and holds a percentage only while the bonus is active.
    /// </summary>
    public int OutgoingTradeRoutesCount;
    public float ScienceIncomeValue;
    public float MoneyIncomeValue;
    public int IncomingTradeRoutesCount;
    public float CoopAgreementBonusValue;

    /// <summary>
    /// Matches the SetContent parameter list exactly, so either variant can be stored in
    /// setContentImpl.
    /// </summary>
    private delegate void SetContentHandler(Empire empire, Empire otherEmpire, bool tradeAvailable, int tradeRoutesCount, float moneyIncome, float scienceIncome, float incomePercentage, TradeRoute.TradeRouteBonus tradeBonus, int incomoingTradeRoutesCount);

    /// <summary>
    /// Stays null until Awake runs, so calling SetContent earlier throws a NullReferenceException
    /// when the delegate is invoked.
    /// </summary>
    private SetContentHandler setContentImpl;

    /// <summary>
    /// Expansion variant. Money income uses the food symbol and Harmony tooltips when the viewing
    /// empire has both the AffinityHarmony tag and the TechT13Harmony technology; in every other
    /// case it matches SetContent_Vanilla.
    /// </summary>
    private void SetContent_Xp1(Empire empire, Empire otherEmpire, bool tradeAvailable, int tradeRoutesCount, float moneyIncome, float scienceIncome, float incomePercentage, TradeRoute.TradeRouteBonus tradeBonus, int incomoingTradeRoutesCount) {
        string empireName = string.Empty;
        // Without contact, a localized placeholder replaces the name. Both cases are still wrapped
        // in the other empire's colour, so an unknown empire's colour is shown.
        if (!empire.DepartmentOfForeignAffairs.HasContactWith(otherEmpire)) {
            AGEcontrol.Localiser.LocalizeString("%PlayerNoContactTitle", out empireName);
        }
        else {
            AGEutils.TruncateString(GuiHelpers.GetEmpireName(otherEmpire.Player, otherEmpire.Player.Faction), this.EmpireName, ref empireName, '.');
        }
        string colorKey = string.Empty;
        AGEutils.ColorToHexaKey(otherEmpire.Color, out colorKey);
        empireName = colorKey + empireName + "#REVERT#";
        this.EmpireName.Text = empireName;
        this.OutgoingTradeRoutesCount = tradeRoutesCount;
        this.ScienceIncomeValue = scienceIncome;
        this.MoneyIncomeValue = moneyIncome;
        this.CoopAgreementBonusValue = 0f;
        this.IncomingTradeRoutesCount = incomoingTradeRoutesCount;
        // When trade is unavailable, the count shows "-" whatever its value.
        if (tradeAvailable) {
            this.OutgoingRoutes.Text = tradeRoutesCount.ToString();
        }
        else {
            this.OutgoingRoutes.Text = "-";
        }
        AGEcontrol.Localiser.LocalizeString("%TradeRouteMoneyIncomeFormat", out this.MoneyIncome.Text);
        // Income is shown only when trade is available and at least one outgoing route exists. It
        // is rounded to an integer and highlighted, so 12.6 displays as 13. Otherwise the $Value
        // slot gets "-".
        if (tradeAvailable && tradeRoutesCount > 0) {
            this.MoneyIncome.Text = this.MoneyIncome.Text.Replace("$Value", "#33CCFF#" + Mathf.RoundToInt(moneyIncome).ToString() + "#REVERT#");
        }
        else {
            this.MoneyIncome.Text = this.MoneyIncome.Text.Replace("$Value", "-");
        }
        // Both conditions are required, and the branch also overrides all three income tooltips.
        // The else branch sets the standard tooltip key, so each call leaves the tooltips matching
        // its current state.
        if (empire.SimulationObject.Tags.Contains("AffinityHarmony") && empire.DepartmentOfScience.IsTechnologyUnlocked("TechT13Harmony")) {
            this.MoneyIncome.Text = this.MoneyIncome.Text.Replace("$Symbol", AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.Food));
            this.ScienceIncome.Tooltip = "General:TradeRoutesIncomeHarmony";
            this.MoneyIncome.Tooltip = "General:TradeRoutesIncomeHarmony";
            this.PercentageIncome.Tooltip = "General:TradeRoutesIncomeHarmony";
        }
        else {
            this.MoneyIncome.Text = this.MoneyIncome.Text.Replace("$Symbol", AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.Money));
            this.ScienceIncome.Tooltip = "General:TradeRoutesIncome";
            this.MoneyIncome.Tooltip = "General:TradeRoutesIncome";
            this.PercentageIncome.Tooltip = "General:TradeRoutesIncome";
        }
        AGEcontrol.Localiser.LocalizeString("%TradeRouteScienceIncomeFormat", out this.ScienceIncome.Text);
        // Same rule as money: only with trade available and at least one route. The science symbol
        // is always ScienceNet.
        if (tradeAvailable && tradeRoutesCount > 0) {
            this.ScienceIncome.Text = this.ScienceIncome.Text.Replace("$Value", "#33CCFF#" + Mathf.RoundToInt(scienceIncome).ToString() + "#REVERT#");
        }
        else {
            this.ScienceIncome.Text = this.ScienceIncome.Text.Replace("$Value", "-");
        }
        this.ScienceIncome.Text = this.ScienceIncome.Text.Replace("$Symbol", AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.ScienceNet));
        // The percentage is formatted with FormatGui and suffixed with "%", under the same
        // availability and route-count rule.
        if (tradeAvailable && tradeRoutesCount > 0) {
            this.PercentageIncome.Text = GuiHelpers.FormatGui(incomePercentage, false, false).ToString() + "%";
        }
        else {
            this.PercentageIncome.Text = "-";
        }
        // BonusValue is taken as a fraction and multiplied by 100, so 0.15 appears as 15.
        if (tradeBonus == null || !tradeBonus.IsActive) {
            AGEcontrol.Localiser.LocalizeString("%TradeRouteNoCoopAgreementBonusTitle", out this.CooperationAgreementBonus.Text);
        }
        else {
            this.CoopAgreementBonusValue = tradeBonus.BonusValue * 100f;
            AGEcontrol.Localiser.LocalizeString("%TradeRouteCoopAgreementBonusFormat", out this.CooperationAgreementBonus.Text);
            this.CooperationAgreementBonus.Text = this.CooperationAgreementBonus.Text.Replace("$Value", this.CoopAgreementBonusValue.ToString());
            // For a positive duration, the elapsed-time text is appended first and then its
            // placeholders are filled: $Duration gets the total turns, $Turns the elapsed turns
            // and $(DurationTurn) the turn symbol. Appending before replacing is what lets the
            // replacements reach the appended text.
            if (tradeBonus.DurationInTurns > 0) {
                this.CooperationAgreementBonus.Text += " " + AGEcontrol.Localiser.LocalizeString("%TradeRouteCoopAgreementElapsedTimeFormat");
                this.CooperationAgreementBonus.Text = this.CooperationAgreementBonus.Text.Replace("$Duration", tradeBonus.DurationInTurns.ToString());
                this.CooperationAgreementBonus.Text = this.CooperationAgreementBonus.Text.Replace("$Turns", tradeBonus.ElapsedTurns.ToString());
                this.CooperationAgreementBonus.Text = this.CooperationAgreementBonus.Text.Replace("$(DurationTurn)", AGEmanager.Instance.FetchSymbol("Turn"));
            }
        }
        // The incoming count depends only on tradeAvailable, not on the outgoing route count.
        if (tradeAvailable) {
            this.IncomingRoutes.Text = incomoingTradeRoutesCount.ToString();
        }
        else {
            this.IncomingRoutes.Text = "-";
        }
    }

    public IComparable Comparable { get; set; }

    /// <summary>
    /// The DLC state is read only here, so a component keeps the variant chosen when it woke.
    /// </summary>
    private void Awake() {
        if (DLC.ExpansionPack.Activated)
            setContentImpl = SetContent_Xp1;
        else
            setContentImpl = SetContent_Vanilla;
    }

    public void Init() {
        this.EmpireName.SetPrivatePosition(this.EmpireName.Position);
    }

    /// <summary>
    /// Public entry point that forwards every argument unchanged to the variant chosen in Awake.
    /// </summary>
    public void SetContent(
        Empire empire,
        Empire otherEmpire,
        bool tradeAvailable,
        int tradeRoutesCount,
        float moneyIncome,
        float scienceIncome,
        float incomePercentage,
        TradeRoute.TradeRouteBonus tradeBonus,
        int incomoingTradeRoutesCount) {
        setContentImpl(
            empire,
            otherEmpire,
            tradeAvailable,
            tradeRoutesCount,
            moneyIncome,
            scienceIncome,
            incomePercentage,
            tradeBonus,
            incomoingTradeRoutesCount);
    }

    /// <summary>
    /// Base variant. The money symbol is always Money, and the income tooltips are never touched.
    /// </summary>
    private void SetContent_Vanilla(Empire empire, Empire otherEmpire, bool tradeAvailable, int tradeRoutesCount, float moneyIncome, float scienceIncome, float incomePercentage, TradeRoute.TradeRouteBonus tradeBonus, int incomoingTradeRoutesCount) {
        string empireName = string.Empty;
        if (!empire.DepartmentOfForeignAffairs.HasContactWith(otherEmpire)) {
            AGEcontrol.Localiser.LocalizeString("%PlayerNoContactTitle", out empireName);
        }
        else {
            AGEutils.TruncateString(GuiHelpers.GetEmpireName(otherEmpire.Player, otherEmpire.Player.Faction), this.EmpireName, ref empireName, '.');
        }
        string colorKey = string.Empty;
        AGEutils.ColorToHexaKey(otherEmpire.Color, out colorKey);
        empireName = colorKey + empireName + "#REVERT#";
        this.EmpireName.Text = empireName;
        this.OutgoingTradeRoutesCount = tradeRoutesCount;
        this.ScienceIncomeValue = scienceIncome;
        this.MoneyIncomeValue = moneyIncome;
        this.CoopAgreementBonusValue = 0f;
        this.IncomingTradeRoutesCount = incomoingTradeRoutesCount;
        if (tradeAvailable) {
            this.OutgoingRoutes.Text = tradeRoutesCount.ToString();
        }
        else {
            this.OutgoingRoutes.Text = "-";
        }
        AGEcontrol.Localiser.LocalizeString("%TradeRouteMoneyIncomeFormat", out this.MoneyIncome.Text);
        if (tradeAvailable && tradeRoutesCount > 0) {
            this.MoneyIncome.Text = this.MoneyIncome.Text.Replace("$Value", "#33CCFF#" + Mathf.RoundToInt(moneyIncome).ToString() + "#REVERT#");
        }
        else {
            this.MoneyIncome.Text = this.MoneyIncome.Text.Replace("$Value", "-");
        }
        this.MoneyIncome.Text = this.MoneyIncome.Text.Replace("$Symbol", AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.Money));
        AGEcontrol.Localiser.LocalizeString("%TradeRouteScienceIncomeFormat", out this.ScienceIncome.Text);
        if (tradeAvailable && tradeRoutesCount > 0) {
            this.ScienceIncome.Text = this.ScienceIncome.Text.Replace("$Value", "#33CCFF#" + Mathf.RoundToInt(scienceIncome).ToString() + "#REVERT#");
        }
        else {
            this.ScienceIncome.Text = this.ScienceIncome.Text.Replace("$Value", "-");
        }
        this.ScienceIncome.Text = this.ScienceIncome.Text.Replace("$Symbol", AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.ScienceNet));
        if (tradeAvailable && tradeRoutesCount > 0) {
            this.PercentageIncome.Text = GuiHelpers.FormatGui(incomePercentage, false, false).ToString() + "%";
        }
        else {
            this.PercentageIncome.Text = "-";
        }
        if (tradeBonus == null || !tradeBonus.IsActive) {
            AGEcontrol.Localiser.LocalizeString("%TradeRouteNoCoopAgreementBonusTitle", out this.CooperationAgreementBonus.Text);
        }
        else {
            this.CoopAgreementBonusValue = tradeBonus.BonusValue * 100f;
            AGEcontrol.Localiser.LocalizeString("%TradeRouteCoopAgreementBonusFormat", out this.CooperationAgreementBonus.Text);
            this.CooperationAgreementBonus.Text = this.CooperationAgreementBonus.Text.Replace("$Value", this.CoopAgreementBonusValue.ToString());
            if (tradeBonus.DurationInTurns > 0) {
                this.CooperationAgreementBonus.Text += " " + AGEcontrol.Localiser.LocalizeString("%TradeRouteCoopAgreementElapsedTimeFormat");
                this.CooperationAgreementBonus.Text = this.CooperationAgreementBonus.Text.Replace("$Duration", tradeBonus.DurationInTurns.ToString());
                this.CooperationAgreementBonus.Text = this.CooperationAgreementBonus.Text.Replace("$Turns", tradeBonus.ElapsedTurns.ToString());
                this.CooperationAgreementBonus.Text = this.CooperationAgreementBonus.Text.Replace("$(DurationTurn)", AGEmanager.Instance.FetchSymbol("Turn"));
            }
        }
        if (tradeAvailable) {
            this.IncomingRoutes.Text = incomoingTradeRoutesCount.ToString();
        }
        else {
            this.IncomingRoutes.Text = "-";
        }
    }
}
