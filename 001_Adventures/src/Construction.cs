/*
 * Tracks one queued build of a constructible element in a star system or planet context, along
 * with its progress, boost flag, buy pricing values and a UID. Each constructor sets Context and a
 * matching ContextString before calling Initialize. Initialize needs the context to reach the
 * owning empire's DepartmentOfIndustry. UIDs come from that department's NextFreeConstructionUID
 * counter: GetUID advances it and RollbackUID steps it back.
 */
using System;


public class Construction
{
    /// <summary>
    /// These boost values are fixed constants returned by GetBoostMultiplier and GetBoostExponent.
    /// The buy values, by contrast, are read from the registry.
    /// </summary>
    private const float BoostMultiplier = 0.333333f;
    private const float BoostExponent = 1.25f;

    /*
     * Construction constructor
     */
    public Construction(ConstructibleElement element, Tags tags, string contextString, int forceUID = -2)
    {
        this.ConstructibleElement = element;
        this.ConstructionTags = tags;
        this.ContextString = contextString;

        // The context string is either "star" or "star,planet". The first value indexes the
        // galaxy's star systems and the optional second value indexes that system's planets. For
        // example, "4,2" means planet 2 of star system 4. int.Parse throws on a value that is not
        // a number.
        string[] contextStringValues = contextString.Split(',');
        int contextStarIndex = int.Parse(contextStringValues[0]);

        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);

        StarSystem context = gameService.Game.Galaxy.StarSystems[contextStarIndex];
        this.Context = context;

        // the construction context is a planetary one
        if (contextStringValues.Length > 1)
        {
            int contextPlanetIndex = int.Parse(contextStringValues[1]);
            // A second value replaces the system-level context with the planet, so a single value
            // keeps the construction at system level.
            this.Context = context.Planets[contextPlanetIndex];
        }

        // Initialize must run after Context is set, because GetUID resolves the department of
        // industry through Context.
        this.Initialize(forceUID);
    }
	public Construction(ConstructibleElement element, Tags tags, StarSystem context, int forceUID = -2)
    {
        this.ConstructibleElement = element;
        this.ConstructionTags = tags;
        this.Context = context;

        // This writes the same format that the string constructor parses, so the string alone is
        // enough to rebuild the context.
        this.ContextString = context.Index.ToString();
        this.Initialize(forceUID);
    }
    public Construction(ConstructibleElement element, Tags tags, Planet context, int forceUID = -2)
    {
        this.ConstructibleElement = element;
        this.ConstructionTags = tags;
        this.Context = context;

        // Star index first, then planet index. For example, planet 2 of star system 4 gives "4,2".
        this.ContextString = context.StarSystem.Index + "," + context.Index;
        this.Initialize(forceUID);
    }


    private void Initialize(int forceUID)
    {
        this.Boosted = false;
        this.Progress = 0.0f;

        // -1 means the construction gets no UID. -2, the default, draws the next free UID from the
        // department. Any other value is used as given and leaves the counter untouched.
        switch (forceUID)
        {
            case -1:
                this.UID = -1;
                break;
            case -2:
                this.UID = this.GetUID();
                break;
            default:
                this.UID = forceUID;
                break;
        }

        IGameService gameService = _Services.GetService<IGameService>();
        Registry registry = gameService.GameInfo.Registry; 

        // Each construction reads these values from the game registry once, at creation.
        this.buyMultiplier = registry.GetValue<float>("/Game/Empire/Agencies/DepartmentOfIndustry/Construction/BuyMultiplier");
        this.buyExponent = registry.GetValue<float>("/Game/Empire/Agencies/DepartmentOfIndustry/Construction/BuyExponent");
    }
    /*
     * Getter/setter
     */
    public float BuyMultiplier
    {
        get  { return this.buyMultiplier; }
        private set { this.buyMultiplier = value; }
    }
    private float buyMultiplier;


    public float BuyExponent
    {
        get  { return this.buyExponent; }
        private set { this.buyExponent = value; }
    }
    private float buyExponent;


    public string ContextString { get; private set; }

    public SimulationObjectWrapper Context { get; private set; }

    public int UID { get; private set; }

    public ConstructibleElement ConstructibleElement { get; set; }

    public Tags ConstructionTags { get; set; }

    /// <summary>
    /// Overwrites the UID without touching the department's counter.
    /// </summary>
    public void ForceUID(int uid) {
        UID = uid;
    }


    public bool Locked {get;set; }    
    /*
     * Used when construction is discarded. We want the next construction to take this one place.
     */
    public void RollbackUID()
    {
        DepartmentOfIndustry doi = GetDepartmentOfIndustry();
        Diagnostics.Assert(null != doi, "depOfInd != null");
        // The counter is only decremented above 0. That leaves 0 in place and keeps -1 as the
        // marker for disabled allocation, so the next GetUID reissues the last value.
        if (0 < doi.NextFreeConstructionUID)
        {
            doi.NextFreeConstructionUID --;
        }
    }

    /*
     * Up to date DepartementOfIndustry according to construction context
     */
    private DepartmentOfIndustry GetDepartmentOfIndustry()
    {
        DepartmentOfIndustry depOfIndus = null;

        // A star system context uses its own empire. A planet context goes through its star
        // system's empire. Any other context yields null, and the asserts in GetUID and
        // RollbackUID then fire.
        StarSystem sscontext = Context as StarSystem;
        if (null != sscontext)
        {
            return depOfIndus = sscontext.Empire.DepartmentOfIndustry;
        }

        Planet pcontext = Context as Planet;
        if (null != pcontext)
        {
            return depOfIndus = pcontext.StarSystem.Empire.DepartmentOfIndustry;
        }

        return null;
    }


    /*
     * Function to update the next UID and return the next free UID
     */
    private int GetUID()
    {
        DepartmentOfIndustry depOfIndus = GetDepartmentOfIndustry();

        Diagnostics.Assert(null != depOfIndus, "depOfInd != null");

        int uid;

        // A counter of -1 disables allocation. Otherwise the post-increment returns the current
        // value and then advances it: a counter of 7 yields UID 7 and becomes 8.
        if (depOfIndus.NextFreeConstructionUID == -1)
        {
            uid = -1;
        }
        else
        {
            uid = depOfIndus.NextFreeConstructionUID++;
        }

        return uid;
    }

    /*
     * Boost the construction (by adding players or repeated construction to it).
     */
    public void Boost()
    {
        // Boosting is one-way; nothing in this class sets Boosted back to false.
        if (!this.Boosted)
        {
            this.Boosted = true;
        }
    }


    public float GetBoostMultiplier()
    {
        return BoostMultiplier;
    }


    public float GetBoostExponent()
    {
        return BoostExponent;
    }


    /// <summary>
    /// Initialize resets Progress to 0; this class never advances it.
    /// </summary>
    public float Progress { get; set; }

    /*
     * Is this construction boosted ?
     */
    public bool Boosted { get; private set; }

	

}
