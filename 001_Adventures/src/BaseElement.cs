/*
 * Defines a constructible element loaded from XML: a name, a cost, descriptor lists, resource
 * requirements and prerequisite paths. Array properties are stored as one separator-joined string
 * in XML and split back on load. The CheckPrerequisites overloads form a chain: the outer ones
 * create an InterpreterContext, and the innermost evaluates the path expression, uniqueness and
 * resources. The innermost also builds a failure string in a static builder and sets flags in
 * prerequisitesFail; the outer overloads then read that state back. Cost methods scale the base
 * Cost by strategic-resource bonuses or by per-object bonus properties.
 */
using Cyrotor;
using System;
using System.Text;
using System.Xml.Serialization;
using UnityEngine;

[XmlInclude(typeof(ConstructibleElement_SystemImprovement))]
public abstract class BaseElement : IDatatableElement
{
    /// <summary>
    /// Starts both descriptor arrays empty rather than null, so a new element serializes to an
    /// empty string and uniqueness checks run no loop.
    /// </summary>
    public BaseElement()
    {
        this.Descriptors = new string[0];
        this.ConstructionDescriptors = new string[0];
    }

    /// <summary>
    /// Chains to the parameterless constructor first, so the descriptor arrays are initialized
    /// before Name is set.
    /// </summary>
    public BaseElement(string name) : this()
    {
        global::Diagnostics.Assert(!string.IsNullOrEmpty(name), "Corruption.");
        this.Name = name;
    }

    [XmlIgnore]
    public string[] ConstructionDescriptors
    {
        get;
        set;
    }

