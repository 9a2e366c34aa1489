/*
 * Defines a diplomatic term that gives one technology from one empire to another. The technology
 * is stored as a `Technology` object and crosses encoding as its name, looked up again in the
 * technology datatable on decode. `BuildPossibleTermsFor` offers each technology the offering
 * empire has unlocked that the other empire could research now. `CheckPrerequisites` checks the
 * research state on both sides. `GetPriceFor` prices the technology against the most expensive one
 * the reference empire's AI sees as available. `OnExecute` unlocks the technology for the receiver
 * and updates the local player's trade counters.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;

public class TechnologyTerm : Term
{
    #region Constructors -----------------------------------

    public TechnologyTerm()
    {
        // Only the parameterless constructor sets the category; the two-empire constructor leaves
        // it to the base.
        Category = "Tech";
        Duration = 1;
    }

    public TechnologyTerm(Empire local, Empire remote)
        : base(local, remote)
    {
        Duration = 1; 
    }

    #endregion


    #region Properties -------------------------------------

    public Technology TechnologyExchanged { get; private set; }

    [XmlAttribute("TechnologyCostRatioCoef")]
    public float TechnologyCostRatioCoef { get; set; }

    [XmlIgnore]
    public override string LocalizedName
    {
        get
        {
            ILocalizationDatatable localizationDatatable = _Datatables.GetDatatable<ILocalizationDatatable>();
            if (null != localizationDatatable && null != TechnologyExchanged)
            {
                // The title of the exchanged technology is used when one is set. Otherwise the
                // term's own GUI title is used, and an empty string if neither is available.
                return (string)((IDatatable<StaticString>)localizationDatatable).GetValue(TechnologyExchanged._GuiDatatableElement.Title);
            }
            if (null != localizationDatatable && _GuiDatatableElement != null)
            {
                return (string)((IDatatable<StaticString>)localizationDatatable).GetValue(_GuiDatatableElement.Title);
            }
            return string.Empty;
        }
    }

    [XmlAttribute]
    public float PercentPriceFactor { get; set; }

    #endregion

    public override Term[] BuildPossibleTermsFor(Empire empire, Empire other)
    {
        Diagnostics.Assert(null != empire);
        List<Term> terms = new List<Term>();
        Diagnostics.Assert(empire.DepartmentOfScience != null && empire.DepartmentOfScience.UnlockedTechnologies != null);
        foreach (Technology technology in empire.DepartmentOfScience.UnlockedTechnologies)
        {
            // A technology is offered only if the other empire has not unlocked it and its state
            // for that empire is `Available`.
            if (!other.DepartmentOfScience.UnlockedTechnologies.Contains(technology))
            {
                Technology.State state = other.DepartmentOfScience.GetTechnologyAccessibility(technology);
                if (state == Technology.State.Available)
                {
                    TechnologyTerm techTerm = this.Clone() as TechnologyTerm;
                    techTerm.TechnologyExchanged = technology;
                    terms.Add(techTerm);
                }
            }
        }
        return terms.ToArray();
    }

    public override bool CheckPrerequisites(Empire instigator, Empire debtor, Empire creditor, bool ignoreDiplomaticConditions = false, Term[] selection = null)
    {
        bool creditorCanReceive = false;
        Technology.State debtorState = debtor.DepartmentOfScience.GetTechnologyState(TechnologyExchanged);
        Technology.State creditorState = creditor.DepartmentOfScience.GetTechnologyState(TechnologyExchanged);
        // The giver must have fully researched the technology; merely unlocked or in progress is
        // not enough.
        if (debtorState != Technology.State.Researched)
        {
            return false;
        }
        // The receiver must not already own the technology: it has to be available, queued or in
        // progress for them.
        creditorCanReceive = (creditorState == Technology.State.Available || creditorState == Technology.State.Queued || creditorState == Technology.State.InProgress);
        return creditorCanReceive && base.CheckPrerequisites(instigator, debtor, creditor, ignoreDiplomaticConditions, null);
    }

    public override bool IsStillValid(Empire instigator, Empire debtor, Empire creditor)
    {
        // Only the base conditions are checked again here, so the research states are not part of
        // this test.
        return base.CheckPrerequisites(instigator, debtor, creditor, false, null);
    }

    public override void Decode(string parameters)
    {
        base.Decode(parameters);
        if (!string.IsNullOrEmpty(parameters))
        {
            ITechnologyElementDatatable techTableService = _Datatables.GetDatatable<ITechnologyElementDatatable>();
            Diagnostics.Assert(null != techTableService);
            // The string is taken as a technology name and looked up in the datatable; an empty
            // string leaves the current technology unchanged.
            this.TechnologyExchanged = ((IDatatable<Technology>)techTableService).GetValue(parameters);
            Diagnostics.Assert(null != TechnologyExchanged, "Techno.Name : " + parameters + " doesn't found in the technology datatable");
        }
    }

    public override void Decode(params object[] parameters)
    {
        base.Decode(parameters);
        if (parameters != null)
        {
            // Only the first parameter is used, as a technology name; any extra parameters are
            // ignored with a warning.
            Diagnostics.Assert(parameters[0] is string);
            string d0 = parameters[0] as string;

            ITechnologyElementDatatable techTableService = _Datatables.GetDatatable<ITechnologyElementDatatable>();
            Diagnostics.Assert(null != techTableService);
            this.TechnologyExchanged = ((IDatatable<Technology>)techTableService).GetValue(d0);

            if (1 < parameters.Length)
            {
                Diagnostics.LogWarning("[TechnologyTerm] Decode: ignoring exceeding parameters...");
            }
        }
        else
        {
            Diagnostics.LogError("[TechnologyTerm] Decode: invalid null parameters.");
            this.TechnologyExchanged = null;
        }
    }

    public override string Encode()
    {
        // Writes the technology name, the same key the `Decode` overloads look up.
        return string.Format("{0}", TechnologyExchanged.Name);
    }

    public override bool Equals(Term other)
    {
        bool isEqual = base.Equals(other);

        TechnologyTerm techTerm = other as TechnologyTerm;
        if (techTerm == null) return false;

        // Technologies are compared by reference, which relies on both terms getting their object
        // from the same datatable.
        isEqual &= this.TechnologyExchanged == techTerm.TechnologyExchanged;

        return isEqual;
    }

    public override float GetPriceFor(Empire referenceEmpire)
    {
        // An empire without this AI type prices the term at zero.
        AI_Empire empire = referenceEmpire.EmpireAI as AI_Empire;
        if (empire == null)
            return 0.0f;

        float maxValue = 0.0f;
        Technology technologyMaxCost = empire.ScienceLayer.GetMostExpensiveAvailableTechnology();
        if (technologyMaxCost != null)
            maxValue = Mathf.Clamp(TechnologyExchanged.Cost / technologyMaxCost.Cost, 0f, 1f);

        return ComputePrice(maxValue, referenceEmpire);
    }

    protected override void InitializeValuesFromTemplate(Term template)
    {
        base.InitializeValuesFromTemplate(template);
        TechnologyTerm techTemplate = template as TechnologyTerm;
        if(techTemplate == null)
        {
            Diagnostics.LogWarning("[StarSystemTerm] InitializeValuesFromTemplate : template is not techno term");
            return;
        }
        // Only `TechnologyCostRatioCoef` is copied from the template.
        TechnologyCostRatioCoef = techTemplate.TechnologyCostRatioCoef;
    }

    protected override void OnExecute(DepartmentOfForeignAffairs.Contract contract)
    {
        Diagnostics.Assert(null != contract);

        // `Contractors[1]` is the receiver, and the technology is unlocked for it by name.
        Empire empire = this.Contractors[1];
        Diagnostics.Assert(null != empire);
        empire.DepartmentOfScience.DirectUnlockTechnology(TechnologyExchanged.Name);

        Player player = _Services.GetService<ISessionService>().LocalPlayer;
        // The counters change only when the local player's empire is part of the deal: received
        // for the receiver, given for the giver.
        if (player.Empire == empire)
        {
            player.Empire.NumberOfTechReceived += 1;
        }
        if (player.Empire == this.Contractors[0])
        {
            player.Empire.NumberOfTechGiven += 1;
        }
    }
    private float GetMaxY(ReadOnlyCollection<Technology> technologies)
    {
        // Returns the largest `Y` among the technologies, or 0 for an empty collection or when no
        // `Y` is above 0.
        float maxY = 0.0f;
        foreach (Technology technology in technologies)
        {
            if (maxY < technology.Y)
            {
                maxY = technology.Y;
            }
        }
        return maxY;
    }


}
