/*
 * Shows one trade route as a row: a security icon for the origin system, the origin and
 * destination names, origin population, destination owner, science and money income, the origin's
 * hero card and up to four effect lines. Init must run first; it creates the effect controls under
 * EffectTable, hidden. SetContent then fills them in order through AddTradeRouteEffect, which
 * advances a shared index, and hides whichever slots remain unused. The numeric inputs are kept in
 * public fields, and the origin in TradeRouteOrigin, which the origin-name click uses to open that
 * system's view.
 */
using System;
using System.Collections.ObjectModel;
using UnityEngine;

public class TradeRouteSummaryLine : MonoBehaviour {
    /// <summary>
    /// Cap on effect lines. Init creates this many slots, and SetContent and AddTradeRouteEffect
    /// index child controls only below it.
    /// </summary>
    private int tradeRouteEffectMaxCount = 4;

    public AGEcontrolLabel SecurityValue;
    public AGEcontrolButton OriginValue;
    public AGEcontrol PopulationValue;
    public AGEcontrol LeaderValue;
    public AGEcontrol DestinationValue;
    public AGEcontrol DestinationOwnerValue;
    public AGEcontrolLabel ScienceIncomeValue;
    public AGEcontrolLabel MoneyIncomeValue;
    public AGEcontrol EffectTable;
    public Transform TradeRouteEffectPrefab;
    public float MoneyIncome;
    public float ScienceIncome;
    public float EffectsCount;
    public float SqrDistance;
    public StarSystem TradeRouteOrigin;
    public float OriginPopulation;

    public IComparable Comparable { get; set; }

    /// <summary>
    /// Each prefab instance is parented to EffectTable, initialised and hidden. An instance that
    /// fails the Transform cast is skipped, leaving fewer slots.
    /// </summary>
    public void Init() {
        for (int i = 0; i < this.tradeRouteEffectMaxCount; i++) {
            Transform transform = UnityEngine.Object.Instantiate(this.TradeRouteEffectPrefab) as Transform;
            if (transform != null) {
                transform.parent = this.EffectTable.transform;
                transform.GetComponent<AGEcontrol>().Init();
                transform.GetComponent<AGEcontrol>().Visible = false;
            }
        }
    }