    [XmlElement("ConstructionDescriptors")]
    public string XmlSerializableConstructionDescriptors
    {
        // Joins the entries with the first separator only. For example, ["A", "B"] gives "A;B",
        // and an empty array gives "".
        get
        {
            if (this.ConstructionDescriptors != null)
            {
                StringBuilder stringBuilder = new StringBuilder();
                for (int i = 0; i < this.ConstructionDescriptors.Length; i++)
                {
                    stringBuilder.Append(this.ConstructionDescriptors[i]);
                    if (i < this.ConstructionDescriptors.Length - 1)
                    {
                        stringBuilder.Append(ElementSeparators[0]);
                    }
                }
                return stringBuilder.ToString();
            }
            return string.Empty;
        }

        set
        {
            // Splits on both ';' and ',' and drops empty pieces. For example, "A,B;;C" loads as
            // ["A", "B", "C"].
            this.ConstructionDescriptors = value.Split(ElementSeparators, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    [XmlIgnore]
    public string[] Descriptors
    {
        get;
        set;
    }

    [XmlElement("Descriptors")]
    public string XmlSerializableDescriptors
    {
        // Uses the same join as ConstructionDescriptors; these descriptors are the paths that
        // CheckIsUnique tests against the context.
        get
        {
            if (this.Descriptors != null)
            {
                StringBuilder stringBuilder = new StringBuilder();
                for (int i = 0; i < this.Descriptors.Length; i++)
                {
                    stringBuilder.Append(this.Descriptors[i]);
                    if (i < this.Descriptors.Length - 1)
                    {
                        stringBuilder.Append(ElementSeparators[0]);
                    }
                }
                return stringBuilder.ToString();
            }
            return string.Empty;
        }

        set
        {
            this.Descriptors = value.Split(ElementSeparators, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    /// <summary>
    /// An element is unlocked only when the science department reports its Name as available.
    /// </summary>
    public virtual bool CheckUnlocked(DepartmentOfScience departmentOfScience)
    {
        return departmentOfScience.IsElementAvailable(this.Name);
    }

    /// <summary>
    /// Wraps the context in a fresh InterpreterContext and defers to the overload below.
    /// </summary>
    public virtual bool CheckAIPrerequisites(Empire owner, SimulationObject context)
    {
        InterpreterContext interpreter = new InterpreterContext(context);
        return this.CheckAIPrerequisites(owner, interpreter);
    }

    /// <summary>
    /// A null or empty AIPathsPrerequisites means no AI restriction, so the result is true. A path
    /// that returns anything but a bool is logged and also leaves the result true.
    /// </summary>
    public virtual bool CheckAIPrerequisites(Empire owner, InterpreterContext interpreter)
    {
        bool prerequisitesMet = true;
        if (this.AIPathsPrerequisites != null && this.AIPathsPrerequisites.Length > 0)
        {
            string[] infix = global::Interpreter.InfixTransform(this.AIPathsPrerequisites);
            object result = global::Interpreter.Execute(infix, interpreter);
            if (result != null && result is bool)
            {
                prerequisitesMet = ((bool) result);
            }
            else
            {
                global::Diagnostics.LogWarning(string.Concat(new string[]
                {
                    "[BaseElement] CheckPrerequisites: Path check does not return a boolean.element name:",
                    this.Name,
                    ", path:",
                    this.AIPathsPrerequisites,
                    ", value type:",
                    (result != null) ? result.GetType().ToString() : "null",
                    ", value.ToString():",
                    (result != null) ? result.ToString() : "null"
                }));
            }
        }

        return prerequisitesMet;
    }

    /// <summary>
    /// Follows the same rules as CheckAIPrerequisites but evaluates ScrapPathsPrerequisites: an
    /// empty path allows scrapping, and a non-boolean result is logged and still allows it.
    /// </summary>
    public virtual bool CheckScrapPrerequisites(Empire owner, InterpreterContext interpreter)
    {
        bool prerequisitesMet = true;
        if (this.ScrapPathsPrerequisites != null && this.ScrapPathsPrerequisites.Length > 0)
        {
            string[] infix = global::Interpreter.InfixTransform(this.ScrapPathsPrerequisites);
            object result = global::Interpreter.Execute(infix, interpreter);
            if (result != null && result is bool)
            {
                prerequisitesMet = ((bool) result);
            }
            else
            {
                global::Diagnostics.LogWarning(string.Concat(new string[]
                {
                    "[BaseElement] CheckScrapPrerequisites: Path check does not return a boolean.element name:",
                    this.Name,
                    ", path:",
                    this.ScrapPathsPrerequisites,
                    ", value type:",
                    (result != null) ? result.GetType().ToString() : "null",
                    ", value.ToString():",
                    (result != null) ? result.ToString() : "null"
                }));
            }
        }

        return prerequisitesMet;
    }

    public virtual bool CheckPrerequisites(Empire owner, SimulationObject context, ref string failures, ref BitField prerequisitesFail)
    {
        // Clears the instance flags first, so flags from an earlier check do not appear in this
        // result. The other overloads do not clear them, and their flags accumulate.
        this.prerequisitesFail.ClearField();
        bool result = this.CheckPrerequisites(owner, context, ref failures);
        if (!result)
        {
            // Hands back the flags only on failure; on success the caller's BitField is left as it
            // was.
            prerequisitesFail = this.prerequisitesFail;
        }
        return result;
    }

    public virtual bool CheckPrerequisites(Empire owner, SimulationObject context, ref string failures)
    {
        bool result = this.CheckPrerequisites(owner, context);
        if (!result)
        {
            // Reads the text that the innermost overload stored, then resets the field to null, so
            // the field holds text only between those two steps.
            failures = this.failures;
        }
        this.failures = null;
        return result;
    }

    public virtual bool CheckPrerequisites(Empire owner, SimulationObject context)
    {
        InterpreterContext interpreter = new InterpreterContext(context);
        return this.CheckPrerequisites(owner, context, interpreter);
    }

    public virtual bool CheckPrerequisites(Empire owner, SimulationObject context, InterpreterContext interpreter)
    {
        bool prerequisitesMet = true;
        // The builder is static and shared by every element, so it is emptied here and read into
        // this.failures at the end of the same call.
        BaseElement.failureBuilder.Length = 0;
        if (this.PathsPrerequisites != null && this.PathsPrerequisites.Length > 0)
        {
            string[] infix = global::Interpreter.InfixTransform(this.PathsPrerequisites);
            object result = global::Interpreter.Execute(infix, interpreter);
            if (result != null && result is bool)
            {
                prerequisitesMet = ((bool) result);
            }
            else
            {
                // A non-boolean result keeps prerequisitesMet true, so a badly typed path never
                // blocks building.
                global::Diagnostics.LogWarning("[BaseElement] CheckPrerequisites: Path check does not return a boolean value." + ((result != null) ? result.GetType().ToString() : "null"));
            }
            // Each failing check adds a segment starting with '!' and the mask name, separated by
            // ';'. A full failure looks like "!Path;!IsUnique:x;!Resource:a,b".
            if (!prerequisitesMet)
            {
                if (BaseElement.failureBuilder.Length > 0)
                {
                    BaseElement.failureBuilder.Append(';');
                }
                BaseElement.failureBuilder.Append('!');
                BaseElement.failureBuilder.Append(BaseElement.PrerequisitesFailMask.Path.ToString());
                this.prerequisitesFail.SetOn((BitField.Flag)BaseElement.PrerequisitesFailMask.Path);
            }
        }
        // Uniqueness is tested only for elements flagged IsUnique. With the empty descriptor array
        // from the constructor, the check passes.
        if (this.IsUnique && this.Descriptors != null)
        {
            string uniqueFailure = string.Empty;
            bool isUnique = this.CheckIsUnique(owner, context, out uniqueFailure);
            prerequisitesMet &= isUnique;
            if (!isUnique)
            {
                if (BaseElement.failureBuilder.Length > 0)
                {
                    BaseElement.failureBuilder.Append(';');
                }
                BaseElement.failureBuilder.Append('!');
                BaseElement.failureBuilder.Append(BaseElement.PrerequisitesFailMask.IsUnique.ToString());
                BaseElement.failureBuilder.Append(':');
                BaseElement.failureBuilder.Append(uniqueFailure);
                this.prerequisitesFail.SetOn((BitField.Flag)BaseElement.PrerequisitesFailMask.IsUnique);
            }
        }
        // In a blockaded star system every listed resource must be present on a planet of the
        // context's system. Otherwise, or with a null context, the empire's stock counts.
        if (this.ResourcesPrerequisites != null && this.ResourcesPrerequisites.Length > 0)
        {
            BaseElement.resourceFailureBuilder.Length = 0;
            SimulationObjectPropertyPath simulationObjectPropertyPath = new SimulationObjectPropertyPath("../ClassStarSystem,StarSystemStatusBlocus");
            bool isBlockaded = context != null && simulationObjectPropertyPath.CheckValidity(context);
            bool resourcesAvailable = true;
            // In the blockaded case, missing resource names are collected only when this.failures
            // holds a string from an earlier call.
            if (isBlockaded)
            {
                string planetPathPrefix = "../ClassStarSystem/ClassPlanet,";
                for (int i = 0; i < this.ResourcesPrerequisites.Length; i++)
                {
                    // The path matches when a planet in the context's star system carries the
                    // named resource.
                    simulationObjectPropertyPath = new SimulationObjectPropertyPath(planetPathPrefix + this.ResourcesPrerequisites[i]);
                    bool resourcePresent = simulationObjectPropertyPath.CheckValidity(context);
                    if (!resourcePresent && this.failures != null)
                    {
                        if (BaseElement.resourceFailureBuilder.Length > 0)
                        {
                            BaseElement.resourceFailureBuilder.Append(',');
                        }
                        BaseElement.resourceFailureBuilder.Append(this.ResourcesPrerequisites[i]);
                    }
                    resourcesAvailable &= resourcePresent;
                }
            }
            else
            {
                for (int j = 0; j < this.ResourcesPrerequisites.Length; j++)
                {
                    int resourceEmpireStock = owner.DepartmentOfCommerce.GetResourceEmpireStock(this.ResourcesPrerequisites[j]);
                    // A stock of zero or less counts as missing. Every missing resource is listed,
                    // not just the first, and each one sets the result to false.
                    if (resourceEmpireStock <= 0)
                    {
                        resourcesAvailable = false;
                        if (BaseElement.resourceFailureBuilder.Length > 0)
                        {
                            BaseElement.resourceFailureBuilder.Append(',');
                        }
                        BaseElement.resourceFailureBuilder.Append(this.ResourcesPrerequisites[j]);
                    }
                }
            }
            // Adds the comma-separated list of missing resources after the Resource mask name, for
            // example "!Resource:a,b".
            if (!resourcesAvailable)
            {
                if (BaseElement.failureBuilder.Length > 0)
                {
                    BaseElement.failureBuilder.Append(';');
                }
                BaseElement.failureBuilder.Append('!');
                BaseElement.failureBuilder.Append(BaseElement.PrerequisitesFailMask.Resource.ToString());
                BaseElement.failureBuilder.Append(':');
                BaseElement.failureBuilder.Append(BaseElement.resourceFailureBuilder);
                this.prerequisitesFail.SetOn((BitField.Flag)BaseElement.PrerequisitesFailMask.Resource);
            }
            prerequisitesMet &= resourcesAvailable;
        }
        // Stores the text for the ref string overload to read back. It is an empty string when
        // every check passed.
        this.failures = BaseElement.failureBuilder.ToString();
        return prerequisitesMet;
    }

    public virtual float GetCost(Empire owner, SimulationObjectWrapper contextWrapper)
    {
        // Multiplies the base cost by the resource multiplier. For example, a Cost of 100 with a
        // lowest bonus of -0.25 gives 75.
        return this.Cost * this.GetResourceBonusCost(owner, contextWrapper);
    }

    /// <summary>
    /// Returns a cost multiplier from 0 to 1. Only the most negative production bonus counts, and
    /// positive bonuses are ignored because lowestBonus starts at 0. For example, bonuses of -0.25
    /// and -0.5 give 1 + (-0.5) = 0.5.
    /// </summary>
    public float GetResourceBonusCost(Empire owner, SimulationObjectWrapper contextWrapper)
    {
        // Returns 1, meaning no change, when there is no owner or no resource requirement.
        if (owner == null || this.ResourcesPrerequisites == null || 0 >= this.ResourcesPrerequisites.Length)
        {
            return 1f;
        }
        // Uses the context as a star system, or falls back to a planet's star system. For any
        // other context the bonus lookup gets a null system.
        StarSystem starSystem = contextWrapper as StarSystem;
        if (starSystem == null && contextWrapper is Planet)
        {
            Planet planet = contextWrapper as Planet;
            starSystem = planet.StarSystem;
        }
        float lowestBonus = 0f;
        for (int i = 0; i < this.ResourcesPrerequisites.Length; i++)
        {
            float strategicResourceProductionBonus = owner.DepartmentOfCommerce.GetStrategicResourceProductionBonus(this.ResourcesPrerequisites[i], starSystem);
            if (strategicResourceProductionBonus < lowestBonus)
            {
                lowestBonus = strategicResourceProductionBonus;
            }
        }
        // The clamp keeps the multiplier at or above 0. For example, a bonus of -1.5 gives 1 +
        // (-1.5) = -0.5, which becomes 0.
        return Mathf.Clamp(1f + lowestBonus, 0f, 1f);
    }

    /// <summary>
    /// Multiplies the bonus property values of the context and, for a planet, of its star system.
    /// An absent property leaves the factor unchanged. For example, a planet value of 0.8 and a
    /// system value of 0.5 give 0.4. A null context gives 1.
    /// </summary>
    public virtual float GetBonusCost(SimulationObjectWrapper contextWrapper, StaticString bonusPropertyName)
    {
        if (contextWrapper == null)
        {
            return 1f;
        }
        float bonusFactor = 1f;
        SimulationObjectProperty bonusProperty = contextWrapper.SimulationObject.GetProperty(bonusPropertyName);
        if (bonusProperty != null)
        {
            bonusFactor *= contextWrapper.SimulationObject.GetPropertyValue(bonusPropertyName, 0f);
        }
        if (contextWrapper is Planet)
        {
            Planet planet = contextWrapper as Planet;
            contextWrapper = planet.StarSystem;
            // Asserts that the planet has a star system, because the property lookup below reads
            // through it.
            global::Diagnostics.Assert(contextWrapper != null, "[BaseElement] GetCost: planet found without a star system associated.");
            bonusProperty = contextWrapper.SimulationObject.GetProperty(bonusPropertyName);
            if (bonusProperty != null)
            {
                bonusFactor *= contextWrapper.SimulationObject.GetPropertyValue(bonusPropertyName, 0f);
            }
        }
        return bonusFactor;
    }

    /// <summary>
    /// The element counts as unique only if none of its descriptor paths matches the context; any
    /// single match makes the result false.
    /// </summary>
    protected virtual bool CheckIsUnique(Empire owner, SimulationObject context, out string uniquefailure)
    {
        uniquefailure = string.Empty;
        bool isUnique = true;
        bool descriptorAbsent = true;
        for (int i = 0; i < this.Descriptors.Length; i++)
        {
            SimulationObjectPropertyPath simulationObjectPropertyPath = new SimulationObjectPropertyPath(this.Descriptors[i]);
            descriptorAbsent = !simulationObjectPropertyPath.CheckValidity(context);
            // Matching descriptor paths are listed, comma-separated, only when this.failures is
            // non-null at that point.
            if (!descriptorAbsent && this.failures != null)
            {
                if (!string.IsNullOrEmpty(uniquefailure))
                {
                    uniquefailure += ",";
                }
                uniquefailure += simulationObjectPropertyPath.ToString();
            }
            isUnique &= descriptorAbsent;
        }
        return isUnique;
    }

    /// <summary>
    /// Name is kept as a StaticString and reaches XML through XmlSerializableName as a plain string
    /// attribute.
    /// </summary>
    [XmlIgnore]
    public virtual StaticString Name
    {
        get;
        set;
    }

    [XmlAttribute("Name")]
    public virtual string XmlSerializableName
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

    /// <summary>
    /// Only derived types can set Category; XML-facing classes expose it through their own
    /// attribute properties.
    /// </summary>
    [XmlIgnore]
    public StaticString Category
    {
        get;
        protected set;
    }

    [XmlIgnore]
    public virtual StaticString UserFriendlyName
    {
        get
        {
            return this.Name;
        }
    }

    [XmlAttribute("Cost")]
    public virtual float Cost
    {
        get;
        set;
    }

    /// <summary>
    /// Resource names are stored as StaticString. In XML they are one separator-joined string,
    /// converted by the property below.
    /// </summary>
    [XmlIgnore]
    public virtual StaticString[] ResourcesPrerequisites
    {
        get;
        set;
    }

    [XmlElement("ResourcesPrerequisites")]
    public virtual string XmlSerializableResourcesPrerequisites
    {
        get
        {
            if (this.ResourcesPrerequisites != null)
            {
                StringBuilder stringBuilder = new StringBuilder();
                for (int i = 0; i < this.ResourcesPrerequisites.Length; i++)
                {
                    stringBuilder.Append(this.ResourcesPrerequisites[i]);
                    if (i < this.ResourcesPrerequisites.Length - 1)
                    {
                        stringBuilder.Append(ElementSeparators[0]);
                    }
                }
                return stringBuilder.ToString();
            }
            return string.Empty;
        }

        set
        {
            string[] resourceNames = value.Split(ElementSeparators, StringSplitOptions.RemoveEmptyEntries);
            // Allocates a new array sized to the split result, so loading replaces any earlier
            // list instead of appending to it.
            this.ResourcesPrerequisites = new StaticString[resourceNames.Length];
            for (int i = 0; i < resourceNames.Length; i++)
            {
                this.ResourcesPrerequisites[i] = resourceNames[i];
            }
        }
    }

    [XmlIgnore]
    public virtual AIParametersDatatableElement AIParameters
    {
        // Loads the parameters lazily on first access and caches them. If the datatable is
        // missing, the getter returns null without caching, so later calls look again.
        get
        {
            if (this.aiParameters == null)
            {
                IAIParametersDatatable datatable = _Datatables.GetDatatable<IAIParametersDatatable>();
                if (datatable == null)
                {
                    global::Diagnostics.LogWarning("The Constructible " + this.Name + " has no AIParameters in the database.");
                    return null;
                }
                this.aiParameters = datatable.GetValue(this.Name);
                if (this.aiParameters == null)
                {
                    global::Diagnostics.LogWarning("The Constructible " + this.Name + " has no AIParameters in the database.");
                    // If the datatable has no entry for this Name, a default element named after
                    // this element is cached, so the warning is logged only once.
                    this.aiParameters = new AIParametersDatatableElement();
                    this.aiParameters.Name = this.Name;
                }
            }
            return this.aiParameters;
        }
    }

    [XmlElement("Gui")]
    public virtual _GuiDatatableElement _GuiDatatableElement
    {
        get;
        set;
    }

    [XmlAttribute("IsUnique")]
    public bool IsUnique
    {
        get;
        set;
    }

    /// <summary>
    /// This is an expression string that CheckPrerequisites converts with InfixTransform and
    /// executes. A null or empty value skips the path check.
    /// </summary>
    [XmlElement("PathsPrerequisites")]
    public string PathsPrerequisites
    {
        get;
        set;
    }

    [XmlElement("ScrapPathsPrerequisites")]
    public string ScrapPathsPrerequisites
    {
        get;
        set;
    }

    [XmlElement("AIPathsPrerequisites")]
    public string AIPathsPrerequisites
    {
        get;
        set;
    }

    /// <summary>
    /// Failure flags set by CheckPrerequisites, one bit per PrerequisitesFailMask value. They are
    /// cleared only by the ref BitField overload.
    /// </summary>
    protected BitField prerequisitesFail = default(BitField);

    /// <summary>
    /// Failure text from the last innermost CheckPrerequisites call. It is reset to null by the ref
    /// string overload after that overload reads it.
    /// </summary>
    protected string failures;

    /// <summary>
    /// Both characters split stored lists on load; only the first, ';', joins them when saving.
    /// </summary>
    public static char[] ElementSeparators = new char[]
    {
        ';', 
        ','
    };

    /// <summary>
    /// Static builders are shared by all instances; each CheckPrerequisites call resets them before
    /// use.
    /// </summary>
    private static StringBuilder failureBuilder = new StringBuilder();

    private static StringBuilder resourceFailureBuilder = new StringBuilder();

    private AIParametersDatatableElement aiParameters;

    /// <summary>
    /// Values are cast to BitField flags, and their names are written into the failure text.
    /// </summary>
    public enum PrerequisitesFailMask
    {
        IsUnique = 1,
        Resource = 2,
        Path = 4,
        OverheadPopulation = 8,
        Overweight = 16,
        Special = 18,
        RangeUnicityPerClass = 32
    }
}
