/*
 * Describes a ship as one hull plus a multiset of modules (Module to count) and turns that
 * description into a Ship whose SimulationObject holds the hull's properties with one child object
 * per module. The design is kept in three forms that must stay in step: the Modules dictionary,
 * the XmlSerializableModules list of "name,count" strings, and, while editing, a live Ship's
 * ShipModules array and simulation children. After XML deserialization, Load must run once a hull
 * is set, to rebuild Modules from the string list. The auto-upgrade methods summarise the current
 * modules into a RepartitionTemplate, clear the design, and let the template refill it from
 * unlocked modules. Resource prerequisites are rebuilt from the hull and modules whenever the hull
 * is swapped or modules are added or removed.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// ShipDesign holds data for making a ship object.
/// ShipDesign holds the hull, the modules and the list of resource prerequisites.
/// </summary>
[Serializable]
public class ShipDesign : ConstructibleElement
{
    /// <summary>
    /// Property key names kept as shared static strings; the weight checks below read the ship's
    /// properties through SimulationObjectProperties rather than these fields.
    /// </summary>
    public static StaticString WeightKey = "Weight";
    public static StaticString MaxWeightKey = "MaxWeight";
    /// <summary>
    /// Category assigned to every design in the constructor.
    /// </summary>
    public static StaticString ShipDesignCategory = new StaticString("ShipDesign");

    /// <summary>
    /// Cached military power, where -1 means not yet computed; the MilitaryPower getter fills it
    /// lazily, AddModule(string) resets it to -1, and the ship-based AddModule and RemoveModule
    /// overwrite it with the live ship's value.
    /// </summary>
    private float militaryPower = -1f;

    /// <summary>
    /// Backing store for ResourcesPrerequisites; UpdateResourcePrerequisites rebuilds it as the
    /// union of hull and module prerequisites.
    /// </summary>
    private List<StaticString> resourcePrerequisites = new List<StaticString>();
    /// <summary>
    /// Population-cost strategy picked once in the constructor from the expansion flag;
    /// GetPopulationCost only forwards to it.
    /// </summary>
    private GetPopulationCostHandler getPopulationCostImpl = null;
    /// <summary>
    /// Lookup tables fetched once per instance; SwapHull(string) resolves hull names through the
    /// first, and AddModule(string) and Load resolve module names through the second.
    /// </summary>
    private HullDatatable hullDatatable;
    private ModuleDatatable moduleDatatable;

    private delegate float GetPopulationCostHandler(Empire owner, SimulationObject context);

    /// <summary>
    /// Every design starts with Model 0, revision 1 and no modules or hull, so a hull must be set
    /// through SwapHull or XmlSerializableHull before modules are added, because adding rebuilds
    /// prerequisites from Hull.
    /// </summary>
    public ShipDesign()
    {
        Category = ShipDesignCategory;
        this.hullDatatable = _Datatables.GetDatatable<HullDatatable>();
        this.moduleDatatable = _Datatables.GetDatatable<ModuleDatatable>();

        Modules = new Dictionary<Module, int>();
        XmlSerializableModules = new List<string>();
        Model = 0;
        ModelRevision = 1;

        // The choice is fixed for the life of the instance; toggling the expansion later does not
        // change how an existing design counts population.
        if (DLC.ExpansionPack.Activated)
        {
            this.getPopulationCostImpl = GetPopulationCost_Xp1;
        }
        else
        {
            this.getPopulationCostImpl = GetPopulationCost_Vanilla;
        }
    }

    /// <summary>
    /// Copies a design as a new revision of the same model, so its Serial differs from the
    /// original's: a Model 5, revision 2 original gives Model 5, revision 3. Descriptors and AI
    /// parameters are shared by reference, while Tags is rebuilt from its string.
    /// </summary>
    public ShipDesign(ShipDesign original)
        : this()
    {
        // Keep original descriptors, if any.
        XmlSerializableDescriptors = original.XmlSerializableDescriptors;

        // keep original design name
        Name = original.Name;
        LocalizedName = original.LocalizedName;
        Model = original.Model;

        ModelRevision = original.ModelRevision + 1;
        if (original.Tags != null)
        {
            // Rebuilt from the text form so that later tag edits on the copy do not reach the
            // original's Tags object.
            Tags = new Tags(original.Tags.ToString());
        }

        // Keep design AI parameters
        SerializableAIParameters = original.SerializableAIParameters;

        // Change hull
        Hull = original.Hull;
        // Hull is set through the private setter before the module loop because each
        // AddModule_Private call rebuilds the prerequisites from this.Hull.
        Affinity = original.Affinity;

        // Add all modules            
        foreach (KeyValuePair<Module, int> modulePair in original.Modules)
        {
            // Copies each module with its count and writes the matching "name,count" entry, so the
            // copy's dictionary and XML list agree from the start.
            AddModule_Private(modulePair.Key, modulePair.Value);
            AddOrRemoveXmlSerializableModules_Private(modulePair.Key);
        }
    }

    /// <summary>
    /// Groups the design's modules into weighted slots for the expansion upgrade path. A non-unique
    /// module joins the entry with the same category and family, creating one when none exists, and
    /// adds GetWeight times count to that entry and to OverallWeight. A unique module always gets
    /// its own entry with weight -1, and that weight is not added to OverallWeight. Example:
    /// weights 2 with count 3 and 1.5 with count 2 in one category and family give one entry of 6 +
    /// 3 = 9 and OverallWeight 9.
    /// </summary>
    public static ShipDesignTemplate.RepartitionTemplate GenerateRepartitionTemplate_Xp1(Empire empire, ShipDesign shipDesign, bool needModuleRemoving, Ship ship = null)
    {
        ShipDesignTemplate.RepartitionTemplate template = new ShipDesignTemplate.RepartitionTemplate();

        foreach (KeyValuePair<Module, int> modulePair in shipDesign.Modules)
        {
            Module module = modulePair.Key;
            if (module.IsUnique)
            {
                // add a unique entry with Weight = -1
                ShipDesignTemplate.ModuleRepartition moduleRepartition = new ShipDesignTemplate.ModuleRepartition(module.ModuleFamily, module.Category);
                moduleRepartition.Weight = -1f;
                template.ModuleRepartitions.Add(moduleRepartition);
            }
            else
            {
                ShipDesignTemplate.ModuleRepartition moduleRepartition = template.ModuleRepartitions.Find(delegate (ShipDesignTemplate.ModuleRepartition item) { return item.ModuleCategory == module.Category && item.ModuleFamily == module.ModuleFamily; });
                if (moduleRepartition == null)
                {
                    moduleRepartition = new ShipDesignTemplate.ModuleRepartition(module.ModuleFamily, module.Category);

                    // Range class and specialization are recorded only by the module that creates
                    // the entry; later modules merged into the same entry do not change them.
                    if (modulePair.Key is WeaponModule)
                    {
                        WeaponModule weaponModule = modulePair.Key as WeaponModule;
                        moduleRepartition.ModuleRange = weaponModule.Simulation.RangeClass;
                    }

                    if (modulePair.Key is SpecialModule)
                    {
                        SpecialModule specialModule = modulePair.Key as SpecialModule;
                        moduleRepartition.ModuleSpecialization = specialModule.Specialization;
                    }

                    template.ModuleRepartitions.Add(moduleRepartition);
                }

                // Weights are measured against the ship's simulation object when a ship is given,
                // so ship-level modifiers apply; without a ship the module is weighed with a null
                // context.
                SimulationObject ctx = null;
                if (ship != null)
                {
                    ctx = ship.SimulationObject;
                }

                // The per-unit weight is multiplied by the module count from the design, so three
                // copies of a module weighing 2 contribute 6.
                float weightValue = module.GetWeight(empire, ctx) * modulePair.Value;
                moduleRepartition.Weight += weightValue;
                template.OverallWeight += weightValue;
            }
        }

        // The template is built first because Clear discards the Modules dictionary it reads. The
        // ship is stripped to its hull, refreshed, and its health is set to the new max health so
        // that it matches the empty hull.
        if (needModuleRemoving)
        {
            // remove old modules before next step
            shipDesign.Clear();
            if (ship != null)
            {
                for (int i = 0; i < ship.ShipModules.Length; i++)
                {
                    ship.SimulationObject.RemoveObject(ship.ShipModules[i].SimulationObject);
                }
                ship.ShipModules = new ShipModule[0];
                ship.RefreshLocalProperties(true);
                float health = ship.GetPropertyValue(SimulationObjectProperties.MaxHealth);
                ship.SetPropertyBaseValue(SimulationObjectProperties.Health, health);
            }
        }

        return template;

    }

    /// <summary>
    /// Rebuilds a design, on the expansion path, with modules the empire has unlocked, keeping the
    /// weight split of the current layout. When no ship is passed, a temporary one is built from
    /// the design and attached to the empire's simulation object so that weights are measured in
    /// the empire's context; it is detached again at the end. The design, and the ship if one was
    /// passed, is cleared by GenerateRepartitionTemplate_Xp1 before being refilled.
    /// </summary>
    public static void AutoUpgrade2_Xp1(Empire empire, ShipDesign shipDesign, Ship ship = null)
    {
        bool removeShipFromSim = false;
        if (ship == null)
        {
            ship = shipDesign.CreateShip();
            removeShipFromSim = true;
            empire.SimulationObject.AddObject(ship.SimulationObject);
        }

        ShipDesignTemplate.RepartitionTemplate template = GenerateRepartitionTemplate_Xp1(empire, shipDesign, true, ship);

        // templaterepartion = part of the current ship where we can fit more modules (modulefamily, weight)
        bool isShipArmed = false;
        // The design counts as armed if any entry, unique entries included, belongs to the weapon
        // or the defense family.
        for (int i = 0; i < template.ModuleRepartitions.Count; i++)
        {
            if (template.ModuleRepartitions[i].ModuleFamily == WeaponModule.WeaponModuleFamily
                || template.ModuleRepartitions[i].ModuleFamily == DefenseModule.DefenseModuleFamily)
            {
                isShipArmed = true;
                break;
            }
        }
        // An unarmed design gets one weapon entry and one defense entry with weight 1 and an empty
        // category, so that the refill has room for some armament.
        if (isShipArmed == false)
        {
            ShipDesignTemplate.ModuleRepartition weaponModuleRepartition = new ShipDesignTemplate.ModuleRepartition(WeaponModule.WeaponModuleFamily, string.Empty);
            weaponModuleRepartition.Weight = 1f;
            template.ModuleRepartitions.Add(weaponModuleRepartition);
            ShipDesignTemplate.ModuleRepartition defenseModuleRepartition = new ShipDesignTemplate.ModuleRepartition(DefenseModule.DefenseModuleFamily, string.Empty);
            defenseModuleRepartition.Weight = 1f;
            template.ModuleRepartitions.Add(defenseModuleRepartition);
        }

        // filter for modules by department of science unlocked techno
        ModuleDatatable moduleDatatable = _Datatables.GetDatatable<ModuleDatatable>();
        List<Module> filteredModuleList = new List<Module>(moduleDatatable.GetValues());
        filteredModuleList.RemoveAll(delegate (Module item) { return !item.CheckUnlocked(empire.DepartmentOfScience); });

        // Runs after the seed entries are added, so the empire-based overall weight accounts for
        // every entry in the final list before the template fills the design.
        template.ComputeOverallWeight(empire);

        template.PopulateShipDesign(empire, shipDesign, ship, filteredModuleList);

        if (removeShipFromSim)
        {
            empire.SimulationObject.RemoveObject(ship.SimulationObject);
        }
    }

    /// <summary>
    /// Sums each module's population cost, evaluated for the owner and context, times its count;
    /// the hull adds nothing. Example: a module costing 0.5 fitted 4 times gives 2.
    /// </summary>
    private float GetPopulationCost_Xp1(Empire owner, SimulationObject context)
    {
        float populationCost = 0f;
        foreach (KeyValuePair<Module, int> modulePair in Modules)
        {
            populationCost += modulePair.Key.GetPopulationCost(owner, context) * modulePair.Value;
        }
        return populationCost;
    }

    #region XML serializer properties

    [XmlAttribute]
    public string Affinity { get; set; }

    /// <summary>
    /// Exposes the AI parameters read from the "AIParameters" XML element; it has no setter of its
    /// own.
    /// </summary>
    [XmlIgnore]
    public override AIParametersDatatableElement AIParameters
    {
        get
        {
            return SerializableAIParameters;
        }
    }

    /// <summary>
    /// A deprecated design fails CheckPrerequisites with "obsolet" and is never reported as
    /// unlocked by CheckUnlocked.
    /// </summary>
    [XmlIgnore]
    public bool Deprecated { get; set; }

    [XmlIgnore]
    public _GuiDatatableElement SpecificGuiDatatableElement { get; set; }

    /// <summary>
    /// Reading prefers SpecificGuiDatatableElement and falls back to the hull's element, or null
    /// without a hull. Writing does not touch SpecificGuiDatatableElement: it sets the element on
    /// the current Hull object and does nothing when no hull is set.
    /// </summary>
    [XmlIgnore]
    public override _GuiDatatableElement _GuiDatatableElement
    {
        get
        {
            if (SpecificGuiDatatableElement != null)
            {
                return SpecificGuiDatatableElement;
            }
            else
            {
                if (Hull != null)
                {
                    return Hull._GuiDatatableElement;
                }
                else
                {
                    return null;
                }
            }
        }
        set
        {                
            if (Hull != null)
            {
                Hull._GuiDatatableElement = value;
            }
        }
    }

    /// <summary>
    /// Unnamed designs report their Serial instead, so Name and XmlSerializableName are never
    /// empty; Model 10, revision 3 gives "0x0000000A00000003".
    /// </summary>
    [XmlIgnore]
    public override StaticString Name
    {
        get
        {
            if (string.IsNullOrEmpty(base.Name))
            {
                return Serial;
            }
            else
            {
                return base.Name;
            }
        }
        set { base.Name = value; }
    }

    /// <summary>
    /// The getter returns a new array on each call, so callers cannot change the stored list
    /// through it; the setter replaces the whole list.
    /// </summary>
    [XmlIgnore]
    public override StaticString[] ResourcesPrerequisites
    {
        get
        {
            return resourcePrerequisites.ToArray();
        }
        set
        {
            resourcePrerequisites.Clear();
            resourcePrerequisites.AddRange(value);
        }
    }

    /// <summary>
    /// Changed only through SwapHull or the copy constructor.
    /// </summary>
    [XmlIgnore]
    public Hull Hull { get; private set; }

    /// <summary>
    /// Localized name.
    /// </summary>
    [XmlAttribute]
    public string LocalizedName { get; set; }

    /// <summary>
    /// For AI purposes only.
    /// </summary>
    [XmlIgnore]
    public float MilitaryPower
    {
        // We compute it only when we need it once,
        // then we keep the computed value as long as the hull/module isn't changed
        get
        {
            // Computed once from the hull's power plus each module's power times its count, then
            // reused until a module change resets or overwrites the field. Example: hull 10 and a
            // module of power 4 fitted twice give 18.
            if (militaryPower == -1)
            {
                militaryPower = 0;
                if (Hull != null)
                {
                    militaryPower += Hull.MilitaryPower;
                }
                if (Modules != null)
                {
                    foreach (KeyValuePair<Module, int> moduleAssignation in Modules)
                    {
                        militaryPower += moduleAssignation.Key.MilitaryPower * moduleAssignation.Value;
                    }
                }
            }
            return militaryPower;
        }
    }

    [XmlIgnore]
    public uint Model { get; set; }

    [XmlIgnore]
    public System.Collections.Generic.Dictionary<Module, int> Modules { get; private set; }

    [XmlIgnore]
    public uint ModelRevision { get; set; }

    [XmlIgnore]
    public int ReferenceCount { get; set; }

    [XmlIgnore]
    public int ConstructionCount { get; set; }

    /// <summary>
    /// Packs Model and ModelRevision into one hexadecimal value, with eight digits each, high half
    /// first.
    /// </summary>
    [XmlAttribute]
    public string Serial
    {
        get
        {
            return string.Format("0x{0:X8}{1:X8}", Model, ModelRevision);
        }
        set
        {
            // Convert.ToUInt64 with base 16 accepts the "0x" prefix written by the getter. The top
            // 32 bits become Model and the bottom 32 become the revision, so "0x0000000A00000003"
            // gives Model 10, revision 3. A string that does not parse is logged and leaves both
            // values unchanged.
            try
            {
                UInt64 modelSerial = Convert.ToUInt64(value, 16);
                Model = (uint)(modelSerial >> 32);
                ModelRevision = (uint)(modelSerial & 0x00000000ffffffffL);
            }
            catch (Exception ex)
            {
                Diagnostics.LogError("[ShipDesign] Exception caught while deserializing attribute 'Serial' from string '" + value + "'.", ex.ToString());
            }
        }
    }

    /// <summary>
    /// ShipDesign AI parameters
    /// </summary>
    [XmlElement("AIParameters")]
    public AIParametersDatatableElement SerializableAIParameters { get; set; }

    [XmlAttribute]
    public bool Shared { get; set; }

    /// <summary>
    /// Returns the localized name, which stays null unless XmlSerializableName, Decode or the copy
    /// constructor set it.
    /// </summary>
    [XmlIgnore]
    public override StaticString UserFriendlyName
    {
        get
        {
            return LocalizedName;
        }
    }

    /// <summary>
    /// Serialized as the hull's name, or an empty string when no hull is set.
    /// </summary>
    [XmlElement("Hull")]
    public string XmlSerializableHull
    {
        get
        {
            if (Hull != null)
            {
                return Hull.Name;
            }
            return string.Empty;
        }
        set
        {
            // Empty values are ignored, and a name the datatable does not resolve makes SwapHull
            // return false and keeps the current hull.
            if (!string.IsNullOrEmpty(value))
            {
                SwapHull(value);
            }
        }
    }

    /// <summary>
    /// Serialized module list, one entry per module type in the form "name,count". Load also
    /// accepts a bare "name" and counts it as 1.
    /// </summary>
    [XmlArray("Modules"), XmlArrayItem("Module")]
    public List<string> XmlSerializableModules { get; set; }

    /// <summary>
    /// Pseudo-unique identifier.
    /// </summary>
    [XmlAttribute("Name")]
    public override string XmlSerializableName
    {
        // Sets Name from the XML attribute. A value that starts with "0x" (any case) is treated as
        // a serial and leaves LocalizedName alone. Any other value becomes LocalizedName, then is
        // replaced by the localization entry for "%" + value when a localization datatable is
        // available.
        get
        {
            return Name;
        }
        set
        {
            if (!string.IsNullOrEmpty(value))
            {
                Name = value;
                if (!value.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
                {
                    LocalizedName = value;
                    ILocalizationDatatable localizationDatatable = _Datatables.GetDatatable<ILocalizationDatatable>();
                    if (localizationDatatable != null)
                    {
                        LocalizedName = localizationDatatable.GetValue("%" + value);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Prerequisites are derived from the hull and modules, so nothing is written to XML and
    /// anything read is discarded.
    /// </summary>
    [XmlIgnore]
    public override string XmlSerializableResourcesPrerequisites
    {
        get { return string.Empty; }
        set { }
    }

    [XmlIgnore]
    public Tags Tags { get; set; }

    [XmlElement("Tags")]
    public string XmlSerializableTags
    {
        get { return Tags != null ? Tags.ToString() : string.Empty; }
        // Tags are read from XML as a ';'-separated list.
        set { Tags = new Tags(value, ';'); }
    }

    #endregion

    // Build simulation properties
    public static void BuildSimulationObjectDescriptor(DescriptorAttribute descriptorAttribute, System.Reflection.PropertyInfo propertyInfo, object context, SimulationObject simulationObject)
    {
        // Get type
        string type = descriptorAttribute.DescriptorType;
        // Only acts when the attribute gives no descriptor name. Each element of an enumerable
        // property value, or the single value otherwise, is turned to text and added to the
        // simulation object as a descriptor of the attribute's type, or of the property's name
        // when no type is given. Empty texts are skipped.
        if (string.IsNullOrEmpty(type))
        {
            type = propertyInfo.Name;
        }

        string errors = descriptorAttribute.DescriptorName;
        if (string.IsNullOrEmpty(errors))
        {
            // Get propertyInfo value
            object valueObj = propertyInfo.GetValue(context, null);
            if (valueObj is System.Collections.IEnumerable)
            {
                System.Collections.IEnumerable valueList = (valueObj as System.Collections.IEnumerable);
                foreach (object descriptorObj in valueList)
                {
                    string descriptorName = descriptorObj.ToString();
                    if (!string.IsNullOrEmpty(descriptorName))
                    {
                        SimulationObjectDescriptor propertyDescriptor = new SimulationObjectDescriptor(descriptorName, type);
                        simulationObject.AddDescriptor(propertyDescriptor);
                    }
                }
            }
            else
            {
                string descriptorName = valueObj.ToString();
                if (!string.IsNullOrEmpty(descriptorName))
                {
                    SimulationObjectDescriptor propertyDescriptor = new SimulationObjectDescriptor(descriptorName, type);
                    simulationObject.AddDescriptor(propertyDescriptor);
                }
            }
        }
    }

    /// <summary>
    /// Builds one property descriptor from an attribute on a reflected property. The name falls
    /// back to the property's name. A NaN value in the attribute means the value is read from the
    /// property instead: an int property holding 3 gives 3f. A failed read or conversion is logged
    /// and leaves the value NaN.
    /// </summary>
    public static SimulationObjectPropertyDescriptor CreatePropertyDescriptor(DescriptorPropertyAttribute propertyAttribute, System.Reflection.PropertyInfo propertyInfo, object context)
    {
        SimulationObjectPropertyDescriptor simulationPropertyDescriptor = new SimulationObjectPropertyDescriptor();

        // Add name
        simulationPropertyDescriptor.Name = propertyAttribute.PropertyName;
        if (string.IsNullOrEmpty(simulationPropertyDescriptor.Name))
        {
            simulationPropertyDescriptor.Name = propertyInfo.Name;
        }

        // Add value (if NaN get propertyInfo value)
        simulationPropertyDescriptor.Value = propertyAttribute.Value;
        if (float.IsNaN(simulationPropertyDescriptor.Value))
        {
            try
            {
                object valueObj = propertyInfo.GetValue(context, null);
                simulationPropertyDescriptor.Value = (float)Convert.ChangeType(valueObj, typeof(float));
            }
            catch(Exception e)
            {
                Diagnostics.LogError("[ShipDesign] CreatePropertyDescriptor: on property " + propertyInfo.Name + ", has raised an error while trying to get value.", e.Message);
            }
        }

        // Add others attributes
        simulationPropertyDescriptor.IsPermanent = propertyAttribute.IsPermanent;
        simulationPropertyDescriptor.IsCompound = propertyAttribute.IsCompound;
        simulationPropertyDescriptor.MinValue = propertyAttribute.Range.Min;
        simulationPropertyDescriptor.MaxValue = propertyAttribute.Range.Max;
        simulationPropertyDescriptor.TooltipOperationType = propertyAttribute.TooltipOperationType;
        return simulationPropertyDescriptor;
    }

    /// <summary>
    /// Mirrors a type's attributes onto a simulation object. Without a class-level
    /// DescriptorAttribute it returns without any change, and with several only the first is used,
    /// its type defaulting to the class name. Only public instance properties declared on this
    /// exact type are scanned, not inherited ones.
    /// </summary>
    public static void PopulateSimulationObject(Type contextType, object context, SimulationObject simulationObject)
    {
        // Get custom property attributes
        DescriptorAttribute[] descriptorAttributes = (DescriptorAttribute[])contextType.GetCustomAttributes(typeof(DescriptorAttribute), false);
        if (descriptorAttributes == null || descriptorAttributes.Length == 0)
        {
            return;
        }

        SimulationObjectDescriptor descriptor = new SimulationObjectDescriptor();
        descriptor.Name = descriptorAttributes[0].DescriptorName;
        descriptor.Type = descriptorAttributes[0].DescriptorType;
        if (string.IsNullOrEmpty(descriptor.Type))
        {
            descriptor.Type = contextType.Name;
        }

        // Get properties               
        System.Reflection.PropertyInfo[] propertyInfos = contextType.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
        for (int i = 0; i < propertyInfos.Length; i++)
        {
            // Get Property custom attributes
            DescriptorPropertyAttribute[] descriptorPropertyAttributes = (DescriptorPropertyAttribute[])propertyInfos[i].GetCustomAttributes(typeof(DescriptorPropertyAttribute), false);
            foreach (DescriptorPropertyAttribute descriptorPropertyAttribute in descriptorPropertyAttributes)
            {
                // Build simulation property
                SimulationObjectPropertyDescriptor simulationPropertyDescriptor = CreatePropertyDescriptor(descriptorPropertyAttribute, propertyInfos[i], context);
                // Property-level DescriptorProperty attributes become properties of the single
                // class descriptor, which is added only after every property has been scanned.
                descriptor.PropertyDescriptors.Add(simulationPropertyDescriptor);
            }

            // Get Property custom attributes
            DescriptorAttribute[] descriptorAttributesLocal = (DescriptorAttribute[])propertyInfos[i].GetCustomAttributes(typeof(DescriptorAttribute), false);
            foreach (DescriptorAttribute descriptorAttribute in descriptorAttributesLocal)
            {
                // Build simulation object descriptor properties
                BuildSimulationObjectDescriptor(descriptorAttribute, propertyInfos[i], context, simulationObject);
            }
        }

        simulationObject.AddDescriptor(descriptor);

    }

    #region Manipulator methods

    /// <summary>
    /// Same refill flow as AutoUpgrade2_Xp1, but the template comes from
    /// GenerateRepartitionTemplate, which also separates weapons by range class and counts unique
    /// modules.
    /// </summary>
    public static void AutoUpgrade2(Empire empire, ShipDesign shipDesign, Ship ship = null)
    {
        #region Get parameters

        bool removeShipFromSim = false;
        if (ship == null)
        {
            ship = shipDesign.CreateShip();
            removeShipFromSim = true;
            empire.SimulationObject.AddObject(ship.SimulationObject);
        }

        ShipDesignTemplate.RepartitionTemplate template = GenerateRepartitionTemplate(empire, shipDesign, true, ship);

        bool isShipArmed = false;
        for (int i = 0; i < template.ModuleRepartitions.Count; i++)
        {
            if (template.ModuleRepartitions[i].ModuleFamily == WeaponModule.WeaponModuleFamily
                || template.ModuleRepartitions[i].ModuleFamily == DefenseModule.DefenseModuleFamily)
            {
                isShipArmed = true;
                break;
            }
        }

        // If there is no weapon nor armor inside the current ship design we add one armor and weapon
        if (isShipArmed == false)
        {
            ShipDesignTemplate.ModuleRepartition weaponModuleRepartition = new ShipDesignTemplate.ModuleRepartition(WeaponModule.WeaponModuleFamily, string.Empty);
            weaponModuleRepartition.Weight = 1;
            template.ModuleRepartitions.Add(weaponModuleRepartition);
            ShipDesignTemplate.ModuleRepartition defenseModuleRepartition = new ShipDesignTemplate.ModuleRepartition(DefenseModule.DefenseModuleFamily, string.Empty);
            defenseModuleRepartition.Weight = 1;
            template.ModuleRepartitions.Add(defenseModuleRepartition);
        }

        // Filter for modules by science level
        ModuleDatatable moduleDatatable = _Datatables.GetDatatable<ModuleDatatable>();
        List<Module> filteredModuleList = new List<Module>(moduleDatatable.GetValues());
        filteredModuleList.RemoveAll(delegate (Module item) { return !item.CheckUnlocked(empire.DepartmentOfScience); });
        #endregion

        template.ComputeOverallWeight(empire);

        template.PopulateShipDesign(empire, shipDesign, ship, filteredModuleList);

        #region Clear
        if (removeShipFromSim)
        {
            empire.SimulationObject.RemoveObject(ship.SimulationObject);
        }

        #endregion
    }

    /// <summary>
    /// Replaces each module with the highest-level unlocked module of the same FullCategory,
    /// keeping its count. A replacement happens only when exactly one module sits at the top level;
    /// a tie at the top, or no candidate at all, leaves the module as it is. Example: 3 of a
    /// level-1 module whose category has one level-2 module available become 3 of that level-2
    /// module.
    /// </summary>
    public static void AutoUpgradeModulesLevel(Empire empire, ShipDesign shipDesign, Ship ship = null)
    {
        bool removeShipFromSim = false;
        if (ship == null)
        {
            ship = shipDesign.CreateShip();
            removeShipFromSim = true;
            empire.SimulationObject.AddObject(ship.SimulationObject);
        }

        ModuleDatatable moduleDatatable = _Datatables.GetDatatable<ModuleDatatable>();
        Dictionary<Module, int> modulesToRemove = new Dictionary<Module, int>();
        Dictionary<Module, int> modulesToPushOnTop = new Dictionary<Module, int>();
        foreach (Module module in shipDesign.Modules.Keys)
        {
            List<Module> filteredModuleList = new List<Module>(moduleDatatable.GetValues());
            filteredModuleList.RemoveAll(delegate (Module m) { return string.CompareOrdinal(m.FullCategory, module.FullCategory) != 0; });
            // This filter uses IsElementAvailable on the module name, not CheckUnlocked as the
            // refill methods do.
            filteredModuleList.RemoveAll(delegate (Module m) { return !empire.DepartmentOfScience.IsElementAvailable(m.Name); });
            filteredModuleList.Sort(delegate (Module a, Module b) { return a.Level.CompareTo(b.Level); });
            // After the ascending sort the last element holds the highest level, so this keeps
            // only the modules at that level.
            filteredModuleList.RemoveAll(delegate (Module m) { return m.Level < (filteredModuleList.Count > 0 ? filteredModuleList[filteredModuleList.Count - 1].Level : 0); });
            if (filteredModuleList.Count == 1)
            {
                // We found an other module design that correspond
                Module bestModule = filteredModuleList[0];
                if (string.CompareOrdinal(module.Name, bestModule.Name) != 0)
                {
                    int count = shipDesign.Modules[module];
                    modulesToRemove.Add(module, count);
                    modulesToPushOnTop[bestModule] = (modulesToPushOnTop.ContainsKey(bestModule) ? modulesToPushOnTop[bestModule] : 0) + count;
                }

            }
        }
        // Removals and additions are applied only after the loop because changing Modules while
        // iterating its Keys would throw.
        foreach (KeyValuePair<Module, int> moduleToRemove in modulesToRemove)
        {
            shipDesign.RemoveModule(ship, moduleToRemove.Key.Name, moduleToRemove.Value);
        }
        // Replacements are added one unit at a time through the weight-checked AddModule, so any
        // unit that would overflow the ship's weight is dropped and the upgraded count can be
        // lower than the removed one.
        foreach (KeyValuePair<Module, int> moduleToPushOnTop in modulesToPushOnTop)
        {
            for (int i = 0; i < moduleToPushOnTop.Value; i++){
                shipDesign.AddModule(ship, moduleToPushOnTop.Key);
            }
        }
        if (removeShipFromSim)
        {
            empire.SimulationObject.RemoveObject(ship.SimulationObject);
        }
    }

    /// <summary>
    /// Builds the weighted slot summary used by AutoUpgrade2. Unlike the expansion version, it
    /// counts unique modules in UniqueModulesCount and keys weapon entries by range class as well.
    /// A weapon joins an entry only when the category, family and range all match, while a module
    /// without a range matches any entry of its category and family. Example: two weapons of one
    /// family and category but different range classes produce two entries.
    /// </summary>
    public static ShipDesignTemplate.RepartitionTemplate GenerateRepartitionTemplate(Empire empire, ShipDesign shipDesign, bool needModuleRemoving, Ship ship = null)
    {
        ShipDesignTemplate.RepartitionTemplate template = new ShipDesignTemplate.RepartitionTemplate();
        
        foreach (KeyValuePair<Module, int> modulePair in shipDesign.Modules)
        {
            Module module = modulePair.Key;
            if (module.IsUnique)
            {
                // add a unique entry with Weight = -1
                ShipDesignTemplate.ModuleRepartition moduleRepartition = new ShipDesignTemplate.ModuleRepartition(module.ModuleFamily, module.Category);
                moduleRepartition.Weight = -1f;
                template.ModuleRepartitions.Add(moduleRepartition);
                template.UniqueModulesCount++;
            }
            else
            {
                // filter as there was a switch
                StaticString range = string.Empty;
                if (module is WeaponModule)
                {
                    range = (module as WeaponModule).Simulation.RangeClass;
                }
                ShipDesignTemplate.ModuleRepartition moduleRepartition = template.ModuleRepartitions.Find(delegate (ShipDesignTemplate.ModuleRepartition item) { return item.ModuleCategory == module.Category && item.ModuleFamily == module.ModuleFamily && (string.IsNullOrEmpty(range) || item.ModuleRange == range); });
                if (moduleRepartition == null)
                {
                    moduleRepartition = new ShipDesignTemplate.ModuleRepartition(module.ModuleFamily, module.Category);   
                    if (string.IsNullOrEmpty(range) == false)
                    {
                        moduleRepartition.ModuleRange = range;
                    }
                    template.ModuleRepartitions.Add(moduleRepartition);
                }

                // Weights are measured against the ship's simulation object when a ship is given,
                // so ship-level modifiers apply.
                SimulationObject ctx = null;
                if (ship != null)
                {
                    ctx = ship.SimulationObject;
                }
                float weightValue = module.GetWeight(empire, ctx) * modulePair.Value;
                moduleRepartition.Weight += weightValue;
                template.OverallWeight += weightValue;
            }
        }

        // Same teardown as the expansion version: the design is cleared after the template is
        // read, the ship keeps only its hull, and its health is reset to the new max health.
        if (needModuleRemoving)
        {
            // remove old modules before next step
            shipDesign.Clear();
            if (ship != null)
            {
                for (int i = 0; i < ship.ShipModules.Length; i++)
                {
                    ship.SimulationObject.RemoveObject(ship.ShipModules[i].SimulationObject);
                }
                ship.ShipModules = new ShipModule[0];
                ship.RefreshLocalProperties(true);
                float health = ship.GetPropertyValue(SimulationObjectProperties.MaxHealth);
                ship.SetPropertyBaseValue(SimulationObjectProperties.Health, health);
            }
        }

        return template;

    }

    /// <summary>
    /// Adds one unit of a module to both the design and a live ship, refusing it when the ship
    /// would exceed its weight or special-slot weight limit. On refusal the ship is restored and
    /// false is returned, with the design unchanged. On success the cached military power is taken
    /// from the ship and its health is reset to max health.
    /// </summary>
    public bool AddModule(Ship ship, Module module)
    {
        // try adding module
        Diagnostics.Assert(null != ship);
        Diagnostics.Assert(null != module);
        // A module already in the design is stacked by raising Count and EffectiveCount on its
        // existing ShipModule rather than adding a new simulation child.
        if (this.Modules.ContainsKey(module))
        {
            // find it in the ship and increment it's counter and check if the ship still 'fits'
            for (int i = 0; i < ship.ShipModules.Length; ++i)
            {
                if (ship.ShipModules[i].Module == module)
                {
                    ship.ShipModules[i].IncrementPropertyBaseValue(SimulationObjectProperties.Count, 1);
                    ship.ShipModules[i].IncrementPropertyBaseValue(SimulationObjectProperties.EffectiveCount, 1);
                    ship.RefreshProperties(true);
                    float weight = ship.GetPropertyValue(SimulationObjectProperties.Weight);
                    float maxWeight = ship.GetPropertyValue(SimulationObjectProperties.MaxWeight);
                    float specialModuleWeight = ship.GetPropertyValue(SimulationObjectProperties.SpecialSlotWeight);
                    float maxSpecialModuleWeight = ship.GetPropertyValue(SimulationObjectProperties.MaxSpecialSlotWeight);
                    // Either limit can reject the addition; for example, weight 11 against a max
                    // weight of 10 undoes the increment and returns false.
                    if (maxWeight < weight || maxSpecialModuleWeight < specialModuleWeight)
                    {
                        // remove module
                        ship.ShipModules[i].IncrementPropertyBaseValue(SimulationObjectProperties.Count, -1);
                        ship.ShipModules[i].IncrementPropertyBaseValue(SimulationObjectProperties.EffectiveCount, -1);
                        ship.RefreshProperties(false);
                        return false;
                    }
                    else
                    {
                        break;
                    }
                }
            }
            this.Modules[module]++;
            AddOrRemoveXmlSerializableModules_Private(module);
        }
        else
        {
            // A new module type gets its own simulation child, which is attached first so that the
            // refreshed ship properties include its weight.
            SimulationObject moduleSimulationObject = new SimulationObject(module.Name);
            module.BuildSimulationObject(moduleSimulationObject);
            ship.SimulationObject.AddObject(moduleSimulationObject);
            ship.SimulationObject.RefreshProperties();

            float weight = ship.GetPropertyValue(SimulationObjectProperties.Weight);
            float maxWeight = ship.GetPropertyValue(SimulationObjectProperties.MaxWeight);
            float specialModuleWeight = ship.GetPropertyValue(SimulationObjectProperties.SpecialSlotWeight);
            float maxSpecialModuleWeight = ship.GetPropertyValue(SimulationObjectProperties.MaxSpecialSlotWeight);
            if (maxWeight < weight || maxSpecialModuleWeight < specialModuleWeight)
            {
                ship.SimulationObject.RemoveObject(moduleSimulationObject);
                ship.SimulationObject.RefreshProperties();
                return false;
            }
            AddModule_Private(module, 1);
            AddOrRemoveXmlSerializableModules_Private(module);

            // The new array is sized from the updated dictionary, so the copied entries fill every
            // slot but the last one, and removedModuleIndex names that last slot, which receives
            // the new module. This relies on ShipModules having one entry per dictionary key
            // before the add.
            ShipModule[] newShipModules = new ShipModule[this.Modules.Count];
            Array.Copy(ship.ShipModules, newShipModules, ship.ShipModules.Length);
            int removedModuleIndex = newShipModules.Length - 1;
            newShipModules[removedModuleIndex] = new ShipModule();
            newShipModules[removedModuleIndex].Module = module;
            newShipModules[removedModuleIndex].SimulationObject = moduleSimulationObject;
            ship.ShipModules = newShipModules;
        }
        this.militaryPower = ship.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
        float health = ship.GetPropertyValue(SimulationObjectProperties.MaxHealth);
        ship.SetPropertyBaseValue(SimulationObjectProperties.Health, health);
        ship.RefreshProperties(false);
        return true;
    }

    /// <summary>
    /// Changes only the design, with no ship and no weight check, adding count units of the named
    /// module. An unknown name is logged as a warning and changes nothing. The military power cache
    /// is reset so that the next read recomputes it.
    /// </summary>
    public void AddModule(string moduleName, int count = 1)
    {
        Module module = moduleDatatable.GetValue(moduleName);
        if (module != null)
        {
            AddModule_Private(module, count);
            AddOrRemoveXmlSerializableModules_Private(module);
            militaryPower = -1f;
        }
        else
        {
            Diagnostics.LogWarning("[ShipDesign] AddModule: failed to retrieve the module '" + moduleName + "'.");
        }
    }

    /// <summary>
    /// New collections are assigned rather than cleared in place, so references obtained earlier
    /// keep the old content. The prerequisites are then rebuilt from the hull alone, which needs
    /// Hull to be set.
    /// </summary>
    public void Clear()
    {
        Modules = new Dictionary<Module, int>();
        XmlSerializableModules = new List<string>();
        UpdateResourcePrerequisites();
    }

    [Flags]
    public enum CreateShipOptions
    {
        None = 0,
        NoModules = 1 << 0,
    }

    public Ship CreateShip(int shipUID = -1)
    {
        return CreateShip(CreateShipOptions.None, shipUID);
    }

    /// <summary>
    /// Builds a new ship that keeps a reference to this design and has the given UID. Its
    /// simulation object receives the hull's properties and the "ClassShip" descriptor, then,
    /// unless NoModules is set, one child per module type with Count and EffectiveCount equal to
    /// the design's count. Design descriptors that the datatable does not resolve are skipped.
    /// </summary>
    public Ship CreateShip(CreateShipOptions options, int shipUID = -1)
    {
        Diagnostics.Assert(null != this.Hull, "[ShipDesign] CreateShip: invalid null current hull.");
        Diagnostics.Assert(null != Modules, "[ShipDesign] CreateShip: invalid null module list.");
        IDatatable<SimulationObjectDescriptor> descriptorTable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();

        Diagnostics.Assert(null != descriptorTable, "[ShipDesign] CreateShip: invalid null descriptor datatable.");

        Ship ship = Ship.CreatInstance();
        ship.ShipDesign = this;
        ship.UID = shipUID;
        string simulationObjectName = ship.ComputeSimulationObjectName();
        SimulationObject shipObject = new SimulationObject(simulationObjectName);
        ship.SimulationObject = shipObject;
        if (this.Hull != null)
        {
            this.Hull.BuildSimulationObject(shipObject);
        }

        SimulationObjectDescriptor typeDescriptor = descriptorTable.GetValue("ClassShip");
        shipObject.AddDescriptor(typeDescriptor);

        // NoModules gives a hull-only ship with an empty ShipModules array, while the design keeps
        // its modules.
        if ((options & CreateShipOptions.NoModules) != CreateShipOptions.NoModules)
        {
            // build SimulationObjects from modules
            List<ShipModule> modules = new List<ShipModule>();
            foreach (KeyValuePair<Module, int> modulePair in Modules)
            {
                SimulationObject moduleSimulationObject = new SimulationObject(modulePair.Key.Name);
                modulePair.Key.BuildSimulationObject(moduleSimulationObject);
                ShipModule module = new ShipModule();
                module.Module = modulePair.Key;
                module.SimulationObject = moduleSimulationObject;
                module.SetPropertyBaseValue(SimulationObjectProperties.Count, modulePair.Value);
                module.SetPropertyBaseValue(SimulationObjectProperties.EffectiveCount, modulePair.Value);
                module.RefreshLocalProperties(true);
                modules.Add(module);
                shipObject.AddObject(moduleSimulationObject);
            }
            ship.ShipModules = modules.ToArray();
        }
        else
        {
            Diagnostics.Log("[ShipDesign] CreateShip: with option 'NoModules'.");
            ship.ShipModules = new ShipModule[0];
        }
        if (this.Descriptors != null)
        {
            IDatatable<SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
            for (int i = 0; i < this.Descriptors.Length; i++)
            {
                SimulationObjectDescriptor descriptor = null;
                if (descriptorDatatable.TryGetValue(this.Descriptors[i], out descriptor))
                {
                    shipObject.AddDescriptor(descriptor);
                }
            }
        }

        // adding a descriptor to the ship will refresh its properties
        shipObject.RefreshProperties();
        return ship;
    }

    /// <summary>
    /// Encode the ship design to a string.
    /// </summary>
    /// <returns>The ship design encoded as a string.</returns>
    public string Encode()
    {
        // Model,ModelRevision,LocalizedName,Tags,Hull,Module,count,Module,count....
        string tagstring = Tags == null ? string.Empty : Tags.ToString();
        string encoding = string.Format("{0},{1},{2},{3},{4}", Model, ModelRevision, LocalizedName, tagstring, Hull.Name);
        string modules = ModulesToString();
        if (!string.IsNullOrEmpty(modules))
        {
            encoding = encoding + "," + modules;
        }
        return encoding;
    }

    /// <summary>
    /// Decode the ship design from a string.
    /// </summary>
    /// <param name="encoding">String containing the encoded ship design</param>
    /// <returns>A ship design.</returns>
    public static ShipDesign Decode(string encoding)
    {
        // Reads the fields back by position: model, revision, localized name, tags, hull, then
        // name/count pairs. A hull that does not resolve returns null without reading the modules.
        // Unknown module names are only warned about by AddModule. Any parse failure, such as a
        // last module name without a count, which indexes past the array, is logged and returns
        // null.
        try
        {
            string[] data = encoding.Split(',');
            ShipDesign design = new ShipDesign();
            int i = 0;
            design.Model = Convert.ToUInt32(data[i]); i++;
            design.ModelRevision = Convert.ToUInt32(data[i]); i++;
            design.LocalizedName = data[i]; i++;
            design.Tags = new Tags(data[i]); i++;
            string hullName = data[i]; i++;
            if (design.SwapHull(hullName))
            {
                for (int m = i; m < data.Length; m += 2)
                {
                    string moduleName = data[m + 0];
                    int moduleCount = Convert.ToInt32(data[m + 1]);

                    design.AddModule(moduleName, moduleCount);
                }

                return design;
            }
        }
        catch (Exception e)
        {
            Diagnostics.LogError("ShipDesign.Decode Error: \n" + e);
        }

        return null;
    }

    /// <summary>
    /// Module names are sorted with the default string comparer, so the output does not depend on
    /// the dictionary's order: counts 2 for "B" and 1 for "A" give "A,1,B,2". A design with no
    /// modules gives an empty string.
    /// </summary>
    public string ModulesToString()
    {
        string encoding = string.Empty;

        Dictionary<string, int> moduleCount = new Dictionary<string, int>();
        List<string> moduleNames = new List<string>();
        foreach (KeyValuePair<Module, int> keyvaluepair in Modules)
        {
            moduleNames.Add(keyvaluepair.Key.Name);
            moduleCount.Add(keyvaluepair.Key.Name, keyvaluepair.Value);
        }

        // Sort the ship design elements for increased readability
        moduleNames.Sort();

        foreach (string moduleName in moduleNames)
        {
            if (!string.IsNullOrEmpty(encoding))
                encoding += ",";
            encoding += string.Format("{0},{1}", moduleName, moduleCount[moduleName]);
        }

        return encoding;
    }

    /// <summary>
    /// Turns the deserialized string list into the Modules dictionary and requires a hull to be set
    /// already. Each entry is "name,count" or a bare name meaning 1. Hull prerequisites are
    /// appended to the stored list at the end, after AddModule_Private has already rebuilt it.
    /// </summary>
    public void Load()
    {
        Diagnostics.Assert(null != Hull, "[ShipDesign] Load: invalid null hull property.");

        Module module;

        // Modules
        bool resetModuleLimit = false;
        for (int i = 0; i < this.XmlSerializableModules.Count; i++)
        {
            string moduleConfig = XmlSerializableModules[i];
            int moduleCount = 1;
            // "Laser,3" splits into the name "Laser" and count 3. A count that does not parse
            // becomes 0 because TryParse writes 0 on failure.
            int moduleConfigIndex = moduleConfig.IndexOf(',');
            if (-1 != moduleConfigIndex)
            {
                int.TryParse(moduleConfig.Substring(moduleConfigIndex + 1), out moduleCount);
                moduleConfig = moduleConfig.Substring(0, moduleConfigIndex);
            }
            else
            {
                // A bare name means the list is not in "name,count" form, so the whole list is
                // rewritten from the dictionary after the loop.
                resetModuleLimit = true;
            }

            module = this.moduleDatatable.GetValue(moduleConfig);
            if (null != module)
            {
                AddModule_Private(module, moduleCount);
            }
            else
            {
                // Entries for unknown modules are dropped from the list, and the index steps back
                // so that the entry shifted into this slot is not skipped.
                this.XmlSerializableModules.RemoveAt(i);
                i--;
            }
        }
        if (resetModuleLimit)
        {
            XmlSerializableModules.Clear();
            foreach (Module m in Modules.Keys)
            {
                AddOrRemoveXmlSerializableModules_Private(m);
            }
        }

        if (this.Hull.ResourcesPrerequisites != null && this.Hull.ResourcesPrerequisites.Length > 0)
        {
            for (int j = 0; j < this.Hull.ResourcesPrerequisites.Length; ++j)
            {
                this.resourcePrerequisites.Add(this.Hull.ResourcesPrerequisites[j]);
            }
        }
    }

    /// <summary>
    /// Removes count units of a named module from the design and from the live ship. If fewer than
    /// one unit would remain, the module is removed entirely: 2 fitted with 5 removed drops it. A
    /// name found on no ShipModule returns false after a refresh.
    /// </summary>
    public bool RemoveModule(Ship ship, string moduleName, int count = 1)
    {
        Diagnostics.Assert(null != ship);
        Diagnostics.Assert(!string.IsNullOrEmpty(moduleName));

        for (int i = 0; i < ship.ShipModules.Length; ++i)
        {
            Module module = ship.ShipModules[i].Module;
            if (module.Name == moduleName)
            {
                Diagnostics.Assert(this.Modules.ContainsKey(module));

                int moduleCount = this.Modules[module] - count;
                if (0 < moduleCount)
                {
                    this.Modules[module] -= count;
                    AddOrRemoveXmlSerializableModules_Private(module);
                    ship.ShipModules[i].IncrementPropertyBaseValue(SimulationObjectProperties.Count, -count);
                    ship.ShipModules[i].IncrementPropertyBaseValue(SimulationObjectProperties.EffectiveCount, -count);
                }
                else
                {
                    this.Modules.Remove(module);
                    AddOrRemoveXmlSerializableModules_Private(module);
                    ship.SimulationObject.RemoveObject(ship.ShipModules[i].SimulationObject);
                    // Rebuilds the array without slot i in two copies: the entries before i, then
                    // the entries after i shifted down by one.
                    ShipModule[] shipModules = new ShipModule[ship.ShipModules.Length - 1];
                    Array.Copy(ship.ShipModules, 0, shipModules, 0, i);
                    Array.Copy(ship.ShipModules, i + 1, shipModules, i, ship.ShipModules.Length - i - 1);
                    ship.ShipModules = shipModules;
                }
                ship.SimulationObject.RefreshProperties();

                // Military power comes from the ship after the refresh, replacing the cached
                // value, and health is reset to the new max health.
                this.militaryPower = ship.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
                float health = ship.GetPropertyValue(SimulationObjectProperties.MaxHealth);
                ship.SetPropertyBaseValue(SimulationObjectProperties.Health, health);
                UpdateResourcePrerequisites();
                ship.RefreshProperties(false);

                return true;
            }
        }
        ship.RefreshProperties(false);
        return false;
    }

    /// <summary>
    /// Returns false and keeps the current hull when the name does not resolve to a hull.
    /// </summary>
    public bool SwapHull(string newHullName)
    {
        Hull newHull = this.hullDatatable.GetValue(newHullName);
        return SwapHull(newHull);
    }

    /// <summary>
    /// Swaps only the design's hull; modules and existing ships are untouched, and the
    /// prerequisites are rebuilt for the new hull.
    /// </summary>
    public bool SwapHull(Hull hull)
    {
        if (hull != null)
        {
            Hull = hull;
            UpdateResourcePrerequisites();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same as CheckPrerequisites, but also assigns failures.
    /// </summary>
    /// <param name="owner"></param>
    /// <param name="context"></param>
    /// <param name="failures"></param>
    /// <param name="retrofitFrom"></param>
    /// <returns></returns>
    public bool CheckPrerequisites(Empire owner, SimulationObject context, ref string failures, ShipDesign retrofitFrom = null)
    {
        // The inner overload appends failure codes to the inherited failures field. They are
        // copied out only when the check fails, so the ref argument is unchanged on success, and
        // the field is always reset to null so that the next check starts empty.
        bool checkResult = CheckPrerequisites(owner, context, retrofitFrom);
        if (!checkResult)
        {
            failures = this.failures;
        }
        this.failures = null;
        return checkResult;
    }

    /// <summary>
    /// Base override asserting that the ship design can be built.
    /// </summary>
    /// <param name="owner">Owner.</param>
    /// <param name="context">Context workaround the base ConstructibleElement.CheckPrerequisites implementation.
    /// base.CheckPrerequisites should be refactored to handle this case.</param>
    /// <returns>True when the ShipDesign has all the requested prerequisites, False otherwise.</returns>
    public bool CheckPrerequisites(Empire owner, SimulationObject context, ShipDesign retrofitFrom = null)
    {
        // A deprecated design fails at once with "obsolet", without running the base or population
        // checks.
        if (this.Deprecated)
        {
            if (!string.IsNullOrEmpty(failures))
            {
                failures += ";";
            }
            failures += "obsolet";
            return false;
        }

        // Prerequisites are recomputed from the current hull and modules just before the base
        // check runs.
        this.UpdateResourcePrerequisites();
        bool checkResult = base.CheckPrerequisites(owner, context);

        // Check planet's population
        float populationRequested = GetPopulationCost(owner, context);
        // A retrofit needs only the extra population: a new cost of 3 over an old cost of 2
        // requires 1, and a cheaper design needs a negative amount, which always passes.
        if (retrofitFrom != null)
        {
            populationRequested = GetPopulationCost(owner, context) - retrofitFrom.GetPopulationCost(owner, context);
        }

        // Available population is the context's "OverheadPopulation" property, 0 when it is
        // missing. A shortfall adds "!Colonize:population" and sets the population fail flag, in
        // addition to any failures from the base check.
        float populationAvailable = context.GetPropertyValue("OverheadPopulation", 0f);
        if (populationAvailable < populationRequested)
        {
            if (!string.IsNullOrEmpty(failures))
            {
                failures += ";";
            }
            failures += "!Colonize:population";
            prerequisitesFail.SetOn(ConstructibleElement.Fail.Pop);
            checkResult = false;
        }

        return checkResult;
    }

    /// <summary>
    /// Only the hull's availability decides this; the modules are not checked.
    /// </summary>
    public override bool CheckUnlocked(DepartmentOfScience departmentOfScience)
    {
        return !Deprecated && departmentOfScience.IsElementAvailable(Hull.Name);
    }

    /// <summary>
    /// The cost is the hull's cost plus each module's cost times its count. When an owner is given
    /// and no WeaponModule is fitted, the total is multiplied by the owner's UnarmedShipCostBonus;
    /// defense modules do not count as arming here. Example: hull 100 and two modules of 20 with no
    /// weapon give 140, and a bonus value of 0.8 gives 112.
    /// </summary>
    public override float GetCost(Empire owner = null, SimulationObjectWrapper contextWrapper = null)
    {
        // Compute the global cost of the ship (hull + modules)
        float computedGlobalCost = Hull.GetCost(owner, contextWrapper);
        bool isUnarmed = true;
        foreach (KeyValuePair<Module, int> modulePair in Modules)
        {
            computedGlobalCost += modulePair.Key.GetCost(owner, contextWrapper) * modulePair.Value;
            if (isUnarmed && modulePair.Key is WeaponModule)
            {
                isUnarmed = false;
            }
        }
        if (null != owner)
        {
            // Cost bonus for unarmed ships
            if (isUnarmed)
            {
                computedGlobalCost *= owner.GetPropertyValue(SimulationObjectProperties.UnarmedShipCostBonus);
            }
        }
        return computedGlobalCost;
    }

    public float GetColonizationModuleCount()
    {
        // Returns the count of the first module in the colonization category, as a float, or 0
        // when none is fitted.
        foreach (KeyValuePair<Module, int> modulePair in Modules)
        {
            // hackish way
            if (modulePair.Key.Category == SupportModule.ColonizationModuleCategory)
            {
                return modulePair.Value;
            }
        }

        return 0f;
    }

    /// <summary>
    /// Forwards to the strategy chosen in the constructor; 0 is returned only when no strategy is
    /// set.
    /// </summary>
    public float GetPopulationCost(Empire owner, SimulationObject context)
    {
        if (this.getPopulationCostImpl != null)
        {
            return this.getPopulationCostImpl(owner, context);
        }

        return 0f;
    }

    /// <summary>
    /// Sums each module's invasion military power times its count; the hull adds nothing.
    /// </summary>
    public float GetMilitaryPowerInvasion()
    {
        float computedMilitaryPowerInvasion = 0f;
        foreach (KeyValuePair<Module, int> modulePair in Modules)
        {
            computedMilitaryPowerInvasion += modulePair.Key.MilitaryPowerInvasion * modulePair.Value;
        }

        return computedMilitaryPowerInvasion;
    }

    /// <summary>
    /// The base descriptors come first, then the hull's, then each module type's once regardless of
    /// its count; duplicates are kept.
    /// </summary>
    public override string[] GetConstructionDescriptors()
    {
        List<string> descriptors = new List<string>(base.GetConstructionDescriptors());
        descriptors.AddRange(this.Hull.ConstructionDescriptors);
        foreach (KeyValuePair<Module, int> modulePair in Modules)
        {
            descriptors.AddRange(modulePair.Key.ConstructionDescriptors);
        }
        return descriptors.ToArray();
    }

    /// <summary>
    /// Swaps the hull and, when a ship is given, rebuilds the ship's root simulation object around
    /// the new hull. The new object is named after the design, not through
    /// ComputeSimulationObjectName. It receives the "ClassShip" descriptor and every existing
    /// child, then takes the old object's place under the same parent, and the ship's health is
    /// reset. An unknown hull name returns false and leaves the ship untouched.
    /// </summary>
    internal bool SwapHull(Ship ship, string newHullName)
    {
        if (ship == null)
        {
            return SwapHull(newHullName);
        }
        else
        {
            if (SwapHull(newHullName))
            {
                IDatatable<SimulationObjectDescriptor> descriptorTable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
                Diagnostics.Assert(null != descriptorTable, "[ShipDesign] SwapHull: invalid null descriptor datatable.");


                SimulationObject newSimulationObject = new SimulationObject(Name);
                this.Hull.BuildSimulationObject(newSimulationObject);
                SimulationObjectDescriptor typeDescriptor = descriptorTable.GetValue("ClassShip");
                newSimulationObject.AddDescriptor(typeDescriptor);
                newSimulationObject.RefreshProperties();

                // The old object is detached first so that the parent does not hold both the old
                // and the new ship object at once.
                SimulationObject currentParent = ship.SimulationObject.Parent;
                if (currentParent != null)
                {
                    currentParent.RemoveObject(ship.SimulationObject);
                }
                // Always takes the first child because RemoveObject shrinks the Objects list; the
                // loop ends when the old object is empty.
                while (ship.SimulationObject.Objects.Count != 0)
                {
                    SimulationObject child = ship.SimulationObject.Objects[0];
                    ship.SimulationObject.RemoveObject(child);
                    newSimulationObject.AddObject(child);
                }
                newSimulationObject.RefreshLocalProperties();

                if (currentParent != null)
                {
                    currentParent.AddObject(newSimulationObject);
                    currentParent.RefreshProperties();
                }

                ship.SimulationObject = newSimulationObject;
                ship.ResetHealth();
                return true;
            }
            else
            {
                return false;
            }
        }
    }

    #endregion

    /// <summary>
    /// Adds to an existing count or inserts a new entry, with no check on the count's value, then
    /// rebuilds the prerequisites, which needs Hull to be set. A null module does nothing.
    /// </summary>
    private void AddModule_Private(Module module, int count = 1)
    {
        if (module != null)
        {
            if (this.Modules.ContainsKey(module))
            {
                this.Modules[module] += count;
            }
            else
            {
                this.Modules.Add(module, count);
            }
            UpdateResourcePrerequisites();
        }
    }

    /// <summary>
    /// Brings the serialized entry for one module in line with the dictionary: matching "name,"
    /// entries are removed, and if the module still has a positive count one "name,count" entry is
    /// appended. The trailing comma keeps "Laser" from matching "LaserX". Example: a count of 3
    /// gives "Laser,3"; a module that was removed leaves no entry.
    /// </summary>
    private void AddOrRemoveXmlSerializableModules_Private(Module module)
    {
        if (module != null)
        {
            string moduleWithCountTag = module.Name + ",";
            for (int i = 0; i < XmlSerializableModules.Count; i++)
            {
                if (XmlSerializableModules[i].StartsWith(moduleWithCountTag))
                {
                    this.XmlSerializableModules.RemoveAt(i);
                }
            }
            // the check on the dictionary after remove exist is intended to verify the correcteness of the code,
            // not delete it as it seems redondant. We want to be sure both Dictionary are synchronised
            if (this.Modules.ContainsKey(module))
            {
                int moduleCount = this.Modules[module];
                if (0 < moduleCount)
                {
                    this.XmlSerializableModules.Add(module.Name + "," + moduleCount.ToString());
                }
            }
        }
    }

    /// <summary>
    /// Builds the union of the hull's prerequisites and every module's, hull first and then in
    /// dictionary order, without duplicates, and stores it through the ResourcesPrerequisites
    /// setter. It reads this.Hull, so a hull must be set.
    /// </summary>
    private void UpdateResourcePrerequisites()
    {
        List<StaticString> newResourcePrerequisites = new List<StaticString>();
        if (this.Hull.ResourcesPrerequisites != null)
        {
            for (int k = 0; k < this.Hull.ResourcesPrerequisites.Length; ++k)
            {
                if (!newResourcePrerequisites.Contains(this.Hull.ResourcesPrerequisites[k]))
                {
                    newResourcePrerequisites.Add(this.Hull.ResourcesPrerequisites[k]);
                }
            }
        }

        foreach (KeyValuePair<Module, int> modulePair in Modules)
        {
            if (modulePair.Key.ResourcesPrerequisites != null)
            {
                for (int k = 0; k < modulePair.Key.ResourcesPrerequisites.Length; ++k)
                {
                    if (!newResourcePrerequisites.Contains(modulePair.Key.ResourcesPrerequisites[k]))
                    {
                        newResourcePrerequisites.Add(modulePair.Key.ResourcesPrerequisites[k]);
                    }
                }
            }
        }
        ResourcesPrerequisites = newResourcePrerequisites.ToArray();
    }

    /// <summary>
    /// Uses each module's fixed PopulationCost times its count, ignoring owner and context; a
    /// module costing 1 fitted twice gives 2.
    /// </summary>
    private float GetPopulationCost_Vanilla(Empire owner, SimulationObject context)
    {
        float populationCost = 0f;
        foreach (KeyValuePair<Module, int> modulePair in Modules)
        {
            populationCost += modulePair.Key.PopulationCost * modulePair.Value;
        }
        return populationCost;
    }
}