    /// <summary>
    /// Both systems must be non-null. The origin's population, fleets, hero and properties drive
    /// most of the row, while the destination supplies only its name and owner.
    /// </summary>
    public void SetContent(StarSystem origin, StarSystem destination, float scienceIncome, float moneyIncome, TradeRoute.TradeRouteBonus tradeBonus = null, float sqrDistance = 0f) {
        Diagnostics.Assert(origin != null);
        Diagnostics.Assert(destination != null);
        this.TradeRouteOrigin = origin;
        this.MoneyIncome = moneyIncome;
        this.ScienceIncome = scienceIncome;
        this.SqrDistance = sqrDistance;
        this.OriginPopulation = origin.GetPropertyValue(SimulationObjectProperties.Population);
        // Starts neutral and changes only when fleets orbit the origin. Danger takes precedence
        // over protection whatever order the fleets come in.
        string graphicsKey = "StarSystemSecurityNeutral";
        ReadOnlyCollection<Fleet> orbitingFleets = origin.OrbitingFleets;
        if (orbitingFleets.Count > 0) {
            bool isInDanger = false;
            bool isProtected = false;
            for (int i = 0; i < orbitingFleets.Count; i++) {
                Fleet fleet = orbitingFleets[i];
                // A foreign fleet marks danger if it belongs to pirates or if the diplomatic
                // status toward its empire is War or ColdWar. Fleets that skip this test fall to
                // the protection check, which needs MilitaryPower above 0; once danger is found,
                // later fleets only reach that check, and it no longer changes the outcome.
                if (!isInDanger && fleet.Empire != origin.Empire) {
                    if (fleet.Empire.EmpirePlayerType == Empire.PlayerType.Pirates) {
                        isInDanger = true;
                    }
                    else {
                        DiplomaticStatusDatatableElement diplomaticStatusFor = origin.Empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(fleet.Empire, DiplomaticStatusDatatableElement.ColdWar);
                        if (diplomaticStatusFor.Name == DiplomaticStatusDatatableElement.War || diplomaticStatusFor.Name == DiplomaticStatusDatatableElement.ColdWar) {
                            isInDanger = true;
                        }
                    }
                }
                else if (!isProtected && fleet.GetPropertyValue(SimulationObjectProperties.MilitaryPower) > 0f) {
                    isProtected = true;
                }
            }
            if (isInDanger) {
                graphicsKey = "StarSystemSecurityDanger";
            }
            else if (isProtected) {
                graphicsKey = "StarSystemSecurityProtected";
            }
        }
        // The same key selects both the icon texture and the "General:" tooltip.
        this.SecurityValue.Image = AGEmanager.Instance.FindDynamicTexture(graphicsKey, false);
        this.SecurityValue.Tooltip = "General:" + graphicsKey;
        this.OriginValue.Text = origin.LocalizedName;
        this.PopulationValue.Text = "#33CCFF#" + GuiHelpers.FormatGui(this.OriginPopulation, false, false).ToString() + "#REVERT#";
        this.PopulationValue.Tooltip = "SystemVariable:Population";
        this.PopulationValue.TooltipClientData = origin;
        this.PopulationValue.TooltipAnchorMode = AGEtooltipAnchorMode.FromRight;
        this.DestinationValue.Text = destination.LocalizedName;
        // The owner name is truncated to fit first, and the colour markup is prefixed afterwards,
        // so the markup takes no part in the truncation.
        AGEutils.TruncateString(GuiHelpers.GetEmpireName(destination.Empire.Player, destination.Empire.Player.Faction), this.DestinationOwnerValue, ref this.DestinationOwnerValue.Text, '.');
        string source = string.Empty;
        AGEutils.ColorToHexaKey(destination.Empire.Color, out source);
        this.DestinationOwnerValue.Text = source + this.DestinationOwnerValue.Text;
        this.ScienceIncomeValue.Text = "#33CCFF#" + GuiHelpers.FormatGui(scienceIncome, false, false);
        this.MoneyIncomeValue.Text = "#33CCFF#" + GuiHelpers.FormatGui(moneyIncome, false, false);
        this.LeaderValue.GetComponent<HeroCard>().SetContent(origin.Hero, HeroCardMode.OVERVIEW, HeroAssignmentType.STAR_SYSTEM);
        float distanceBonusFactor = origin.GetPropertyValue(SimulationObjectProperties.TradeRoutesDistanceBonusFactor);
        float tradeRoutesBonus = origin.GetPropertyValue(SimulationObjectProperties.TradeRoutesBonuses);
        float coopAgreementBonus = 0f;
        int index = 0;
        string effectDescription = string.Empty;
        // The distance line always comes first, taking slot 0. Its value is the rounded square
        // root of sqrDistance, so 2500 shows as 50. Each tooltip is set on slot index before
        // AddTradeRouteEffect advances it.
        AGEcontrol.Localiser.LocalizeString("%TradeRouteDistanceFormat", out effectDescription);
        effectDescription = effectDescription.Replace("$Value", Mathf.RoundToInt(Mathf.Sqrt(sqrDistance)).ToString());
        this.EffectTable.GetChildrenControls()[index].GetComponent<AGEcontrol>().Tooltip = "General:TradeRouteDistance";
        this.AddTradeRouteEffect(effectDescription, ref index);
        float bypassBlockade = origin.GetPropertyValue(SimulationObjectProperties.BypassBlockade);
        // Shown when the BypassBlockade property is at least 1 or the empire has the
        // TraitEconomy07Norm1 tag. The line turns green, with an "active" tooltip, when the origin
        // was rated as in danger.
        if (bypassBlockade >= 1f || origin.Empire.SimulationObject.Tags.Contains("TraitEconomy07Norm1")) {
            AGEcontrol.Localiser.LocalizeString("%TradeRouteEffectBypassBlockadeTitle", out effectDescription);
            if (graphicsKey.Equals("StarSystemSecurityDanger")) {
                effectDescription = "#33FF00#" + effectDescription + "#REVERT#";
                this.EffectTable.GetChildrenControls()[index].GetComponent<AGEcontrol>().Tooltip = "General:TradeRouteBypassBlockadeActive";
            }
            else {
                this.EffectTable.GetChildrenControls()[index].GetComponent<AGEcontrol>().Tooltip = "General:TradeRouteBypassBlockade";
            }
            this.AddTradeRouteEffect(effectDescription, ref index);
        }
        // Skipped when the factor equals 1 within float.Epsilon. Otherwise it is shown as a
        // percent change from 1 with an explicit sign for gains, so 1.25 shows +25 and 0.8 shows
        // -20.
        if (Mathf.Abs(distanceBonusFactor - 1f) > float.Epsilon) {
            AGEcontrol.Localiser.LocalizeString("%TradeRouteDistanceBonusEffectFormat", out effectDescription);
            distanceBonusFactor = (distanceBonusFactor - 1f) * 100f;
            if (distanceBonusFactor > 0f) {
                effectDescription = effectDescription.Replace("$Value", "+" + Mathf.RoundToInt(distanceBonusFactor).ToString());
            }
            else {
                effectDescription = effectDescription.Replace("$Value", Mathf.RoundToInt(distanceBonusFactor).ToString());
            }
            this.EffectTable.GetChildrenControls()[index].GetComponent<AGEcontrol>().Tooltip = "SystemVariable:" + SimulationObjectProperties.TradeRoutesDistanceBonusFactor;
            this.EffectTable.GetChildrenControls()[index].GetComponent<AGEcontrol>().TooltipClientData = origin;
            this.AddTradeRouteEffect(effectDescription, ref index);
        }
        // Same percent-from-1 conversion as the distance factor: 1.1 shows +10 and 0.9 shows -10.
        if (Mathf.Abs(tradeRoutesBonus - 1f) > float.Epsilon) {
            AGEcontrol.Localiser.LocalizeString("%TradeRouteBonusEffectFormat", out effectDescription);
            tradeRoutesBonus = (tradeRoutesBonus - 1f) * 100f;
            if (tradeRoutesBonus > 0f) {
                effectDescription = effectDescription.Replace("$Value", "+" + Mathf.RoundToInt(tradeRoutesBonus).ToString());
            }
            else {
                effectDescription = effectDescription.Replace("$Value", Mathf.RoundToInt(tradeRoutesBonus).ToString());
            }
            this.EffectTable.GetChildrenControls()[index].GetComponent<AGEcontrol>().Tooltip = "SystemVariable:" + SimulationObjectProperties.TradeRoutesBonuses;
            this.EffectTable.GetChildrenControls()[index].GetComponent<AGEcontrol>().TooltipClientData = origin;
            this.AddTradeRouteEffect(effectDescription, ref index);
        }
        if (Mathf.Abs(coopAgreementBonus) - float.Epsilon > 0f) {
            AGEcontrol.Localiser.LocalizeString("%TradeRouteCoopAgreementBonusEffectFormat", out effectDescription);
            coopAgreementBonus *= 100f;
            effectDescription = effectDescription.Replace("$Value", Mathf.RoundToInt(coopAgreementBonus).ToString());
            this.AddTradeRouteEffect(effectDescription, ref index);
        }
        // EffectsCount records how many lines were filled, and the slots from there up to the cap
        // are hidden.
        this.EffectsCount = index;
        while (index < this.tradeRouteEffectMaxCount) {
            this.EffectTable.GetChildrenControls()[index].GetComponent<AGEcontrol>().Visible = false;
            index++;
        }
    }

