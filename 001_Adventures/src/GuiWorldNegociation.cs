/*
 * Defines diplomatic treaty terms that two empires can place in a contract: inviting into an
 * alliance, leaving alliances, peace, lending a quantity of one resource, and a dust transfer.
 * Each term offers possible instances by cloning itself in BuildPossibleTermsFor, checks
 * prerequisites against debtor and creditor, prices itself for a reference empire through
 * ComputePrice, and round-trips its parameters as comma-separated text with Encode and Decode.
 * Contractors[0] is used as the instigating side and Contractors[1] as the other side throughout.
 * Resource and dust terms apply their effects to both contractors when the contract begins or
 * executes, and reverse them in Cancel. Pricing parameters reach each instance from its template
 * in InitializeValuesFromTemplate.
 */
using System;
using System.Linq;
using System.Collections.Generic;


using UnityEngine;


    /// <summary>
    /// Only available when the instigator is already in an alliance; its own price is zero before
    /// ComputePrice adjusts it.
    /// </summary>
    public class InviteToAllianceTerm : DiplomaticStatusTerm {
        public InviteToAllianceTerm() {
        }

        public override bool CheckPrerequisites(Empire instigator, Empire debtor, Empire creditor, bool ignoreDiplomaticConditions = false, Term[] selection = null) {
            // The non-short-circuit & evaluates the alliance query even when the base check fails;
            // selection is not forwarded to the base check.
            return (base.CheckPrerequisites(instigator, debtor, creditor, ignoreDiplomaticConditions) & instigator.DepartmentOfForeignAffairs.IsInAlliance());
        }

        public override float GetPriceFor(Empire referenceEmpire) {

            return ComputePrice(0f, referenceEmpire);
        }

        protected override void InitializeValuesFromTemplate(Term template) {
            base.InitializeValuesFromTemplate(template);
            InviteToAllianceTerm typedTemplate = template as InviteToAllianceTerm;
            // The only template check is this assert; no extra values are copied for this term
            // type.
            Diagnostics.Assert(null != typedTemplate);
        }
    }

    /// <summary>
    /// Exclusive term that the peer does not have to accept, set the same way by both constructors.
    /// </summary>
    public class LeaveAllianceTerm : DiplomaticStatusTerm {

        public LeaveAllianceTerm() {
            ExclusiveTerm = true;
            ShallBeAcceptedByPeer = false;
        }

        public LeaveAllianceTerm(Empire local, Empire remote) : base(local, remote) {
            ExclusiveTerm = true;
            ShallBeAcceptedByPeer = false;
        }

        /// <summary>
        /// Breaks every alliance the instigator holds, not only the one with Contractors[1]; other
        /// is only asserted, never used.
        /// </summary>
        protected override void OnExecute(DepartmentOfForeignAffairs.Contract contract) {
            Empire instigator = Contractors[0];
            Diagnostics.Assert(null != instigator);
            Empire other = Contractors[1];
            Diagnostics.Assert(null != other);
            List<Empire> allies = instigator.DepartmentOfForeignAffairs.GetAllied();
            Diagnostics.Assert((allies.Count > 0), "We want to leave an alliance but we have not allied !");
            // leave all the existing alliances (orginal behavior)
            foreach (Empire ally in allies) {
                // Bits are cleared on both sides so each empire's alliance mask stays consistent
                // with the other's, then both departments switch to NewStatus toward each other.
                instigator.AllianceBits.SetOff(ally.Bit);
                ally.AllianceBits.SetOff(instigator.Bit);
                instigator.DepartmentOfForeignAffairs.ChangeDiplomaticStatusFor(ally, NewStatus);
                ally.DepartmentOfForeignAffairs.ChangeDiplomaticStatusFor(instigator, NewStatus); 
            }
        }
    }

    /// <summary>
    /// Lends Value units of one resource (ResourceLended) from the debtor; Value is kept within 1
    /// and ResourceSize, the tradable amount recorded when the term was built.
    /// </summary>
    public class ResourceTerm : _BaseTerm {
        /// <summary>
        /// Per-unit price coefficients indexed by stock position, filled from ';'-separated XML
        /// attributes; the Alt table replaces the strategic one for empires carrying a specific
        /// trait tag.
        /// </summary>
        private float[] strategicResourcePricesCoef;
        private float[] strategicResourcePricesCoefAlt;
        private float[] luxuryResourcePricesCoef;

        public ResourceTerm() {
            Category = "Resource";
            Adjustable = true;
        }
        public ResourceTerm(Empire local, Empire remote) : base(local, remote) {
            Adjustable = true;
        }

        public Resource ResourceLended {
            get;
            private set;
        }

        /// <summary>
        /// Upper bound for Value, copied from TradebleResourceSize in BuildPossibleTermsFor and
        /// carried through Encode and Decode.
        /// </summary>
        public int ResourceSize {
            get;
            set;
        }

        [System.Xml.Serialization.XmlIgnore]
        public override string LocalizedName {
            get {
                // Uses the lended resource's title when the localization datatable is available.
                ILocalizationDatatable localization = _Datatables.GetDatatable<ILocalizationDatatable>();
                if (null != localization) {
                    return localization.GetValue(ResourceLended._GuiDatatableElement.Title);
                }
                if (null != _GuiDatatableElement) {
                    return localization.GetValue(_GuiDatatableElement.Title);
                }
                return string.Empty;
            }
        }

        [System.Xml.Serialization.XmlAttribute]
        public float StrategicResourceBasePrice {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttribute]
        public string StrategicResourcePrices {
            // Joins the coefficients with ';', so {1, 2.5, 4} becomes "1;2.5;4"; an unset table
            // gives an empty string.
            get {
                string result = string.Empty;
                if (null != strategicResourcePricesCoef) {
                    for (int i = 0; i < strategicResourcePricesCoef.Length; ++i) {
                        result += strategicResourcePricesCoef[i];
                        if (i < strategicResourcePricesCoef.Length - 1) {
                            result += ";";
                        }
                    }
                }
                return result;
            }
            set {
                // Replaces the whole table; an entry that fails to parse becomes 0, so "3;x;5"
                // gives {3, 0, 5}.
                string[] strategicResourcePrices = value.Split(new char[] { ';' });
                Diagnostics.Assert(strategicResourcePrices.Length > 0);
                strategicResourcePricesCoef = new float[strategicResourcePrices.Length];
                for (int i = 0; i < strategicResourcePrices.Length; ++i) {
                    float result = 0f;
                    float.TryParse(strategicResourcePrices[i], out result);
                    strategicResourcePricesCoef[i] = (result);
                }
            }
        }

        [System.Xml.Serialization.XmlAttribute]
        public string StrategicResourcePricesAlt {
            get {
                string result = string.Empty;
                if (null != strategicResourcePricesCoefAlt) {
                    for (int i = 0; i < strategicResourcePricesCoefAlt.Length; ++i) {
                        result += strategicResourcePricesCoefAlt[i];
                        if (i < strategicResourcePricesCoefAlt.Length - 1) {
                            result += ";";
                        }
                    }
                }
                return result;
            }
            set {
                // Same parsing as StrategicResourcePrices, filling the table used for strategic
                // resources when the trait tag is present.
                string[] strategicResourcePrices = value.Split(new char[] { ';' });
                Diagnostics.Assert(strategicResourcePrices.Length > 0);
                strategicResourcePricesCoefAlt = new float[strategicResourcePrices.Length];
                for (int i = 0; i < strategicResourcePrices.Length; ++i) {
                    float result = 0f;
                    float.TryParse(strategicResourcePrices[i], out result);
                    strategicResourcePricesCoefAlt[i] = (result);
                }
            }
        }

        [System.Xml.Serialization.XmlAttribute]
        public string LuxuryResourcePrices {
            get {
                string result = string.Empty;
                if (null != luxuryResourcePricesCoef) {
                    for (int i = 0; i < luxuryResourcePricesCoef.Length; ++i) {
                        result += luxuryResourcePricesCoef[i];
                        if (i < luxuryResourcePricesCoef.Length - 1) {
                            result += ";";
                        }
                    }
                }
                return result;
            }
            set {
                // Same parsing again, filling the table used when the lended resource is a luxury.
                string[] luxuryResourcePrices = value.Split(new char[] { ';' });
                Diagnostics.Assert(luxuryResourcePrices.Length > 0);
                luxuryResourcePricesCoef = new float[luxuryResourcePrices.Length];
                for (int i = 0; i < luxuryResourcePrices.Length; ++i) {
                    float result = 0f;
                    float.TryParse(luxuryResourcePrices[i], out result);
                    luxuryResourcePricesCoef[i] = (result);
                }
            }
        }

        [System.Xml.Serialization.XmlAttribute]
        public float LuxuryBasePrice {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttribute]
        public float LuxuryFactor{
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttribute]
        public float StrategicResourceFactor {
            get;
            set;
        }

        /// <summary>
        /// More and Less step by one unit, Reset only re-clamps; the result is clamped to [1,
        /// ResourceSize], so Value 5 with More and ResourceSize 5 stays 5.
        /// </summary>
        public override void AdjustTermFor(Empire empire, Term.TermAdjustment adjustment) {
            switch (adjustment) {
                case TermAdjustment.More:
                case TermAdjustment.Less: {
                    Value += (adjustment == TermAdjustment.More) ? 1.0f : -1.0f;
                    break;
                }

                case TermAdjustment.Reset: {
                    break;
                }
            }
            Value = Mathf.Clamp(Value, 1f, (float)ResourceSize);
        }

        public override void AdjustTermFor(Empire empire, float value) {
            // Direct set: clamps then floors, so 3.7 with ResourceSize 10 becomes 3.
            Value = Mathf.Clamp(value, 1f, (float)ResourceSize);
            Value = Mathf.FloorToInt(Value);
        }

        /// <summary>
        /// Produces one clone per resource the empire can trade, skipping entries whose tradable
        /// size is zero or negative; an empire with nothing tradable gets an empty array.
        /// </summary>
        public override Term[] BuildPossibleTermsFor(Empire empire, Empire other) {
            Diagnostics.Assert(null != empire);
            Diagnostics.Assert(null != other);
            List<Term> result = new List<Term>();
            foreach (KeyValuePair<Resource, DepartmentOfCommerce.ResourceInfo> kvp in empire.DepartmentOfCommerce.CurrentResources) {
                if (0 >= kvp.Value.TradebleResourceSize) {
                    continue;
                }
                ResourceTerm resourceTerm = (ResourceTerm)Clone();
                resourceTerm.ResourceLended = kvp.Key;
                resourceTerm.ResourceSize = kvp.Value.TradebleResourceSize;
                result.Add(resourceTerm);
            }
            return result.ToArray();
        }

        public override void Cancel(DepartmentOfForeignAffairs.Contract contract) {
            // Reverses the exchange only if OnBegin completed it, calling both commerce
            // departments with the extra true argument in counterpart to OnBegin's calls.
            if (isExecuted) {
                Empire instigatorEmpire = Contractors[0];
                Diagnostics.Assert(null != instigatorEmpire);
                Empire otherEmpire = Contractors[1];
                Diagnostics.Assert(null != otherEmpire);

                instigatorEmpire.DepartmentOfCommerce.ExchangeResourcesViaTreaty(this, true);
                otherEmpire.DepartmentOfCommerce.ExchangeResourcesViaTreaty(this, true);
            }
            base.Cancel(contract);
        }

        public override bool CheckPrerequisites(Empire instigator, Empire debtor, Empire creditor, bool ignoreDiplomaticConditions = false, Term[] selection = null) {

            // The debtor must hold the resource at all and have at least Value of it tradable.
            if (false == debtor.DepartmentOfCommerce.CurrentResources.ContainsKey(ResourceLended)) {
                return false;
            }
            bool baseResult = debtor.DepartmentOfCommerce.CurrentResources[ResourceLended].TradebleResourceSize >= Value;
            bool result = true;
            // When other terms are selected in the same deal, the term is refused if any selected
            // StarSystemTerm names a system with a colonized planet that is one of this resource's
            // deposits for the debtor; indices outside the galaxy's star system array are ignored.
            if (selection != null && 0 < selection.Length) {
                IGameService gameService = _Services.GetService<IGameService>();
                if (debtor.DepartmentOfCommerce.CurrentResources.ContainsKey(ResourceLended)) {
                    DepartmentOfCommerce.ResourceInfo resourceInfo = debtor.DepartmentOfCommerce.CurrentResources[ResourceLended];
                    if (null != resourceInfo) {
                        for (int i = 0; i < selection.Length; ++i) {
                            if (selection[i] is StarSystemTerm) {
                                StarSystemTerm starSystemTerm = selection[i] as StarSystemTerm;
                                if (null != starSystemTerm) {
                                    StarSystem starSystem = null;
                                    if (gameService != null && 0 <= starSystemTerm.StarSystemIndex && starSystemTerm.StarSystemIndex < gameService.Game.Galaxy.StarSystems.Length) {
                                        starSystem = gameService.Game.Galaxy.StarSystems[starSystemTerm.StarSystemIndex];
                                        for (int j = 0; j < starSystem.Planets.Length; ++j) {
                                            if (starSystem.Planets[j].IsColonized && resourceInfo.Deposits.Contains(starSystem.Planets[j])) {
                                                result = false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // All three conditions must hold; selection is not passed on to the base check.
            return baseResult && base.CheckPrerequisites(instigator, debtor, creditor, ignoreDiplomaticConditions) && result;
        }

        public override string Encode() {
            // Encodes as name,value,size,valid; the "R" round-trip format keeps Value exact, e.g.
            // Value 3, size 7 and valid give "name,3,7,True".
            return string.Format("{0},{1},{2},{3}", new object[] { ResourceLended.Name, Value.ToString("R"), ResourceSize, IsValid });
        }

        /// <summary>
        /// Equal only if the base comparison holds and both terms lend the same resource; any
        /// non-ResourceTerm compares unequal.
        /// </summary>
        public override bool Equals(Term other) {
            bool equals = base.Equals(other);
            ResourceTerm resourceTerm = other as ResourceTerm;
            if (null == resourceTerm) {
                // if not the same type then not the same
                return false;
            }
            equals &= ResourceLended == resourceTerm.ResourceLended;
            return equals;
        }

        /// <summary>
        /// Inverse of Encode, also accepting the two-field name,value form; missing or unparsable
        /// fields leave Value, ResourceSize and IsValid as they were.
        /// </summary>
        public override void Decode(string parameters) {
            base.Decode(parameters);
            if (false == string.IsNullOrEmpty(parameters)) {
                string[] values = parameters.Split(new char[] { ',' });
                Diagnostics.Assert(values.Length >= 2);
                IDatatable<Resource> resourceDatatable = _Datatables.GetDatatable<IDatatable<Resource>>();
                Diagnostics.Assert(null != resourceDatatable);
                ResourceLended = resourceDatatable.GetValue(values[0]);
                Diagnostics.Assert(null != ResourceLended);
                float value;
                if (float.TryParse(values[1], out value)) {
                    Value = value;
                }
                if (values.Length > 2) {
                    int resourceSize;
                    if (int.TryParse(values[2], out resourceSize)) {
                        ResourceSize = resourceSize;
                    }
                    bool valid;
                    if (values.Length > 3 && bool.TryParse(values[3], out valid)) {
                        IsValid = valid;
                    }
                }
            }
        }

        /// <summary>
        /// Returns 0 for empires without an AI_Master. Otherwise each unit is priced by its
        /// position in the reference empire's stock: Contractors[0] counts down through its top
        /// Value positions, Contractors[1] counts up through the next Value positions above its
        /// stock; positions outside the table cost the table's minimum.
        /// </summary>
        public override float GetPriceFor(Empire referenceEmpire) {
            AI_Master master = referenceEmpire.AI as AI_Master;
            if (master == null) {
                return 0f;
            }

            int resourceEmpireStock = referenceEmpire.DepartmentOfCommerce.GetResourceEmpireStock(ResourceLended);
            float price = 0f;
            if (Value > 0f) {
                float[] resourcePricesCoef = null;
                if (ResourceLended.Type == Resource.Luxury) {
                    resourcePricesCoef = luxuryResourcePricesCoef;
                }
                else {
                    // Empires tagged TraitEconomy11Norm use the Alt strategic table.
                    resourcePricesCoef = referenceEmpire.SimulationObject.Tags.Contains("TraitEconomy11Norm") ? strategicResourcePricesCoefAlt
                                    : strategicResourcePricesCoef;
                }
                Diagnostics.Assert(null != resourcePricesCoef);
                Diagnostics.Assert(resourcePricesCoef.Length > 0);

                // Minimum coefficient, the fallback price for stock positions the table does not
                // cover.
                float resourceBasePrice = resourcePricesCoef[0];
                for (int i = 0; i < resourcePricesCoef.Length; ++i) {
                    if (resourceBasePrice > resourcePricesCoef[i]) {
                        resourceBasePrice = resourcePricesCoef[i];
                    }
                }

                if (referenceEmpire == Contractors[0]) {
                    if (Value > resourceEmpireStock) {
                        // This should not occur ! The slider should not let us manipulate so much slider...
                        Diagnostics.LogWarning("[ResourceTerm] GetPriceFor : You can't deal more resources (" + Value + ") than you have in your empire stock ("
                                               + resourceEmpireStock + ")");
                    }
                    // Example with table {5,4,3,2,1}, stock 3 and Value 2: i runs 2 then 1, giving
                    // 3 + 4 = 7.
                    for (int i = resourceEmpireStock - 1; i >= resourceEmpireStock - Value; --i) {
                        if (i >= 0 && i < resourcePricesCoef.Length) {
                            price += resourcePricesCoef[i];
                        }
                        else {
                            price += resourceBasePrice;
                        }
                    }
                }
                else if (referenceEmpire == Contractors[1]) {
                    // Same table, stock 3, Value 2: i runs 3 then 4, giving 2 + 1 = 3, so units
                    // gained are valued from the next positions upward.
                    for (int i = resourceEmpireStock; i < resourceEmpireStock + Value; ++i) {
                        if (i >= 0 && i < resourcePricesCoef.Length) {
                            price += resourcePricesCoef[i];
                        }
                        else {
                            price += resourceBasePrice;
                        }
                    }
                }
            }

            // The summed unit prices go through ComputePrice like every other term's price.
            return ComputePrice(price, referenceEmpire);
        }

        protected override void OnBegin(DepartmentOfForeignAffairs.Contract contract) {
            Diagnostics.Assert(null != contract);
            Empire instigatorEmpire = Contractors[0];
            Diagnostics.Assert(null != instigatorEmpire);
            Empire otherEmpire = Contractors[1];
            Diagnostics.Assert(null != otherEmpire);

            // Executes this term
            bool result = true;
            // The second exchange runs only if the first succeeded; isExecuted records the outcome
            // so that Cancel reverses only a completed exchange.
            result = instigatorEmpire.DepartmentOfCommerce.ExchangeResourcesViaTreaty(this);
            if (result) {
                result &= otherEmpire.DepartmentOfCommerce.ExchangeResourcesViaTreaty(this);
            }
            isExecuted = result;
            if (false == result) {
                Cancel(contract);
            }
        }

        protected override void InitializeValuesFromTemplate(Term template) {
            base.InitializeValuesFromTemplate(template);
            ResourceTerm typedTemplate = template as ResourceTerm;
            if (null == typedTemplate) {
                Diagnostics.LogWarning("[ResourceTerm] InitializeValuesFromTemplate : template is not resource term");
                return;
            }
            // Copying through the string properties reparses the tables, giving this term its own
            // arrays rather than the template's.
            StrategicResourcePrices = typedTemplate.StrategicResourcePrices;
            StrategicResourcePricesAlt = typedTemplate.StrategicResourcePricesAlt;
            LuxuryResourcePrices = typedTemplate.LuxuryResourcePrices;
        }
    }

    /// <summary>
    /// Peace is refused while the debtor already has a cease-fire term with the creditor.
    /// </summary>
    public class PeaceTerm : DiplomaticStatusTerm {

        public PeaceTerm() {
        }

        
        public override bool CheckPrerequisites(Empire instigator, Empire debtor, Empire creditor, bool ignoreDiplomaticConditions = false, Term[] selection = null) {
            bool isAlreadyCeaseFire = debtor.DepartmentOfForeignAffairs.ContainsTerm(creditor, Term.CeaseFireTerm);
            return (false == isAlreadyCeaseFire && base.CheckPrerequisites(instigator, debtor, creditor, ignoreDiplomaticConditions));
        }

        public override float GetPriceFor(Empire referenceEmpire) {
            return ComputePrice(0f, referenceEmpire);
        }

        protected override void InitializeValuesFromTemplate(Term template) {
            base.InitializeValuesFromTemplate(template);
            PeaceTerm typedTemplate = template as PeaceTerm;
            // The only template check is this assert; no extra values are copied.
            Diagnostics.Assert(null != typedTemplate);
        }
    }

    /// <summary>
    /// Transfers Value dust through the DustTermBonus property: Contractors[0]'s bonus drops by
    /// Value and Contractors[1]'s rises by Value; Cancel applies the opposite change.
    /// </summary>
    public class DustPerTurnTerm : _BaseTerm {
        /// <summary>
        /// The first entry is the initial step; the rest read as (limit, step) pairs, and each step
        /// applies once Value reaches the limit before it.
        /// </summary>
        readonly private float[] thresholds = new float[11] { 1.0f, 10.0f, 2.0f, 20.0f, 5.0f, 50.0f, 10.0f, 100.0f, 50.0f, 500.0f, 100.0f };

        public DustPerTurnTerm() {
            Adjustable = true;
            Category = "Dust";
            NeedAutomaticAdjustment = true;
        }

        public DustPerTurnTerm(Empire local, Empire remote) :base(local, remote) {
            Adjustable = true;
            NeedAutomaticAdjustment = true;
        }

        [System.Xml.Serialization.XmlAttribute("DustPerTurnPriceFactor")]
        public float DustPerTurnPriceFactor {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttribute("EconomyPowerMinValue")]
        public float EconomyPowerMinValue {
            get;
            set;
        }

        public override void AdjustTermFor(Empire empire, Term.TermAdjustment adjustment) {
            // Upper bound is the bank balance floored to whole dust.
            float maxBank = Mathf.FloorToInt(empire.DepartmentOfTheTreasury.BankAccount);
                        
            switch (adjustment) {
                case TermAdjustment.More:
                case TermAdjustment.Less: {
                    // Updates the value slowly
                    float step = thresholds[0];
                    // Example: Value 15 passes limit 10 (step 2) and stops at 20, so More gives
                    // 17; Value 600 passes every limit and ends with step 100.
                    for (int i = 1; (i + 1) < thresholds.Length; i += 2) {
                        if (thresholds[i] > Value) {
                            break;
                        }
                        step = thresholds[i + 1];
                    }
                    Value += step * ((adjustment == TermAdjustment.More) ? 1.0f : -1.0f);
                    // Clamped to [1, bank] then floored, so Value 17 with a bank of 12.8 becomes
                    // 12.
                    Value = Math.Max(1, Math.Min(Value, maxBank));
                    Value = Mathf.FloorToInt(Value);
                    break;
                }
                case TermAdjustment.Reset: {
                    Value = Math.Max(1, Math.Min(Value, maxBank));
                    Value = Mathf.FloorToInt(Value);
                    break;
                }
            }
        }

        public override void AdjustTermFor(Empire empire, float value) {
            Value = value;
            // Here the bank is not floored first, but the final floor gives the same whole number,
            // e.g. 20 against 12.8 becomes 12.
            float maxBank = empire.DepartmentOfTheTreasury.BankAccount;
            Value = Math.Max(1, Math.Min(Value, maxBank));
            Value = Mathf.FloorToInt(Value);
        }

        public override float ComputeAutomaticAmount(Empire instigator, Empire other, float instigatorTermsPoints, float otherTermsPoints) {
            // Balances the deal with DustPerTurnPriceFactor as the worth of one unit of dust.
            return (ComputeResult(instigator, other, instigatorTermsPoints, otherTermsPoints, DustPerTurnPriceFactor));
        }

        public override bool CheckPrerequisites(Empire instigator, Empire debtor, Empire creditor, bool ignoreDiplomaticConditions = false, Term[] selection = null) {
            // The debtor needs at least Value in its bank when checked.
            bool hasEnoughDust = (debtor.DepartmentOfTheTreasury.BankAccount >= Value);
            return (hasEnoughDust && base.CheckPrerequisites(instigator, debtor, creditor, ignoreDiplomaticConditions));
        }


        public override Term[] BuildPossibleTermsFor(Empire empire, Empire other) {
            Term dustTerm = Clone();
            // Offered only when the empire has at least one whole unit of dust.
            if (1.0f <= empire.DepartmentOfTheTreasury.BankAccount) {
                return new Term[1] { dustTerm };
            } else {
                return new Term[0];
            }
        }

        public override string Encode() {
            // Encodes as value,valid, e.g. "25,True".
            return string.Format("{0},{1}", Value.ToString("R"), IsValid);
        }

        /// <summary>
        /// Reads value then optional validity; unparsable fields keep the current values.
        /// </summary>
        public override void Decode(string parameters) {
            base.Decode(parameters);
            if (false == string.IsNullOrEmpty(parameters)) {
                string[] values = parameters.Split(new char[] { ',' });
                Diagnostics.Assert(values.Length >= 1);
                float value;
                if (float.TryParse(values[0], out value)) {
                    Value = value;
                }
                bool valid;
                if (values.Length > 1 && bool.TryParse(values[1], out valid)) {
                    IsValid = valid;
                }
            }
        }

        /// <summary>
        /// Price grows with the amount relative to economy power: bank plus net income times
        /// DustPerTurnPriceFactor (the factor binds only to income), floored at
        /// EconomyPowerMinValue. Lower approval raises the price: approvalRatio is 1 at approval
        /// 100 and 2 at approval 0.
        /// </summary>
        public override float GetPriceFor(Empire referenceEmpire) {
            float amount = GetDustTermPrice();
            //ratio of EmpireBank + Net money with bank account and economy power
            float economyPower = referenceEmpire.DepartmentOfTheTreasury.BankAccount + referenceEmpire.GetPropertyValue(SimulationObjectProperties.MoneyNet)
                                * DustPerTurnPriceFactor;
            economyPower = Mathf.Max(economyPower, EconomyPowerMinValue);
            float price = 0f;
            float approvalRatio = 2f - referenceEmpire.GetPropertyValue(SimulationObjectProperties.Approval) / 100f;
            // In how many turns we gonna be at zero if we pay this price.  If we have a positive dustFlow we are not concerned about this factor
            float ratioBankTurn = (amount / DustPerTurnPriceFactor - referenceEmpire.GetPropertyValue(SimulationObjectProperties.MoneyNet))
                                  / (-1f * referenceEmpire.GetPropertyValue(SimulationObjectProperties.Upkeep));
            // concern about our economy
            if (0 >= economyPower) {
                // Non-positive power, reachable only when EconomyPowerMinValue is not positive,
                // prices the term at infinity before ComputePrice.
                price = float.PositiveInfinity;
            } else {
                price = amount / (economyPower * approvalRatio) + ratioBankTurn;
            }

            return ComputePrice(price, referenceEmpire);
        }

        public override void Cancel(DepartmentOfForeignAffairs.Contract contract) {
            Diagnostics.Assert(null != Contractors[0]);
            Diagnostics.Assert(null != Contractors[1]);
            // With canceled set, Contractors[0] gets Value back and Contractors[1] loses it.
            SetPropertyValue(Contractors[0], true);
            SetPropertyValue(Contractors[1], true);
            base.Cancel(contract);
        }

        private void SetPropertyValue(Empire empire, bool canceled = false) {
            // Example from bonuses of 0 and Value 10: applying gives -10 for Contractors[0] and
            // +10 for Contractors[1]; a later cancel returns both to 0.
            float currentDust = (float)empire.SimulationObject.GetPropertyBaseValue(SimulationObjectProperties.DustTermBonus, 0.0f);
            if (canceled == false) {
                currentDust = (empire == Contractors[0]) ? (currentDust - Value) : (currentDust + Value);
            } else {
                currentDust = (empire == Contractors[0]) ? (currentDust + Value) : (currentDust - Value);
            }

            empire.SimulationObject.SetPropertyBaseValue(SimulationObjectProperties.DustTermBonus, currentDust);
            empire.SimulationObject.RefreshProperties();
        }

        protected virtual float GetDustTermPrice() {
            // Example: Value 20 with factor 5 gives 100.
            return Value * DustPerTurnPriceFactor;
        }

        /// <summary>
        /// When the instigator's points are under half the total (other's points weighted by its AI
        /// attitude's DealApprovalFactor, 1 when there is no attitude), Value becomes the point gap
        /// over priceFactor, rounded up and capped at the instigator's whole bank; otherwise Value
        /// is unchanged.
        /// </summary>
        protected float ComputeResult(Empire instigator, Empire other, float instigatorTermsPoints, float otherTermsPoints, float priceFactor) {
            float dealApprovalFactor = 1f;
            AttitudeDatatableElement attitude = null;
            AI_Empire AI = other.EmpireAI as AI_Empire;
            if (null != AI) {
                attitude = AI.AttitudeLayer.GetAttitudeTowards(instigator);
            }
            if (null != attitude) {
                IDatatable<AttitudeDatatableElement> attitudeDatatable = _Datatables.GetDatatable<IDatatable<AttitudeDatatableElement>>();
                Diagnostics.Assert(null != attitudeDatatable);
                dealApprovalFactor = attitudeDatatable.GetValue(attitude.Name).DealApprovalFactor;
            }
            float totalPower = instigatorTermsPoints + (otherTermsPoints * dealApprovalFactor);
            if ((instigatorTermsPoints / totalPower) < 0.5f) {
                float deltaPower = (otherTermsPoints * dealApprovalFactor) - instigatorTermsPoints;
                Diagnostics.Assert(0f != priceFactor);
                // Example: instigator 10, other 30, factor 1, priceFactor 4: ratio 0.25, gap 20,
                // amount 5, capped by a bank of 3.6 to 3.
                float amount = Mathf.Ceil(deltaPower / priceFactor);
                float limitBank = Mathf.Floor(instigator.DepartmentOfTheTreasury.BankAccount);
                Value = limitBank < amount ? limitBank : amount;
            }
            return Value;
        }

        protected override void InitializeValuesFromTemplate(Term template) {
            base.InitializeValuesFromTemplate(template);
            DustPerTurnTerm typedTemplate = template as DustPerTurnTerm;
            Diagnostics.Assert(null != typedTemplate);
            // Copies the two pricing parameters used by GetPriceFor and ComputeAutomaticAmount.
            DustPerTurnPriceFactor = typedTemplate.DustPerTurnPriceFactor;
            EconomyPowerMinValue = typedTemplate.EconomyPowerMinValue;
        }

        protected override void OnBegin(DepartmentOfForeignAffairs.Contract contract) {
            base.OnBegin(contract);
            // Ending immediately the term (it's just a 1 shot term)
            if (ElapsedTime != 0) {
                isExecuted = true;
            }
        }

        protected override void OnExecute(DepartmentOfForeignAffairs.Contract contract) {
            Empire instigatorEmpire = Contractors[0];
            Diagnostics.Assert(null != instigatorEmpire);

            if (false == isExecuted) {
                Empire otherEmpire = Contractors[1];
                Diagnostics.Assert(null != otherEmpire);

                SetPropertyValue(instigatorEmpire);
                SetPropertyValue(otherEmpire);
            }
            // Example: a bank of 5 with a bonus of -10 sums to -5, so the term is invalidated
            // unless the contract is already pending annulation or disabled.
            float dustTermBonus = instigatorEmpire.SimulationObject.GetPropertyBaseValue(SimulationObjectProperties.DustTermBonus, 0f);
            if ((dustTermBonus + Contractors[0].DepartmentOfTheTreasury.BankAccount) < 0f && false == contract.PendingAnnulation && false == contract.DisabledBecauseOfInstigatorTerm
                && false == contract.DisabledBecauseOfOtherTerm) {
                IsValid = false;
                // The disable flag is chosen by whether Contractors[0] is the contract's
                // instigator.
                if (instigatorEmpire == contract.InstigatorEmpire) {
                    contract.DisabledBecauseOfInstigatorTerm = true;
                }
                else {
                    contract.DisabledBecauseOfOtherTerm = true;
                }
                // Only a local player's department schedules the contract to break next turn.
                if (null != instigatorEmpire.Player && instigatorEmpire.Player.IsLocal == true) {
                    instigatorEmpire.DepartmentOfForeignAffairs.AddContractToBreakNextTurn(contract);
                }
            }
        }
    }
