/*
 * Defines a diplomatic term that hands one star system from one empire to another. The term names
 * its system only by an index into the galaxy's star system array, and `Encode` and `Decode` carry
 * that index as text. `BuildPossibleTermsFor` makes one clone per system the offering empire could
 * give. `CheckPrerequisites` filters those options against ownership and against resource terms in
 * the same selection. `GetPriceFor` scores the system against the reference empire's best system,
 * using weights read from the shared term template. `OnExecute` moves ownership, detaching the
 * system from the first contractor before attaching it to the second.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

public class StarSystemTerm : Term
{
    #region Constructors -----------------------------------
    public StarSystemTerm()
    {
        // Only the parameterless constructor sets the category; the two-empire constructor leaves
        // it to the base.
        Category = "System";
        Duration = 1;
    }

    public StarSystemTerm(Empire local, Empire remote)
        : base(local, remote)
    {
        Duration = 1;
    }
    #endregion

    #region Properties -------------------------------------

    [XmlIgnore]
    public override string LocalizedName
    {
        get
        {
            IGameService gameService = _Services.GetService<IGameService>();
            if (gameService != null)
            {
                // Any index outside the galaxy's array gives an empty name instead of throwing,
                // including the -1 set by a failed `Decode`.
                if (0 <= this.StarSystemIndex && this.StarSystemIndex < gameService.Game.Galaxy.StarSystems.Length)
                {
                    return gameService.Game.Galaxy.StarSystems[this.StarSystemIndex].LocalizedName;
                }
            }
            return string.Empty;
        }
    }

    [XmlAttribute]
    public float FIDSFactor { get; set; }

    [XmlAttribute]
    public float MoonsFactor { get; set; }

    [XmlAttribute]
    public float ResourcesFactor { get; set; }

    public int StarSystemIndex { get; private set; }
    #endregion

    public override Term[] BuildPossibleTermsFor(Empire empire, Empire other)
    {
        Diagnostics.Assert(null != empire);
        List<Term> terms = new List<Term>();
        // Terms are offered only when the empire owns at least two systems, so the home system,
        // which is skipped below, is never the only one. For example, an empire with a home system
        // and one colony gets a single term.
        if (1 < empire.DepartmentOfTheInterior.StarSystems.Count)
        {
            foreach (StarSystem current in empire.DepartmentOfTheInterior.StarSystems)
            {
                // Skip home system
                if (current == empire.HomeSystem) continue;

                // Create a new term
                StarSystemTerm starSystemTerm = this.Clone() as StarSystemTerm;
                starSystemTerm.StarSystemIndex = current.Index;
                terms.Add(starSystemTerm);
            }
        }
        return terms.ToArray();
    }

    public override bool CheckPrerequisites(Empire instigator, Empire debtor, Empire creditor, bool ignoreDiplomaticConditions = false, Term[] selection = null)
    {
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);
        StarSystem starSystem = gameService.Game.Galaxy.StarSystems[this.StarSystemIndex];
        bool ownedBySpecifiedDebtor = (starSystem.Empire == debtor);

        // This stays true unless a resource term in the same selection depends on a colonized
        // planet of this system.
        bool canRemove = true;

        // we check the planets owned by resources
        if (selection != null && selection.Length > 0)
        {
            for (int i = 0; i < selection.Length; i++)
            {
                if (selection[i] is ResourceTerm)
                {
                    /* #NOTE ----------------------------------------------------------------------------------------
                     * Here we want to check if the resource related deposits are still in the asked planet.
                     * ----------------------------------------------------------------------------------------------- */

                    ResourceTerm resourceTerm = selection[i] as ResourceTerm;
                    if (null != resourceTerm && resourceTerm.ResourceLended != null && debtor.DepartmentOfCommerce.CurrentResources.ContainsKey(resourceTerm.ResourceLended))
                    {
                        var resourceInfo = debtor.DepartmentOfCommerce.CurrentResources[resourceTerm.ResourceLended];
                        if (resourceInfo != null)
                        {
                            // Every planet is checked; a single colonized planet whose deposit
                            // backs the lent resource blocks the transfer. Giving the system away
                            // would take that deposit out of the resource deal.
                            for (int j = 0; j < starSystem.Planets.Length; j++)
                            {
                                if (starSystem.Planets[j].IsColonized && resourceInfo.Deposits.Contains(starSystem.Planets[j]))
                                {
                                    canRemove = false;
                                }
                            }
                        }
                    }
                }
            }
        }

        // The base check gets a null selection, so the resource-deposit test above is the only
        // place the selection is used.
        return ownedBySpecifiedDebtor
            && base.CheckPrerequisites(instigator, debtor, creditor, ignoreDiplomaticConditions, null)
            && canRemove;
    }

    public override bool IsStillValid(Empire instigator, Empire debtor, Empire creditor)
    {
        // Only the base conditions are checked again here, so current ownership of the system is
        // not part of this test.
        return base.CheckPrerequisites(instigator, debtor, creditor, false);
    }

    public override void Decode(params object[] parameters)
    {
        // Decodes the base data.
        base.Decode(parameters);
        if (parameters != null)
        {
            // The first parameter must be a string holding the decimal index; `int.Parse` throws
            // if it is not numeric.
            Diagnostics.Assert(parameters[0] is string);

            // Get the system
            this.StarSystemIndex = int.Parse(parameters[0] as string);

            if (1 < parameters.Length)
            {
                Diagnostics.LogWarning("[StarSystemTerm] Decode: ignoring exceeding parameters...");
            }
        }
        else
        {
            Diagnostics.LogError("[StarSystemTerm] Decode: invalid null parameters.");
            // -1 is outside every valid range, so `LocalizedName` returns empty and `OnExecute`
            // does nothing for this term.
            this.StarSystemIndex = -1;
        }
    }

    // base pattern for parametrized terms
    public override void Decode(string parameters)
    {
        base.Decode(parameters);
        int result;
        // An empty or non-numeric string leaves the previous index in place rather than resetting
        // it.
        if (!string.IsNullOrEmpty(parameters))
        {
            if (int.TryParse(parameters, out result))
            {
                this.StarSystemIndex = result;
            }
        }
    }

    public override string Encode()
    {
        // Writes the index in the same decimal form that `Decode(string)` reads back.
        return string.Format("{0}", this.StarSystemIndex);
    }

    public override bool Equals(Term other)
    {
        // The base comparison is taken first and then ANDed with the index match, so both must
        // agree. A term of another type is unequal whatever the base result.
        bool isEqual = base.Equals(other);

        StarSystemTerm starSystemTerm = other as StarSystemTerm;
        if (starSystemTerm == null) return false;

        isEqual &= this.StarSystemIndex == starSystemTerm.StarSystemIndex;

        return isEqual;
    }

    public override float GetPriceFor(Empire referenceEmpire)
    {
        // An empire without this AI type prices the term at zero.
        AI_Master master = referenceEmpire.AI as AI_Master;
        if (master == null)
            return 0.0f;

        //  get price for the most valuable star system
        float maxValue = 0.0f;
        // The reference is the most valuable system the reference empire itself owns, not the
        // system being traded.
        ReadOnlyCollection<StarSystem> systems = referenceEmpire.DepartmentOfTheInterior.StarSystems;
        for (int i = 0; i < systems.Count; i++)
        {
            maxValue = Mathf.Max(maxValue, GetSystemPrice(referenceEmpire, systems[i].Index));
        }

        float normalizedValue = 0.0f;
        if (0.0f >= maxValue)
        {
            // If no owned system scores above zero, the ratio is set to positive infinity instead
            // of dividing by zero.
            normalizedValue = float.PositiveInfinity;
        }
        else
        {
            // For example, a best owned system worth 200 and a traded system worth 50 give 0.25,
            // which goes to `ComputePrice`.
            normalizedValue = GetSystemPrice(referenceEmpire, StarSystemIndex) / maxValue;
        }

        return ComputePrice(normalizedValue, referenceEmpire);
    }

    protected override void InitializeValuesFromTemplate(Term template)
    {
        base.InitializeValuesFromTemplate(template);
        StarSystemTerm starSystemTemplate = template as StarSystemTerm;
        if (starSystemTemplate == null)
        {
            Diagnostics.LogWarning("[StarSystemTerm] InitializeValuesFromTemplate : template is not system term");
            return;
        }
        FIDSFactor = starSystemTemplate.FIDSFactor;
        MoonsFactor = starSystemTemplate.MoonsFactor;
        ResourcesFactor = starSystemTemplate.ResourcesFactor;

    }

    protected override void OnExecute(DepartmentOfForeignAffairs.Contract contract)
    {
        // The constant is compared with `gameService.Ready`, so the assertion requires the game
        // service to be ready.
        const bool ThrowExceptions = true;

        Diagnostics.Assert(null != contract);

        // first contractor, the one that removed the star system
        Empire firstContractor = this.Contractors[0];
        Diagnostics.Assert(null != firstContractor);

        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);
        Diagnostics.Assert(ThrowExceptions == gameService.Ready);

        if (0 <= this.StarSystemIndex && this.StarSystemIndex < gameService.Game.Galaxy.StarSystems.Length)
        {
            StarSystem starSystem = gameService.Game.Galaxy.StarSystems[this.StarSystemIndex];
            // The transfer only happens if the giver still owns the system when the contract runs;
            // otherwise nothing changes.
            if (starSystem.Empire == firstContractor)
            {
                // Gives the star system to the second contractor.
                firstContractor.DepartmentOfTheInterior.UnbindStarSystem(starSystem);
                firstContractor.DepartmentOfTheInterior.OnStarSystemsCollectionChanged(starSystem, CollectionChangeAction.Remove);
                firstContractor.RefreshProperties();

                Empire secondContractor = this.Contractors[1];
                Diagnostics.Assert(null != secondContractor);
                secondContractor.DepartmentOfTheInterior.BindStarSystem(starSystem);
                secondContractor.DepartmentOfTheInterior.OnSystemExplored(starSystem);
                secondContractor.DepartmentOfTheInterior.OnStarSystemsCollectionChanged(starSystem, CollectionChangeAction.Add);
                secondContractor.RefreshProperties();
            }
        }
    }

    private float GetSystemPrice(Empire referenceEmpire, int systemIndex)
    {
        // Scores a system by combining system-level outputs, owned resources, per-planet outputs,
        // moons and available deposits. The weights come from the shared datatable template, not
        // from this instance's own factor properties.
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);

        StarSystem system = gameService.Game.Galaxy.StarSystems[systemIndex];
        Diagnostics.Assert(null != system);
        Diagnostics.Assert(null != system.SimulationObject);

        IDatatable<Term> importanceTable = _Datatables.GetDatatable<IDatatable<Term>>();
        Diagnostics.Assert(null != importanceTable);

        Term genericTerm = importanceTable.GetValue(Term.StarSystemTerm);
        Diagnostics.Assert(null != genericTerm);

        StarSystemTerm starSysteTerm = genericTerm as StarSystemTerm;

        Registry mainPropertiesSetsRegistry = gameService.GameInfo.Registry;
        // The registry value is a semicolon-separated list of property names, and each one is
        // summed as a main output.
        string mainPropertiesRefPath = "/View/Gui/Screens/SystemScreen/OutputProperties";
        string mainPropertiesRef = string.Empty;
        mainPropertiesRef = mainPropertiesSetsRegistry.GetValue(mainPropertiesRefPath);
        Diagnostics.Assert(!string.IsNullOrEmpty(mainPropertiesRef));

        string[] mainProperties = mainPropertiesRef.Split(';');
        float systemHoma = 0;
        for (int j = 0; j < mainProperties.Length; j++)
        {
            systemHoma += system.SimulationObject.GetPropertyValue(mainProperties[j], 0f);
        }

        // apply coef
        systemHoma *= starSysteTerm.FIDSFactor;

        // MAIN RESOURCES
        float resourcesWorth = 0;
        // Evaluate resources in system
        Dictionary<Resource, int> resources = system.Empire.DepartmentOfCommerce.GetResourcesFor(system);
        // Evaluate each resource
        foreach (KeyValuePair<Resource, int> item in resources)
        {
            resourcesWorth += item.Value;
        }

        // apply coef 
        systemHoma += resourcesWorth * starSysteTerm.ResourcesFactor;

        // SECONDARY RESOURCE (other that the standard minerais, silicium, credits, navalpower, influence)
        float secondaryStuffs = 0;
        // This accumulates over every planet: each main property's base value times that planet's
        // max population.
        float planetHoma = 0;
        for (int j = 0; j < system.Planets.Length; j++)
        {
            Planet planet = system.Planets[j];

            // apply coef
            for (int k = 0; k < mainProperties.Length; k++)
            {
                planetHoma += planet.SimulationObject.GetPropertyBaseValue(mainProperties[k], 0f) * planet.SimulationObject.GetPropertyValue("MaxPopulation", 0f);
            }

            // add moons
            if (planet.Moons != null)
            {
                // Each moon adds the moons factor once; planets with a null moon array add
                // nothing.
                secondaryStuffs += planet.Moons.Length * starSysteTerm.MoonsFactor;
            }

            // evaluate secondary resources
            if (planet.Resource != null)
            {
                // A deposit counts only if its resource is available to the reference empire,
                // which may not be the system's owner.
                if (planet.Resource.IsAvailable(referenceEmpire))
                {
                    // apply coef
                    secondaryStuffs += planet.GetPropertyValue("DepositSize") * starSysteTerm.ResourcesFactor;
                }
            }
        }

        // apply coef
        secondaryStuffs += planetHoma * starSysteTerm.FIDSFactor;

        // The system part and the planet part are added and halved. For example, 65 and 35 give
        // 50.
        float solde = (systemHoma + secondaryStuffs) / 2;
        return solde;
    }
}