    /// <summary>
    /// Saves the current view and then switches to StarSystemView for the origin. Does nothing if
    /// no view service is registered or SetContent has not yet stored an origin.
    /// </summary>
    public void OnOriginNameClickCB(GameObject obj) {
        IViewService service = _Services.GetService<IViewService>();
        if (service != null && this.TradeRouteOrigin != null) {
            service.BackupView();
            service.PostViewChange((StaticString)"StarSystemView", new object[]
            {
                this.TradeRouteOrigin
            });
        }
    }

    /// <summary>
    /// Writes the text into the slot at effectIndex, shows it and advances the index. At or beyond
    /// the cap it logs a warning and leaves the index unchanged, so any later calls also warn.
    /// </summary>
    private void AddTradeRouteEffect(string effectDescription, ref int effectIndex) {
        if (effectIndex < this.tradeRouteEffectMaxCount) {
            this.EffectTable.GetChildrenControls()[effectIndex].GetComponent<AGEcontrol>().Text = effectDescription;
            this.EffectTable.GetChildrenControls()[effectIndex].GetComponent<AGEcontrol>().Visible = true;
            effectIndex++;
        }
        else {
            Diagnostics.LogWarning(string.Concat(new object[]
            {
                "[TradeRouteSummaryLine] AddTradeRouteEffect : The effect table cannot contains ",
                effectIndex,
                " elements (Max = ",
                this.tradeRouteEffectMaxCount,
                ")"
            }));
        }
    }
}
