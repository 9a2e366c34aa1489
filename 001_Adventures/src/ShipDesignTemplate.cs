using Cyrotor;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
/// <summary>
/// Template that fills a hull with modules according to weighted repartitions.
/// </summary>
public class ShipDesignTemplate : IDatatableElement
{
    public ShipDesignTemplate()
    {
        this.Tags = new Tags();
    }
    [XmlIgnore]
    public Hull Hull
    {
        // The hull is looked up once by name and cached; a later HullName change does not refresh
        // it unless Hull is set.
        get
        {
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
    /// <summary>
    /// String mirrors of StaticString members exist because XmlSerializer works on plain strings.
    /// </summary>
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
            // Tags are split on ';' when loaded.
            this.Tags = new Tags(value, ';');
        }
    }
    private Hull hull;
    /// <summary>
    /// One way of dividing a hull's weight among modules; positive weights are shares, negative
    /// weights are counts of forced modules.
    /// </summary>
    public class RepartitionTemplate
    {
        public RepartitionTemplate()
        {
            this.alreadyUsedCategory = new List<StaticString>();
            this.currentIndexPerFamily = new Dictionary<StaticString, int>();
            this.moduleDatatable = _Datatables.GetDatatable<ModuleDatatable>();
            this.ModuleRepartitions = new List<ShipDesignTemplate.ModuleRepartition>();
        }
        [XmlIgnore]
        public StaticString RepartitionName { get; set; }
        [XmlElement("ModuleRepartition")]
        public List<ShipDesignTemplate.ModuleRepartition> ModuleRepartitions { get; set; }
        public AIParametersDatatableElement AIParameters { get; set; }
        public List<AILayer_ShipDesign_Xp1.ModuleRepartitionSummary> ModuleRepartitionSummaries { get; set; }
        [XmlIgnore]
        public float OverallWeight { get; set; }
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
        [XmlIgnore]
        public Dictionary<StaticString, SortedList<float, StaticString>> SortedCategoriesByFamily { get; set; }
        /// <summary>
        /// Sums positive weights only for entries whose module is unlocked for the empire, so
        /// locked entries do not claim hull share. Entries with no name, family or category are
        /// always counted.
        /// </summary>
        public void ComputeOverallWeight(Empire empire)
        {
            this.OverallWeight = 0f;
            List<Module> list = new List<Module>();
            list.AddRange(this.moduleDatatable.GetValues());
            for (int i = 0; i < this.ModuleRepartitions.Count; i++)
            {
                if (this.ModuleRepartitions[i].Weight > 0f)
                {
                    if (!string.IsNullOrEmpty(this.ModuleRepartitions[i].ModuleName) || !string.IsNullOrEmpty(this.ModuleRepartitions[i].ModuleFamily) || !string.IsNullOrEmpty(this.ModuleRepartitions[i].ModuleCategory))
                    {
                        // Name takes precedence over family, and family over category alone,
                        // matching the order used when populating.
                        int num = list.FindIndex(delegate (Module item)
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
                        if (num < 0)
                        {
                            continue;
                        }
                    }
                    this.OverallWeight += this.ModuleRepartitions[i].Weight;
                }
                else if (this.ModuleRepartitions[i].Weight < 0f)
                {
                    this.UniqueModulesCount -= (float)this.ModuleRepartitions[i].Weight;
                }
            }
        }
        /// <summary>
        /// Forced modules (negative weights) go in first, then properties are refreshed so the
        /// weighted pass sees the real current weight.
        /// </summary>
        public void PopulateShipDesign(Empire owner, ShipDesign shipDesign, Ship ship, List<Module> availableModules)
        {
            this.currentIndexPerFamily.Clear();
            // Remaining total weight shrinks as each share is placed, so later shares split what
            // is left.
            float num = this.OverallWeight;
            for (int i = 0; i < this.ModuleRepartitions.Count; i++)
            {
                if (this.ModuleRepartitions[i].Weight < 0f)
                {
                    this.GenerateModuleRepartitions(owner, shipDesign, ship, this.ModuleRepartitions[i], availableModules, ref num);
                }
            }
            ship.RefreshProperties(true);
            for (int j = 0; j < this.ModuleRepartitions.Count; j++)
            {
                if (this.ModuleRepartitions[j].Weight > 0f)
                {
                    this.GenerateModuleRepartitions(owner, shipDesign, ship, this.ModuleRepartitions[j], availableModules, ref num);
                }
            }
            this.currentIndexPerFamily.Clear();
        }
        private void GenerateModuleRepartitions(Empire owner, ShipDesign shipDesign, Ship ship, ShipDesignTemplate.ModuleRepartition moduleRepartition, List<Module> availableModules, ref float remainingOverallWeight)
        {
            List<Module> list = new List<Module>();
            if (!string.IsNullOrEmpty(moduleRepartition.ModuleName))
            {
                Module module = availableModules.Find((Module item) => item.Name == moduleRepartition.ModuleName);
                if (module != null)
                {
                    list.Add(module);
                }
            }
            else if (!string.IsNullOrEmpty(moduleRepartition.ModuleFamily))
            {
                // This full module list is replaced on every path below.
                list.AddRange(this.moduleDatatable.GetValues());
                if (!string.IsNullOrEmpty(moduleRepartition.ModuleCategory))
                {
                    list = availableModules.FindAll((Module item) => item.Category == moduleRepartition.ModuleCategory && item.ModuleFamily == moduleRepartition.ModuleFamily);
                }
                else
                {
                    list = availableModules.FindAll((Module item) => item.ModuleFamily == moduleRepartition.ModuleFamily);
                    SortedList<float, StaticString> sortedList;
                    if (this.SortedCategoriesByFamily != null && this.SortedCategoriesByFamily.TryGetValue(moduleRepartition.ModuleFamily, out sortedList))
                    {
                        // Per-family cursor walks the family's sorted categories, so successive
                        // family entries in one design take successive categories.
                        if (!this.currentIndexPerFamily.ContainsKey(moduleRepartition.ModuleFamily))
                        {
                            this.currentIndexPerFamily.Add(moduleRepartition.ModuleFamily, 0);
                        }
                        // Categories with no available module are skipped; if the cursor runs off
                        // the end the whole family list is kept.
                        while (this.currentIndexPerFamily[moduleRepartition.ModuleFamily] < sortedList.Count)
                        {
                            if (list.Exists((Module item) => item.Category == sortedList.Values[this.currentIndexPerFamily[moduleRepartition.ModuleFamily]]))
                            {
                                list = list.FindAll((Module item) => item.Category == sortedList.Values[this.currentIndexPerFamily[moduleRepartition.ModuleFamily]]);
                                Dictionary<StaticString, int> dictionary = this.currentIndexPerFamily;
                                StaticString key = moduleRepartition.ModuleFamily;
                                int num = dictionary[key];
                                dictionary[key] = num + 1;
                                break;
                            }
                            Dictionary<StaticString, int> dictionary2 = this.currentIndexPerFamily;
                            StaticString key2 = moduleRepartition.ModuleFamily;
                            int num2 = dictionary2[key2];
                            dictionary2[key2] = num2 + 1;
                        }
                    }
                }
            }
            if (list.Count > 0)
            {
                // Highest priority first.
                list.Sort((Module left, Module right) => -1 * left.Priority.CompareTo(right.Priority));
                SimulationObject transmitter = null;
                if (ship != null)
                {
                    transmitter = ship.SimulationObject;
                }
                if (moduleRepartition.Weight > 0f)
                {
                    SimulationObjectProperty property = ship.SimulationObject.GetProperty(SimulationObjectProperties.MaxWeight);
                    SimulationObjectProperty property2 = ship.SimulationObject.GetProperty(SimulationObjectProperties.Weight);
                    // Fill ratio of current weight over max weight.
                    float num3 = property2.Value / property.Value;
                    // This entry's share of the still-empty capacity. Example: ratio 0.4, weight 2
                    // of remaining 4 gives a budget of 0.5 * 0.6 = 0.3.
                    float num4 = moduleRepartition.Weight / remainingOverallWeight * (1f - num3);
                    int num5 = 0;
                    float num6 = num3;
                    // The same module is added repeatedly until it overshoots the budget, then it
                    // is removed and the next, lower-priority one is tried.
                    while (num5 < list.Count && num6 - num3 <= num4)
                    {
                        if (list[num5].CheckPrerequisites(owner, transmitter))
                        {
                            if (shipDesign.AddModule(ship, list[num5]))
                            {
                                num6 = property2.Value / property.Value;
                                if (num6 - num3 > num4)
                                {
                                    shipDesign.RemoveModule(ship, list[num5].Name, 1);
                                    num5++;
                                }
                            }
                            else
                            {
                                num5++;
                            }
                        }
                        else
                        {
                            num5++;
                        }
                    }
                    // Subtracted even if nothing fitted, so the next entry's share is not inflated
                    // by this one.
                    remainingOverallWeight -= (float)moduleRepartition.Weight;
                    return;
                }
                if (moduleRepartition.Weight < 0f)
                {
                    float num7 = (float)moduleRepartition.Weight;
                    int num8 = 0;
                    // Each accepted module counts toward the forced total; the index only advances
                    // on a failed prerequisite, so one module may be added many times.
                    while (num7 < 0f && num8 < list.Count)
                    {
                        if (list[num8].CheckPrerequisites(owner, transmitter))
                        {
                            num7 += 1f;
                            shipDesign.AddModule(ship, list[num8]);
                        }
                        else
                        {
                            num8++;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Variant that also avoids reusing a category and keeps one range per weapon class.
        /// </summary>
        public void PopulateShipDesign_Xp1(Empire owner, ShipDesign shipDesign, Ship ship, List<Module> availableModules)
        {
            this.alreadyUsedCategory.Clear();
            float num = this.OverallWeight;
            for (int i = 0; i < this.ModuleRepartitions.Count; i++)
            {
                if (this.ModuleRepartitions[i].Weight < 0f)
                {
                    this.GenerateModuleRepartitions_Xp1(owner, shipDesign, ship, this.ModuleRepartitions[i], availableModules, ref num);
                }
            }
            ship.RefreshProperties(true);
            for (int j = 0; j < this.ModuleRepartitions.Count; j++)
            {
                if (this.ModuleRepartitions[j].Weight > 0f)
                {
                    this.GenerateModuleRepartitions_Xp1(owner, shipDesign, ship, this.ModuleRepartitions[j], availableModules, ref num);
                }
            }
            this.alreadyUsedCategory.Clear();
        }
        private void GenerateModuleRepartitions_Xp1(Empire owner, ShipDesign shipDesign, Ship ship, ShipDesignTemplate.ModuleRepartition moduleRepartition, List<Module> availableModules, ref float remainingOverallWeight)
        {
            List<Module> list = new List<Module>();
            if (!string.IsNullOrEmpty(moduleRepartition.ModuleName))
            {
                Module module = availableModules.Find((Module match) => match.Name == moduleRepartition.ModuleName);
                // Committing to a named weapon removes other ranges of its weapon class from later
                // choices.
                this.ClearOtherRange(availableModules, module);
                list.Add(module);
            }
            else if (!string.IsNullOrEmpty(moduleRepartition.ModuleFamily))
            {
                if (!string.IsNullOrEmpty(moduleRepartition.ModuleCategory))
                {
                    list = availableModules.FindAll((Module match) => match.Category == moduleRepartition.ModuleCategory && match.ModuleFamily == moduleRepartition.ModuleFamily);
                    if (!string.IsNullOrEmpty(moduleRepartition.ModuleRange))
                    {
                        this.RemoveByRange(moduleRepartition.ModuleRange, list);
                    }
                    if (!string.IsNullOrEmpty(moduleRepartition.ModuleSpecialization))
                    {
                        this.RemoveBySpecialization(moduleRepartition.ModuleSpecialization, list);
                    }
                }
                else
                {
                    list = availableModules.FindAll((Module match) => match.ModuleFamily == moduleRepartition.ModuleFamily);
                    // Summaries are tried in descending score; unused categories first, then any
                    // category; if none match the entry places nothing.
                    if (this.ModuleRepartitionSummaries != null)
                    {
                        List<AILayer_ShipDesign_Xp1.ModuleRepartitionSummary> list2 = this.ModuleRepartitionSummaries.FindAll((AILayer_ShipDesign_Xp1.ModuleRepartitionSummary match) => match.Match(moduleRepartition));
                        list2.Sort((AILayer_ShipDesign_Xp1.ModuleRepartitionSummary left, AILayer_ShipDesign_Xp1.ModuleRepartitionSummary right) => -1 * left.Scoring.CompareTo(right.Scoring));
                        bool flag = this.FindCategory(list, list2, false);
                        if (!flag)
                        {
                            flag = this.FindCategory(list, list2, true);
                            if (!flag)
                            {
                                list.Clear();
                            }
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(moduleRepartition.ModuleRange))
                        {
                            this.RemoveByRange(moduleRepartition.ModuleRange, list);
                        }
                        if (!string.IsNullOrEmpty(moduleRepartition.ModuleSpecialization))
                        {
                            this.RemoveBySpecialization(moduleRepartition.ModuleSpecialization, list);
                        }
                    }
                }
            }
            if (list.Count > 0)
            {
                list.Sort((Module left, Module right) => -1 * left.Priority.CompareTo(right.Priority));
                SimulationObject transmitter = null;
                if (ship != null)
                {
                    transmitter = ship.SimulationObject;
                }
                // Marks that the current module's range and category are already recorded, so that
                // work is done once per module.
                bool flag2 = false;
                if (moduleRepartition.Weight > 0f)
                {
                    SimulationObjectProperty property = ship.SimulationObject.GetProperty(SimulationObjectProperties.MaxWeight);
                    SimulationObjectProperty property2 = ship.SimulationObject.GetProperty(SimulationObjectProperties.Weight);
                    float num = property2.Value / property.Value;
                    float num2 = moduleRepartition.Weight / remainingOverallWeight * (1f - num);
                    int num3 = 0;
                    float num4 = num;
                    while (num3 < list.Count && num4 - num <= num2)
                    {
                        if (list[num3].CheckPrerequisites(owner, transmitter))
                        {
                            if (shipDesign.AddModule(ship, list[num3]))
                            {
                                num4 = property2.Value / property.Value;
                                if (num4 - num > num2)
                                {
                                    shipDesign.RemoveModule(ship, list[num3].Name, 1);
                                    num3++;
                                    flag2 = false;
                                }
                                else if (!flag2)
                                {
                                    // Pruning both lists keeps the design to one range per weapon
                                    // class and keeps later indices pointing at the same kept
                                    // modules.
                                    this.ClearOtherRange(availableModules, list[num3]);
                                    this.ClearOtherRange(list, list[num3]);
                                    if (!this.alreadyUsedCategory.Contains(list[num3].Category))
                                    {
                                        this.alreadyUsedCategory.Add(list[num3].Category);
                                    }
                                    flag2 = true;
                                }
                            }
                            else
                            {
                                num3++;
                                flag2 = false;
                            }
                        }
                        else
                        {
                            num3++;
                            flag2 = false;
                        }
                    }
                    remainingOverallWeight -= (float)moduleRepartition.Weight;
                    return;
                }
                if (moduleRepartition.Weight < 0f)
                {
                    float num5 = (float)moduleRepartition.Weight;
                    int num6 = 0;
                    while (num5 < 0f && num6 < list.Count)
                    {
                        if (list[num6].CheckPrerequisites(owner, transmitter))
                        {
                            num5 += 1f;
                            if (shipDesign.AddModule(ship, list[num6]) && !flag2)
                            {
                                this.ClearOtherRange(availableModules, list[num6]);
                                this.ClearOtherRange(list, list[num6]);
                                if (!this.alreadyUsedCategory.Contains(list[num6].Category))
                                {
                                    this.alreadyUsedCategory.Add(list[num6].Category);
                                }
                                flag2 = true;
                            }
                        }
                        else
                        {
                            num6++;
                            flag2 = false;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Narrows modules to the first summary category with a match, honouring
        /// alreadyUsedCategory unless duplicates are allowed; the list is changed in place.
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
        /// <summary>
        /// Removes non-weapon modules too, so a range filter leaves only weapons of that range.
        /// </summary>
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
        /// <summary>
        /// Removes all non-special modules, keeping only the given specialization.
        /// </summary>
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
        /// <summary>
        /// Only weapon modules prune; of the same weapon class, modules of other ranges are
        /// dropped.
        /// </summary>
        private void ClearOtherRange(List<Module> availableModules, Module module)
        {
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
        protected Dictionary<StaticString, int> currentIndexPerFamily;
        private List<StaticString> alreadyUsedCategory;
    }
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
