/*
 * Defines a ship design template read from XML: a hull, a fleet weight, tags and repartitions that
 * split a ship's weight capacity among modules. For a RepartitionTemplate, ComputeOverallWeight
 * first sums the positive weights of entries whose modules the empire has unlocked.
 * PopulateShipDesign or PopulateShipDesign_Xp1 then places the forced entries (negative weights,
 * one module per unit), refreshes the ship, and gives each positive entry a share of the remaining
 * capacity in proportion to its weight. Entries pick modules by name, by family and category, or
 * by family alone. The Xp1 path also filters weapons by range class and special modules by
 * specialization.
 */
using Cyrotor;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
public class ShipDesignTemplate : IDatatableElement
{
    public ShipDesignTemplate()
    {
        this.Tags = new Tags();
    }
    [XmlIgnore]
    public Hull Hull
    {
        get
        {
            // On first access the hull is looked up by HullName and cached. The setter replaces
            // the cached hull, and a later change to HullName does not reload it.
            if (this.hull == null)
            {
                HullDatatable datatable = _Datatables.GetDatatable<HullDatatable>();
                this.hull = datatable.GetValue(this.HullName);
            }
            return this.hull;
        }
        set
        {
            this.hull = value;
        }
    }
    [XmlIgnore]
    public StaticString Name { get; set; }
    [XmlIgnore]
    public StaticString HullName { get; set; }
    [XmlAttribute]
    public string ShipDesignName { get; set; }
    [XmlElement("Repartition")]
    public List<ShipDesignTemplate.RepartitionTemplate> Repartitions { get; set; }
    [XmlAttribute]
    public float FleetWeight { get; set; }
    [XmlAttribute("Hull")]
    public string XmlSerializableHullName
    {
        get
        {
            return this.HullName;
        }
        set
        {
            this.HullName = value;
        }
    }
    [XmlAttribute("Name")]
    public string XmlSerializableName
    {
        get
        {
            return this.Name;
        }
        set
        {
            this.Name = value;
        }
    }
    [XmlIgnore]
    public Tags Tags { get; private set; }
    [XmlAttribute("Tags")]
    public string XmlSerializableTags
    {
        get
        {
            return this.Tags.ToString();
        }
        set
        {
            // The attribute holds tags separated by ';'.
            this.Tags = new Tags(value, ';');
        }
    }
    private Hull hull;
    public class RepartitionTemplate
    {
        public RepartitionTemplate()
        {
            this.alreadyUsedCategory = new List<StaticString>();
            this.currentIndexPerFamily = new Dictionary<StaticString, int>();
            // ComputeOverallWeight and the family-only lookup both read this module datatable.
            this.moduleDatatable = _Datatables.GetDatatable<ModuleDatatable>();
            this.ModuleRepartitions = new List<ShipDesignTemplate.ModuleRepartition>();
        }
        [XmlIgnore]
        public StaticString RepartitionName { get; set; }
        [XmlElement("ModuleRepartition")]
        public List<ShipDesignTemplate.ModuleRepartition> ModuleRepartitions { get; set; }
        public AIParametersDatatableElement AIParameters { get; set; }
        /// <summary>
        /// When set, family-only entries on the Xp1 path choose their category from these summaries
        /// instead of applying the entry's own range and specialization filters.
        /// </summary>
        public List<AILayer_ShipDesign_Xp1.ModuleRepartitionSummary> ModuleRepartitionSummaries { get; set; }
        /// <summary>
        /// Set by ComputeOverallWeight; the populate methods start their remaining weight from it,
        /// so it must be computed first.
        /// </summary>
        [XmlIgnore]
        public float OverallWeight { get; set; }
        /// <summary>
        /// Grows by the magnitude of each negative weight, which counts the modules the entries
        /// force onto the ship.
        /// </summary>
        [XmlIgnore]
        public float UniqueModulesCount { get; set; }
        [XmlAttribute("Name")]
        public string XmlSerializableRepartitionName
        {
            get
            {
                return this.RepartitionName;
            }
            set
            {
                this.RepartitionName = value;
            }
        }
        /// <summary>
        /// Used by family-only entries on the non-Xp1 path; the categories of each family are
        /// ordered by ascending float key, and successive entries of one family take the next
        /// category in that order.
        /// </summary>
        [XmlIgnore]
        public Dictionary<StaticString, SortedList<float, StaticString>> SortedCategoriesByFamily { get; set; }
        public void ComputeOverallWeight(Empire empire)
        {
            // Example: weights 3, 2 and -2, where the module for the 2 is locked, give
            // OverallWeight 3 and add 2 to UniqueModulesCount.
            this.OverallWeight = 0f;
            List<Module> modules = new List<Module>();
            modules.AddRange(this.moduleDatatable.GetValues());
            for (int i = 0; i < this.ModuleRepartitions.Count; i++)
            {
                if (this.ModuleRepartitions[i].Weight > 0f)
                {
                    // An entry that sets no name, family or category is added to the sum without
                    // any unlock check.
                    if (!string.IsNullOrEmpty(this.ModuleRepartitions[i].ModuleName) || !string.IsNullOrEmpty(this.ModuleRepartitions[i].ModuleFamily) || !string.IsNullOrEmpty(this.ModuleRepartitions[i].ModuleCategory))
                    {
                        // The match follows the candidate rules. A name takes precedence over a
                        // family, a family may be narrowed by category, and a category alone is
                        // used only when neither is set. In every case the module must also be
                        // unlocked by the empire's DepartmentOfScience.
                        int unlockedModuleIndex = modules.FindIndex(delegate (Module item)
                        {
                            if (!string.IsNullOrEmpty(this.ModuleRepartitions[i].ModuleName))
                            {
                                return this.ModuleRepartitions[i].ModuleName == item.Name && item.CheckUnlocked(empire.DepartmentOfScience);
                            }
                            if (!string.IsNullOrEmpty(this.ModuleRepartitions[i].ModuleFamily))
                            {
                                if (!string.IsNullOrEmpty(this.ModuleRepartitions[i].ModuleCategory))
                                {
                                    return this.ModuleRepartitions[i].ModuleFamily == item.ModuleFamily && this.ModuleRepartitions[i].ModuleCategory == item.Category && item.CheckUnlocked(empire.DepartmentOfScience);
                                }
                                return this.ModuleRepartitions[i].ModuleFamily == item.ModuleFamily && item.CheckUnlocked(empire.DepartmentOfScience);
                            }
                            else
                            {
                                return !string.IsNullOrEmpty(this.ModuleRepartitions[i].ModuleCategory) && this.ModuleRepartitions[i].ModuleCategory == item.Category && item.CheckUnlocked(empire.DepartmentOfScience);
                            }
                        });
                        // An entry with nothing unlocked is left out of the sum, so its share goes
                        // to the other entries.
                        if (unlockedModuleIndex < 0)
                        {
                            continue;
                        }
                    }
                    this.OverallWeight += this.ModuleRepartitions[i].Weight;
                }
                else if (this.ModuleRepartitions[i].Weight < 0f)
                {
                    // Subtracting a negative weight adds its magnitude.
                    this.UniqueModulesCount -= this.ModuleRepartitions[i].Weight;
                }
            }
        }
        public void PopulateShipDesign(Empire owner, ShipDesign shipDesign, Ship ship, List<Module> availableModules)
        {
            // Resetting the per-family cursor makes each population start from the first sorted
            // category.
            this.currentIndexPerFamily.Clear();
            float remainingOverallWeight = this.OverallWeight;
            for (int i = 0; i < this.ModuleRepartitions.Count; i++)
            {
                // Forced entries go first, so the weight they use is already on the ship when the
                // shares of the positive entries are worked out.
                if (this.ModuleRepartitions[i].Weight < 0f)
                {
                    this.GenerateModuleRepartitions(owner, shipDesign, ship, this.ModuleRepartitions[i], availableModules, ref remainingOverallWeight);
                }
            }
            // The refresh updates the Weight and MaxWeight properties that the positive entries
            // read.
            ship.RefreshProperties(true);
            for (int j = 0; j < this.ModuleRepartitions.Count; j++)
            {
                if (this.ModuleRepartitions[j].Weight > 0f)
                {
                    this.GenerateModuleRepartitions(owner, shipDesign, ship, this.ModuleRepartitions[j], availableModules, ref remainingOverallWeight);
                }
            }
            this.currentIndexPerFamily.Clear();
        }
        /// <summary>
        /// Builds the candidate list for one entry and sorts it by descending Priority. It then
        /// adds modules until a positive entry's share of free capacity is used, or one module per
        /// unit for a negative entry. remainingOverallWeight is reduced by a positive entry's
        /// weight only when candidates were found.
        /// </summary>
        private void GenerateModuleRepartitions(Empire owner, ShipDesign shipDesign, Ship ship, ShipDesignTemplate.ModuleRepartition moduleRepartition, List<Module> availableModules, ref float remainingOverallWeight)
        {
            List<Module> candidates = new List<Module>();
            if (!string.IsNullOrEmpty(moduleRepartition.ModuleName))
            {
                // A named entry yields at most one candidate, and only if that module is in
                // availableModules.
                Module module = availableModules.Find((Module item) => item.Name == moduleRepartition.ModuleName);
                if (module != null)
                {
                    candidates.Add(module);
                }
            }
            else if (!string.IsNullOrEmpty(moduleRepartition.ModuleFamily))
            {
                candidates.AddRange(this.moduleDatatable.GetValues());
                if (!string.IsNullOrEmpty(moduleRepartition.ModuleCategory))
                {
                    candidates = availableModules.FindAll((Module item) => item.Category == moduleRepartition.ModuleCategory && item.ModuleFamily == moduleRepartition.ModuleFamily);
                }
                else
                {
                    candidates = availableModules.FindAll((Module item) => item.ModuleFamily == moduleRepartition.ModuleFamily);
                    SortedList<float, StaticString> sortedCategories;
                    // Walks the family's sorted categories from this family's cursor and keeps the
                    // first category that has candidates, moving the cursor past it. Example:
                    // categories A, B and C, with candidates only in B and C, give B to the first
                    // entry of the family and C to the second. A third entry finds the cursor past
                    // the end and keeps the whole family.
                    if (this.SortedCategoriesByFamily != null && this.SortedCategoriesByFamily.TryGetValue(moduleRepartition.ModuleFamily, out sortedCategories))
                    {
                        if (!this.currentIndexPerFamily.ContainsKey(moduleRepartition.ModuleFamily))
                        {
                            this.currentIndexPerFamily.Add(moduleRepartition.ModuleFamily, 0);
                        }
                        while (this.currentIndexPerFamily[moduleRepartition.ModuleFamily] < sortedCategories.Count)
                        {
                            if (candidates.Exists((Module item) => item.Category == sortedCategories.Values[this.currentIndexPerFamily[moduleRepartition.ModuleFamily]]))
                            {
                                candidates = candidates.FindAll((Module item) => item.Category == sortedCategories.Values[this.currentIndexPerFamily[moduleRepartition.ModuleFamily]]);
                                this.currentIndexPerFamily[moduleRepartition.ModuleFamily]++;
                                break;
                            }
                            this.currentIndexPerFamily[moduleRepartition.ModuleFamily]++;
                        }
                    }
                }
            }
            if (candidates.Count > 0)
            {
                // The descending sort makes the loops below try the highest-priority module first.
                candidates.Sort((Module left, Module right) => -1 * left.Priority.CompareTo(right.Priority));
                SimulationObject transmitter = null;
                if (ship != null)
                {
                    transmitter = ship.SimulationObject;
                }
                if (moduleRepartition.Weight > 0f)
                {
                    SimulationObjectProperty maxWeightProperty = ship.SimulationObject.GetProperty(SimulationObjectProperties.MaxWeight);
                    SimulationObjectProperty weightProperty = ship.SimulationObject.GetProperty(SimulationObjectProperties.Weight);
                    // Example: OverallWeight 10, entry weight 2, remaining weight 10 and a ship
                    // 40% full give a budget of 2 / 10 * (1 - 0.4) = 0.12 of max weight. The next
                    // positive entry then divides by 8 and starts from the new fill ratio.
                    float initialFillRatio = weightProperty.Value / maxWeightProperty.Value;
                    float fillBudget = moduleRepartition.Weight / remainingOverallWeight * (1f - initialFillRatio);
                    int moduleIndex = 0;
                    float currentFillRatio = initialFillRatio;
                    // The same module is added repeatedly while the fill it gains stays within
                    // budget. When an addition overshoots, that module is removed and the next,
                    // lower-priority candidate is tried. A failed AddModule or unmet prerequisites
                    // also moves on to the next candidate.
                    while (moduleIndex < candidates.Count && currentFillRatio - initialFillRatio <= fillBudget)
                    {
                        if (candidates[moduleIndex].CheckPrerequisites(owner, transmitter))
                        {
                            if (shipDesign.AddModule(ship, candidates[moduleIndex]))
                            {
                                currentFillRatio = weightProperty.Value / maxWeightProperty.Value;
                                if (currentFillRatio - initialFillRatio > fillBudget)
                                {
                                    shipDesign.RemoveModule(ship, candidates[moduleIndex].Name, 1);
                                    moduleIndex++;
                                }
                            }
                            else
                            {
                                moduleIndex++;
                            }
                        }
                        else
                        {
                            moduleIndex++;
                        }
                    }
                    remainingOverallWeight -= moduleRepartition.Weight;
                    return;
                }
                if (moduleRepartition.Weight < 0f)
                {
                    // Each forced unit adds the first candidate that meets its prerequisites, so a
                    // weight of -3 adds that module three times. Each unit counts whether or not
                    // AddModule succeeds. A candidate that fails its prerequisites is skipped for
                    // the remaining units.
                    float forcedRemaining = moduleRepartition.Weight;
                    int moduleIndex = 0;
                    while (forcedRemaining < 0f && moduleIndex < candidates.Count)
                    {
                        if (candidates[moduleIndex].CheckPrerequisites(owner, transmitter))
                        {
                            forcedRemaining += 1f;
                            shipDesign.AddModule(ship, candidates[moduleIndex]);
                        }
                        else
                        {
                            moduleIndex++;
                        }
                    }
                }
            }
        }
        public void PopulateShipDesign_Xp1(Empire owner, ShipDesign shipDesign, Ship ship, List<Module> availableModules)
        {
            // Category reuse is tracked only within one population.
            this.alreadyUsedCategory.Clear();
            float remainingOverallWeight = this.OverallWeight;
            for (int i = 0; i < this.ModuleRepartitions.Count; i++)
            {
                if (this.ModuleRepartitions[i].Weight < 0f)
                {
                    this.GenerateModuleRepartitions_Xp1(owner, shipDesign, ship, this.ModuleRepartitions[i], availableModules, ref remainingOverallWeight);
                }
            }
            ship.RefreshProperties(true);
            for (int j = 0; j < this.ModuleRepartitions.Count; j++)
            {
                if (this.ModuleRepartitions[j].Weight > 0f)
                {
                    this.GenerateModuleRepartitions_Xp1(owner, shipDesign, ship, this.ModuleRepartitions[j], availableModules, ref remainingOverallWeight);
                }
            }
            this.alreadyUsedCategory.Clear();
        }
        /// <summary>
        /// Follows the same flow as GenerateModuleRepartitions but adds range and specialization
        /// filters and a weapon range lock. Once a weapon is placed, weapons of the same weapon
        /// class with another range class are dropped from both the candidates and the caller's
        /// availableModules. That removal affects every later entry and later call that uses the
        /// same list.
        /// </summary>
        private void GenerateModuleRepartitions_Xp1(Empire owner, ShipDesign shipDesign, Ship ship, ShipDesignTemplate.ModuleRepartition moduleRepartition, List<Module> availableModules, ref float remainingOverallWeight)
        {
            List<Module> candidates = new List<Module>();
            if (!string.IsNullOrEmpty(moduleRepartition.ModuleName))
            {
                Module module = availableModules.Find((Module match) => match.Name == moduleRepartition.ModuleName);
                // A named weapon fixes the range for its weapon class before anything is placed.
                this.ClearOtherRange(availableModules, module);
                candidates.Add(module);
            }
            else if (!string.IsNullOrEmpty(moduleRepartition.ModuleFamily))
            {
                if (!string.IsNullOrEmpty(moduleRepartition.ModuleCategory))
                {
                    candidates = availableModules.FindAll((Module match) => match.Category == moduleRepartition.ModuleCategory && match.ModuleFamily == moduleRepartition.ModuleFamily);
                    // RemoveByRange keeps only weapon modules of that range class, and
                    // RemoveBySpecialization keeps only special modules of that specialization, so
                    // either filter also removes every module of the other kind.
                    if (!string.IsNullOrEmpty(moduleRepartition.ModuleRange))
                    {
                        this.RemoveByRange(moduleRepartition.ModuleRange, candidates);
                    }
                    if (!string.IsNullOrEmpty(moduleRepartition.ModuleSpecialization))
                    {
                        this.RemoveBySpecialization(moduleRepartition.ModuleSpecialization, candidates);
                    }
                }
                else
                {
                    candidates = availableModules.FindAll((Module match) => match.ModuleFamily == moduleRepartition.ModuleFamily);
                    if (this.ModuleRepartitionSummaries != null)
                    {
                        // Matching summaries are tried best Scoring first. FindCategory runs once
                        // refusing categories already placed and once allowing them. If both runs
                        // fail, the entry places no module and its weight stays in the remaining
                        // total.
                        List<AILayer_ShipDesign_Xp1.ModuleRepartitionSummary> matchingSummaries = this.ModuleRepartitionSummaries.FindAll((AILayer_ShipDesign_Xp1.ModuleRepartitionSummary match) => match.Match(moduleRepartition));
                        matchingSummaries.Sort((AILayer_ShipDesign_Xp1.ModuleRepartitionSummary left, AILayer_ShipDesign_Xp1.ModuleRepartitionSummary right) => -1 * left.Scoring.CompareTo(right.Scoring));
                        bool categoryFound = this.FindCategory(candidates, matchingSummaries, false);
                        if (!categoryFound)
                        {
                            categoryFound = this.FindCategory(candidates, matchingSummaries, true);
                            if (!categoryFound)
                            {
                                candidates.Clear();
                            }
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(moduleRepartition.ModuleRange))
                        {
                            this.RemoveByRange(moduleRepartition.ModuleRange, candidates);
                        }
                        if (!string.IsNullOrEmpty(moduleRepartition.ModuleSpecialization))
                        {
                            this.RemoveBySpecialization(moduleRepartition.ModuleSpecialization, candidates);
                        }
                    }
                }
            }
            if (candidates.Count > 0)
            {
                candidates.Sort((Module left, Module right) => -1 * left.Priority.CompareTo(right.Priority));
                SimulationObject transmitter = null;
                if (ship != null)
                {
                    transmitter = ship.SimulationObject;
                }
                // moduleRecorded makes the range lock and the category record happen once while
                // the same candidate is being added. It is reset each time the loop moves to
                // another candidate.
                bool moduleRecorded = false;
                if (moduleRepartition.Weight > 0f)
                {
                    SimulationObjectProperty maxWeightProperty = ship.SimulationObject.GetProperty(SimulationObjectProperties.MaxWeight);
                    SimulationObjectProperty weightProperty = ship.SimulationObject.GetProperty(SimulationObjectProperties.Weight);
                    float initialFillRatio = weightProperty.Value / maxWeightProperty.Value;
                    float fillBudget = moduleRepartition.Weight / remainingOverallWeight * (1f - initialFillRatio);
                    int moduleIndex = 0;
                    float currentFillRatio = initialFillRatio;
                    while (moduleIndex < candidates.Count && currentFillRatio - initialFillRatio <= fillBudget)
                    {
                        if (candidates[moduleIndex].CheckPrerequisites(owner, transmitter))
                        {
                            if (shipDesign.AddModule(ship, candidates[moduleIndex]))
                            {
                                currentFillRatio = weightProperty.Value / maxWeightProperty.Value;
                                if (currentFillRatio - initialFillRatio > fillBudget)
                                {
                                    shipDesign.RemoveModule(ship, candidates[moduleIndex].Name, 1);
                                    moduleIndex++;
                                    moduleRecorded = false;
                                }
                                else if (!moduleRecorded)
                                {
                                    this.ClearOtherRange(availableModules, candidates[moduleIndex]);
                                    this.ClearOtherRange(candidates, candidates[moduleIndex]);
                                    if (!this.alreadyUsedCategory.Contains(candidates[moduleIndex].Category))
                                    {
                                        this.alreadyUsedCategory.Add(candidates[moduleIndex].Category);
                                    }
                                    moduleRecorded = true;
                                }
                            }
                            else
                            {
                                moduleIndex++;
                                moduleRecorded = false;
                            }
                        }
                        else
                        {
                            moduleIndex++;
                            moduleRecorded = false;
                        }
                    }
                    remainingOverallWeight -= moduleRepartition.Weight;
                    return;
                }
                if (moduleRepartition.Weight < 0f)
                {
                    float forcedRemaining = moduleRepartition.Weight;
                    int moduleIndex = 0;
                    while (forcedRemaining < 0f && moduleIndex < candidates.Count)
                    {
                        if (candidates[moduleIndex].CheckPrerequisites(owner, transmitter))
                        {
                            forcedRemaining += 1f;
                            // A unit is counted even when AddModule fails, but the range lock and
                            // the category record apply only after a successful add.
                            if (shipDesign.AddModule(ship, candidates[moduleIndex]) && !moduleRecorded)
                            {
                                this.ClearOtherRange(availableModules, candidates[moduleIndex]);
                                this.ClearOtherRange(candidates, candidates[moduleIndex]);
                                if (!this.alreadyUsedCategory.Contains(candidates[moduleIndex].Category))
                                {
                                    this.alreadyUsedCategory.Add(candidates[moduleIndex].Category);
                                }
                                moduleRecorded = true;
                            }
                        }
                        else
                        {
                            moduleIndex++;
                            moduleRecorded = false;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Narrows modules in place to the category of the first summary present in the list,
        /// applies that summary's range and specialization filters, and returns true. The filters
        /// may still leave the list empty. With canDuplicate false, categories in
        /// alreadyUsedCategory are skipped. On false the list is left unchanged.
        /// </summary>
        private bool FindCategory(List<Module> modules, List<AILayer_ShipDesign_Xp1.ModuleRepartitionSummary> summaries, bool canDuplicate = true)
        {
            bool result = false;
            for (int i = 0; i < summaries.Count; i++)
            {
                if ((canDuplicate || (!this.alreadyUsedCategory.Contains(summaries[i].ModuleCategory) && modules.Exists((Module match) => match.Category == summaries[i].ModuleCategory))) && modules.Exists((Module match) => match.Category == summaries[i].ModuleCategory))
                {
                    modules.RemoveAll((Module match) => match.Category != summaries[i].ModuleCategory);
                    if (!string.IsNullOrEmpty(summaries[i].ModuleRange))
                    {
                        this.RemoveByRange(summaries[i].ModuleRange, modules);
                    }
                    if (!string.IsNullOrEmpty(summaries[i].ModuleSpecialization))
                    {
                        this.RemoveBySpecialization(summaries[i].ModuleSpecialization, modules);
                    }
                    result = true;
                    break;
                }
            }
            return result;
        }
        private void RemoveByRange(StaticString rangeClass, List<Module> modules)
        {
            modules.RemoveAll(delegate (Module match)
            {
                if (match is WeaponModule)
                {
                    WeaponModule weaponModule = match as WeaponModule;
                    return weaponModule.Simulation.RangeClass != rangeClass;
                }
                return true;
            });
        }
        private void RemoveBySpecialization(StaticString specialization, List<Module> modules)
        {
            modules.RemoveAll(delegate (Module match)
            {
                if (match is SpecialModule)
                {
                    SpecialModule specialModule = match as SpecialModule;
                    return (StaticString)specialModule.Specialization != specialization;
                }
                return true;
            });
        }
        private void ClearOtherRange(List<Module> availableModules, Module module)
        {
            // Only a weapon module triggers removal, and only weapons of the same weapon class
            // with a different range class are removed. The given module and weapons of its range
            // class stay.
            if (module is WeaponModule)
            {
                WeaponModule weaponModule = module as WeaponModule;
                StaticString rangeToKeep = weaponModule.Simulation.RangeClass;
                StaticString weaponClass = weaponModule.Simulation.WeaponClass;
                availableModules.RemoveAll(delegate (Module match)
                {
                    if (match is WeaponModule)
                    {
                        WeaponModule weaponModule2 = match as WeaponModule;
                        return weaponModule2.Simulation.WeaponClass == weaponClass && weaponModule2.Simulation.RangeClass != rangeToKeep;
                    }
                    return false;
                });
            }
        }
        protected ModuleDatatable moduleDatatable;
        /// <summary>
        /// Cursor into SortedCategoriesByFamily for each family, meaningful only during one
        /// PopulateShipDesign call.
        /// </summary>
        protected Dictionary<StaticString, int> currentIndexPerFamily;
        /// <summary>
        /// Categories placed during one PopulateShipDesign_Xp1 call, read by FindCategory to prefer
        /// unused categories.
        /// </summary>
        private List<StaticString> alreadyUsedCategory;
    }
    /// <summary>
    /// One entry of a repartition. A positive Weight is a share of free capacity, a negative Weight
    /// is a count of modules to force, and zero is skipped by both passes. The target is
    /// ModuleName, or else ModuleFamily with an optional ModuleCategory. ModuleRange and
    /// ModuleSpecialization are read only on the Xp1 path.
    /// </summary>
    public class ModuleRepartition
    {
        public ModuleRepartition()
        {
        }
        public ModuleRepartition(StaticString moduleName)
        {
            this.ModuleName = moduleName;
        }
        public ModuleRepartition(StaticString moduleFamily, StaticString moduleCategory)
        {
            this.ModuleFamily = moduleFamily;
            this.ModuleCategory = moduleCategory;
        }
        [XmlIgnore]
        public StaticString ModuleFamily { get; set; }
        [XmlIgnore]
        public StaticString ModuleCategory { get; set; }
        [XmlIgnore]
        public StaticString ModuleName { get; set; }
        [XmlIgnore]
        public StaticString ModuleRange { get; set; }
        [XmlIgnore]
        public StaticString ModuleSpecialization { get; set; }
        [XmlAttribute]
        public float Weight { get; set; }
        /// <summary>
        /// Each XmlSerializable property maps a StaticString to a string XML attribute of the same
        /// name.
        /// </summary>
        [XmlAttribute("ModuleFamily")]
        public string XmlSerializableModuleFamily
        {
            get
            {
                return this.ModuleFamily;
            }
            set
            {
                this.ModuleFamily = value;
            }
        }
        [XmlAttribute("ModuleCategory")]
        public string XmlSerializableModuleCategory
        {
            get
            {
                return this.ModuleCategory;
            }
            set
            {
                this.ModuleCategory = value;
            }
        }
        [XmlAttribute("ModuleName")]
        public string XmlSerializableModuleName
        {
            get
            {
                return this.ModuleName;
            }
            set
            {
                this.ModuleName = value;
            }
        }
        [XmlAttribute("ModuleRange")]
        public string XmlSerializableModuleRange
        {
            get
            {
                return this.ModuleRange;
            }
            set
            {
                this.ModuleRange = value;
            }
        }
        [XmlAttribute("ModuleSpecialization")]
        public string XmlSerializableModuleSpecialization
        {
            get
            {
                return this.ModuleSpecialization;
            }
            set
            {
                this.ModuleSpecialization = value;
            }
        }
    }
}
