/*
 * Turns a galaxy description into a parsed Galaxy on a BackgroundWorker thread. When built from
 * file paths, it first runs an external generator plugin that writes an XML file, and then loads
 * that file. The plugin is tried as a managed assembly, and as a native library if that load
 * fails. When built from an XmlDocument or XmlNode, it goes straight to parsing. Parsing fills the
 * Galaxy property in a fixed order, and later steps index into arrays built by earlier ones. The
 * outcome is returned through the worker's Result as a GalaxyGeneratorResult, or as null when
 * generation or reading the output fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Xml;
using UnityEngine;

public class GalaxyGenerator : BackgroundWorker, IDisposable
{

    #region Constants

    /// <summary>
    /// Name of the root element of the generation output. Both the XmlDocument constructor and the
    /// External output load look it up.
    /// </summary>
    public static StaticString XmlRootName = "GenerationOutput";

    /// <summary>
    /// Evaluates to "./GenerationOutput", which selects the root element as a child of a loaded
    /// XmlDocument.
    /// </summary>
    public static StaticString XPath = "./" + XmlRootName;

    #endregion


    #region Instance members

    /// <summary>
    /// Stays null until GenerateGalaxy fetches it just before parsing. ParseSystem, ParsePlanet and
    /// ParseMoon read star, planet, moon, resource and anomaly descriptors from it, so they must
    /// not run earlier.
    /// </summary>
    IDatatable<SimulationObjectDescriptor> simulationObjectDescriptorDatatable;

    /// <summary>
    /// Fetched at the same time as the descriptor datatable. ParsePlanet uses it to resolve the
    /// names of strategic and luxury resources.
    /// </summary>
    IDatatable<Resource> resourceDatatable;


    /// <summary>
    /// The five path fields are set only by the path constructor and stay empty for XML sources.
    /// They are passed to the plugin, and the output path is read back afterwards.
    /// </summary>
    string galaxySettingsFilePath = string.Empty;

    string galaxyShapesFilePath = string.Empty;

    string galaxyOptionsFilePath = string.Empty;

    string galaxyConfigurationFilePath = string.Empty;

    string galaxyOutputFilePath = string.Empty;

    /// <summary>
    /// Set once by Dispose(bool), so repeated Dispose calls and the finalizer do nothing after the
    /// first call.
    /// </summary>
    bool disposed = false;

    #endregion


    #region Constructor, destructor

    /// <summary>
    /// Selects the External mode, in which GenerateGalaxy runs the plugin with these paths and then
    /// parses the file at pathToOutputFile.
    /// </summary>
    public GalaxyGenerator(string pathToSettingsFile, string pathToShapesFile,
                        string pathToOptionsFile, string pathToConfigurationFile,
                        string pathToOutputFile)
    {
        Diagnostics.Assert(false == string.IsNullOrEmpty(pathToSettingsFile));
        Diagnostics.Assert(false == string.IsNullOrEmpty(pathToShapesFile));
        Diagnostics.Assert(false == string.IsNullOrEmpty(pathToConfigurationFile));
        Diagnostics.Assert(false == string.IsNullOrEmpty(pathToConfigurationFile));
        Diagnostics.Assert(false == string.IsNullOrEmpty(pathToOutputFile));

        galaxySettingsFilePath = pathToSettingsFile;
        galaxyShapesFilePath = pathToShapesFile;
        galaxyOptionsFilePath = pathToOptionsFile;
        galaxyConfigurationFilePath = pathToConfigurationFile;
        galaxyOutputFilePath = pathToOutputFile;

        Source = GalaxyGeneratorSource.External;
        // BackgroundWorker.ReportProgress throws InvalidOperationException unless this flag is
        // set, and GenerateGalaxy reports progress several times.
        WorkerReportsProgress = true;
    }

    /// <summary>
    /// Selecting XmlRootName relative to the document returns the root element only when that
    /// element is named GenerationOutput; otherwise Node is null and the assert fires.
    /// </summary>
    public GalaxyGenerator(XmlDocument document)
    {
        Diagnostics.Assert(null != document);

        Node = document.SelectSingleNode(XmlRootName);
        Diagnostics.Assert(null != Node);

        Source = GalaxyGeneratorSource.Xml;
        WorkerReportsProgress = true;
    }

    /// <summary>
    /// Takes the node as it is, with no name check. ParseGalaxy then resolves Dimensions, Systems
    /// and the other child paths relative to this node.
    /// </summary>
    public GalaxyGenerator(XmlNode root)
    {
        Node = root;
        Diagnostics.Assert(null != Node);

        Source = GalaxyGeneratorSource.Xml;
        WorkerReportsProgress = true;
    }

    /// <summary>
    /// The finalizer passes false, which only marks the instance as disposed.
    /// </summary>
    ~GalaxyGenerator()
    {
        Dispose(false);
    }

    #endregion


    #region Properties

    /// <summary>
    /// Working target of the parse helpers. ParseGalaxy replaces it with a new Galaxy, and
    /// GenerateGalaxy clears it once the result holds the parsed galaxy.
    /// </summary>
    public Galaxy Galaxy { get; private set; }

    /// <summary>
    /// In External mode GenerateGalaxy replaces this with the root of the output file, so after a
    /// run it points at the parsed XML in both modes.
    /// </summary>
    public XmlNode Node { get; private set; }

    public GalaxyGeneratorSource Source { get; private set; }

    #endregion


    #region Instance methods

    public void Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// Only sets the disposed flag; the disposing branch releases nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (false == disposed)
        {
            if (true == disposing)
            { }
            disposed = true;
        }
    }

    /// <summary>
    /// Runs on the worker thread once RunWorkerAsync is called. The base call raises any DoWork
    /// handlers first, and then Result is overwritten with the generation result.
    /// </summary>
    protected override void OnDoWork(DoWorkEventArgs e)
    {
        base.OnDoWork(e);

        e.Result = GenerateGalaxy();
    }

    /// <summary>
    /// Runs in two phases. The first, External only, runs the plugin; any exception it throws is
    /// logged and yields null. The second obtains Node, loads the datatables and parses the galaxy
    /// into a new result.
    /// </summary>
    GalaxyGeneratorResult GenerateGalaxy()
    {
        try
        {
            Diagnostics.Log("[GalaxyGenerator] GenerateGalaxy: using generation mode '" + Source.ToString() + "'.");

            switch (Source)
            {
                case GalaxyGeneratorSource.External:
                    // A seed of 0 is passed whenever the game settings ask for a random seed;
                    // otherwise the configured seed is used.
                    int seed = 0;
                    IGameService gameService = _Services.GetService<IGameService>();
                    Diagnostics.Assert(null != gameService);
                    Diagnostics.Assert(true == gameService.Ready);
                    Diagnostics.Assert(null != gameService.GameInfo);
                    Diagnostics.Assert(null != gameService.GameInfo.GameSettings);
                    if (false == gameService.GameInfo.GameSettings.RandomGalaxyGenerationSeed)
                    {
                        // In the default unchecked context, a stored seed above int.MaxValue wraps
                        // to a negative number, for example 3000000000 becomes -1294967296.
                        seed = (int)gameService.GameInfo.GameSettings.GalaxyGenerationSeed;
                    }

                    // Resolves the plugin inside the current modification if it ships a
                    // Plugins/GalaxyGenerator folder, and in the base install otherwise.
                    string fullModifiedPath = GalaxyGeneratorPlugin.Path.GetFullModifiedPath(GalaxyGeneratorPlugin.PathToGalaxyGeneratorPlugin);
                    try
                    {
                        // Assembly.LoadFrom throws BadImageFormatException when the file is not a
                        // managed assembly, which sends control to the native-library path below.
                        System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(fullModifiedPath);
                        Diagnostics.TAssert(null != assembly, "[GalaxyGenerator] Generate: unable to load the assembly '" + fullModifiedPath + "'.");
                        if (null != assembly)
                        {
                            Diagnostics.Log("[GalaxyGenerator] Generate: galaxy generator plugin assembly... loaded.");
                            // Looks up a static method named Generate, public or not, on the type
                            // GalaxyGeneratorPlugin inside the loaded assembly.
                            Type type = assembly.GetType("GalaxyGeneratorPlugin");
                            Diagnostics.TAssert(null != type, "[GalaxyGenerator] Generate: unresolved type 'GalaxyGeneratorPlugin' in assembly.");
                            System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public |
                                                                    System.Reflection.BindingFlags.NonPublic |
                                                                    System.Reflection.BindingFlags.Static |
                                                                    System.Reflection.BindingFlags.InvokeMethod;
                            System.Reflection.MethodInfo methodInfo = type.GetMethod("Generate", flags);
                            Diagnostics.TAssert(null != methodInfo, "[GalaxyGenerator] Generate: unresolved method 'Generate' in type of 'GalaxyGeneratorPlugin'.");
                            Diagnostics.Log("[GalaxyGenerator] Generate: galaxy generation method found, invoking...");
                            // The order must match the plugin's Generate signature: settings,
                            // shapes, configuration and output paths, then the seed. The options
                            // path is not among them.
                            object[] parameters = { galaxySettingsFilePath, galaxyShapesFilePath, galaxyConfigurationFilePath, galaxyOutputFilePath, seed };
                            // A static method is invoked with a null target. The plugin is
                            // expected to write its XML to galaxyOutputFilePath, which the second
                            // phase reads back.
                            methodInfo.Invoke(null, System.Reflection.BindingFlags.Default, null, parameters, System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }


                    catch (BadImageFormatException)
                    {
                        // Reached when the file is a native library rather than a managed
                        // assembly. The same five arguments are then passed through a native
                        // export.
                        Diagnostics.Log("[GalaxyGenerator] Generate: failed to load the galaxy generator plugin assembly... attempting to load the library...");
                        try
                        {
                            IntPtr libraryHandle = Kernel32.LoadLibrary(fullModifiedPath);
                            Diagnostics.TAssert(IntPtr.Zero != libraryHandle, "[GalaxyGenerator] Generate: unable to load the library '" + fullModifiedPath + "'.");

                            // The native export is looked up by the lowercase name "generate".
                            IntPtr functionPointer = Kernel32.GetProcAddress(libraryHandle, "generate");
                            Diagnostics.TAssert(IntPtr.Zero != functionPointer, "[GalaxyGenerator] Generate: unable to find the method 'generate' in the library '" + fullModifiedPath + "'.");
                            Diagnostics.TAssert(0 != functionPointer.ToInt64(), "[GalaxyGenerator] Generate: unable to find the method 'generate' in the library '" + fullModifiedPath + "'.");

                            // The export is wrapped in the StdCall delegate declared in
                            // GalaxyGeneratorPlugin, so the native function must use that calling
                            // convention and take the same arguments.
                            GalaxyGeneratorPlugin.Generate generate = (GalaxyGeneratorPlugin.Generate)Marshal.GetDelegateForFunctionPointer(functionPointer, typeof(GalaxyGeneratorPlugin.Generate));
                            Diagnostics.TAssert(null != generate, "[GalaxyGenerator] Generate: unable to cast the method 'generate' in the library '" + fullModifiedPath + "'.");
                            generate(galaxySettingsFilePath, galaxyShapesFilePath, galaxyConfigurationFilePath, galaxyOutputFilePath, seed);
                        }
                        catch (Exception exception)
                        {
                            throw exception;
                        }
                    }
                    catch (Exception exception)
                    {
                        throw exception;
                    }
                    break;

                case GalaxyGeneratorSource.Xml:
                    break;

                default:
                    break;
            }
        }
        catch (Exception exception)
        {
            // Every exception from the plugin phase ends here. The run then returns null before
            // any progress is reported.
            Diagnostics.LogError("[GalaxyGenerator] The galaxy generation library has raised an exception.", exception.ToString());
            return null;
        }

        // 80 marks the plugin phase as done; the rest of the range is reported from ParseGalaxy.
        ReportProgress(80);

        GalaxyGeneratorResult result = new GalaxyGeneratorResult();

        switch (Source)
        {
            case GalaxyGeneratorSource.External:

                try
                {
                    XmlDocument document = new XmlDocument();
                    // With no resolver, DTDs and other external resources referenced by the output
                    // file are not fetched.
                    document.XmlResolver = null;
                    document.Load(galaxyOutputFilePath);

                    // XPath selects GenerationOutput as the document's root element, and Node is
                    // replaced by it for parsing and for the result.
                    Node = document.SelectSingleNode(XPath);
                    Diagnostics.Assert(null != Node, "[GalaxyGenerator] GenerateGalaxy (External): output xml (document) doesn't contain the '" + XmlRootName + "' root node.");
                }
                catch (Exception exception)
                {
                    // A missing or malformed output file gives a null result, the same as a
                    // failure in the plugin phase.
                    Diagnostics.LogError("[GalaxyGenerator] GenerateGalaxy (External): cannot read the galaxy generation output file.", exception.ToString());
                    return null;
                }
                break;

            case GalaxyGeneratorSource.Xml:
                // In Xml mode, Node was already set by the constructor, so only its presence is
                // checked.
                Diagnostics.Assert(null != Node, "[GalaxyGenerator] GenerateGalaxy (Xml): input xml (node) is null.");
                break;
        }

        // Must come before ParseGalaxy, because ParseSystem, ParsePlanet and ParseMoon dereference
        // both datatables.
        simulationObjectDescriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
        Diagnostics.Assert(null != simulationObjectDescriptorDatatable, "[GalaxyGenerator] The 'SimulationObjectDescriptor' datatable is not initialized.");
        resourceDatatable = _Datatables.GetDatatable<IDatatable<Resource>>();
        Diagnostics.Assert(null != resourceDatatable);

        // ParseGalaxy builds into the Galaxy property and returns it. The result then takes that
        // galaxy and the XML node it came from, and the property is cleared.
        result.Galaxy = ParseGalaxy(Node);
        result.GalaxyNode = Node;
        Galaxy = null;

        return result;
    }

    /// <summary>
    /// The order of steps matters. Regions must exist before systems, because ParseSystem assigns
    /// each system to a region by color. Systems must exist before homes and links, which use
    /// numeric indices into StarSystems.
    /// </summary>
    Galaxy ParseGalaxy(XmlNode galaxyNode)
    {
        Diagnostics.Assert(null != galaxyNode, "[GalaxyGenerator] ParseGalaxy: Invalid null node parameter.");

        Galaxy = new Galaxy();

        // The leading "//" searches the whole document from its root, not only below galaxyNode,
        // so the first Seed element anywhere is used.
        XmlNode seedNode = galaxyNode.SelectSingleNode("//Seed");
        if (null != seedNode)
        {
            uint seed = 0U;
            // A non-numeric or negative seed fails uint.TryParse and leaves Galaxy.Seed at
            // whatever the new Galaxy starts with.
            if (uint.TryParse(seedNode.InnerText, out seed))
            {
                Galaxy.Seed = seed;
            }
        }

        #region Dimensions
        // Dimensions must come first, because ParseDimensions writes Size, Scale and Bounds into
        // the Galaxy that was just created.
        ParseDimensions(galaxyNode.SelectSingleNode("Dimensions"));
        #endregion


        #region Constellations
        XmlNodeList constellationNodes = galaxyNode.SelectNodes("Constellations/Constellation");
        // Each constellation takes its position in document order as its index, which is the
        // number that a system's Constellation attribute refers to.
        Galaxy.Constellations = new Constellation[constellationNodes.Count];

        for (int i = 0; i < constellationNodes.Count; i++)
        {
            Galaxy.Constellations[i] = ParseConstellation(i, constellationNodes[i]);
        }
        #endregion


        #region Regions
        XmlNodeList regionsNodes = galaxyNode.SelectNodes("Regions/Region");
        // Region indices follow document order. ParseSystem stores the matched position as the
        // system's Region, which the Empires step then uses to index this array.
        Galaxy.Regions = new Region[regionsNodes.Count];

        for (int i = 0; i < regionsNodes.Count; i++)
        {
            Galaxy.Regions[i] = ParseRegion(i, regionsNodes[i]);
        }
        #endregion

        ReportProgress(90);

        #region Systems
        XmlNodeList systemNodes = galaxyNode.SelectNodes("Systems/System");
        // An array of StarSystemXp1 cannot hold a plain StarSystem; storing one throws
        // ArrayTypeMismatchException. ParseSystem therefore checks the same flag to choose which
        // type to construct.
        if (DLC.ExpansionPack.Activated)
        {
            Galaxy.StarSystems = new StarSystemXp1[systemNodes.Count];
        }
        else
        {
            Galaxy.StarSystems = new StarSystem[systemNodes.Count];
        }

        for (int i = 0; i < systemNodes.Count; i++)
        {
            Galaxy.StarSystems[i] = ParseSystem(i, systemNodes[i]);
        }
        #endregion

        #region Empires
        // Each Home element's System attribute is an index into StarSystems. A missing or
        // non-numeric attribute aborts the parse with a FormatException.
        List<int> homeSystems = new List<int>();

        XmlNodeList home = galaxyNode.SelectNodes("Empires/Home");
        for (int i = 0; i < home.Count; i++)
        {
            int index = -1;
            if (TryParseAttribute("System", home[i], out index))
            {
                homeSystems.Add(index);

                StarSystem starSystem = Galaxy.StarSystems[index];

                // Uses the Constellation and Region indices that ParseSystem stored. Two homes in
                // the same constellation raise its HomeCount to 2.
                Constellation constellation = Galaxy.Constellations[starSystem.Constellation];
                constellation.HomeCount++;

                // The region of each home becomes inhabited and records that system; if two homes
                // share a region, the later one is kept as HomeSystem.
                Region region = Galaxy.Regions[starSystem.Region];
                region.IsInhabited = true;
                region.HomeSystem = starSystem;
            }
            else
            {
                throw new FormatException();
            }
        }

        Galaxy.HomeSystems = homeSystems.ToArray();
        #endregion

        ReportProgress(98);

        #region Links
        // Each link's index is its position among the elements of its own kind, so warp and
        // wormhole indices both start at 0.
        XmlNodeList nodes = galaxyNode.SelectNodes("Warps/Warp");
        Galaxy.Warps = new WarpLink[nodes.Count];
        for (int i = 0; i < nodes.Count; i++)
        {
            // ParseLink returns null when System1 or System2 is missing or not a number, and that
            // slot of the array then holds null.
            Galaxy.Warps[i] = ParseLink(i, nodes[i]) as WarpLink;
        }

        ReportProgress(99);

        nodes = galaxyNode.SelectNodes("Wormholes/Wormhole");
        Galaxy.Wormholes = new WormholeLink[nodes.Count];
        for (int i = 0; i < nodes.Count; i++)
        {
            // Building a WormholeLink also flags both endpoint systems as wormhole gates.
            Galaxy.Wormholes[i] = ParseLink(i, nodes[i]) as WormholeLink;
        }
        #endregion

        ReportProgress(100);

        return Galaxy;
    }

    /// <summary>
    /// Size supplies both Size and Scale. For example, X=200 and Z=100 give a Scale of (0.005, 1,
    /// 0.01), while Y is always scaled by 1.
    /// </summary>
    void ParseDimensions(XmlNode dimensionsNode)
    {
        Diagnostics.Assert(null != dimensionsNode, "[GalaxyGenerator] ParseDimensions: Invalid null node parameter.");

        XmlNode size = dimensionsNode.SelectSingleNode("Size");
        Diagnostics.Assert(null != size, "[GalaxyGenerator] ParseDimensions: cannot locate the 'Size' node.");
        Galaxy.Size = ParseVector3("X", "Y", "Z", size);

        Galaxy.Scale = new Vector3(1.0f / Galaxy.Size.x, 1.0f, 1.0f / Galaxy.Size.z);


        XmlNode bounds = dimensionsNode.SelectSingleNode("Bounds");
        Diagnostics.Assert(null != bounds, "[GalaxyGenerator] ParseDimensions: Cannot locate the 'Bounds' node.");

        // Bounds is read from the MinX to MaxZ attributes. Any that are missing become -1 through
        // ParseVector3.
        Galaxy.Bounds.SetMinMax(ParseVector3("MinX", "MinY", "MinZ", bounds), ParseVector3("MaxX", "MaxY", "MaxZ", bounds));
    }

    /// <summary>
    /// Only the name is read from the node. A missing Name attribute logs a warning and leaves the
    /// constellation unnamed.
    /// </summary>
    Constellation ParseConstellation(int index, XmlNode constellationNode)
    {
        Diagnostics.Assert(null != constellationNode, "[GalaxyGenerator] ParseConstellation: Invalid null node parameter.");

        Constellation constellation = new Constellation(index);

        string name = string.Empty;
        if (TryParseAttribute("Name", constellationNode, out name))
        {
            constellation.Name = name;
        }
        else
        {
            Diagnostics.LogWarning("[GalaxyGenerator] ParseConstellation: The constellation node doesn't contain a 'Name' attribute.");
        }

        return constellation;
    }

    Region ParseRegion(int index, XmlNode regionNode)
    {
        Diagnostics.Assert(null != regionNode, "[GalaxyGenerator] ParseRegion: Invalid null node parameter.");

        Region region = null;
        int numStars = 0;
        // NumStars selects which Region constructor is used; when the attribute is missing or not
        // numeric, the single-argument constructor is used.
        if (TryParseAttribute("NumStars", regionNode, out numStars))
        {
            region = new Region(index, numStars);
        }
        else
        {
            region = new Region(index);
            Diagnostics.LogWarning("[GalaxyGenerator] ParseRegion: The region node doesn't contain a 'NumStars' attribute.");
        }

        // Color="Red=10 Green=10 Blue=255"
        string strColor = string.Empty;
        if (TryParseAttribute("Color", regionNode, out strColor))
        {
            int red = 0;
            int green = 0;
            int blue = 0;

            // Values are read by position, and the names before each '=' are ignored. For example,
            // "Red=10 Green=10 Blue=255" gives 10, 10 and 255.
            string[] tokens = strColor.Split(new char[] { ' ' });
            // Any token count other than three leaves all three channels at 0. A token without
            // exactly one '=', or with a non-numeric value, leaves only its own channel at 0.
            if (3 == tokens.Length)
            {
                string[] tok1 = tokens[0].Split(new char[] { '=' });
                if (2 == tok1.Length)
                {
                    int.TryParse(tok1[1], out red);
                }

                string[] tok2 = tokens[1].Split(new char[] { '=' });
                if (2 == tok2.Length)
                {
                    int.TryParse(tok2[1], out green);
                }

                string[] tok3 = tokens[2].Split(new char[] { '=' });
                if (2 == tok3.Length)
                {
                    int.TryParse(tok3[1], out blue);
                }
            }

            // The channels are assigned whenever the Color attribute exists, even when parsing it
            // failed. ParseSystem later compares these values to each system's region color.
            region.Red = red;
            region.Green = green;
            region.Blue = blue;
        }

        return region;
    }

    /// <summary>
    /// Builds a system with its simulation object, then sets its constellation, position, star type
    /// and region, and adds its planets as child objects. The properties are refreshed once, at the
    /// end.
    /// </summary>
    StarSystem ParseSystem(int index, XmlNode systemNode)
    {
        Diagnostics.Assert(null != systemNode, "[GalaxyGenerator] ParseSystem: Invalid null node parameter.");

        StarSystem starSystem = null;
        if (DLC.ExpansionPack.Activated)
        {
            starSystem = new StarSystemXp1(index);
        }
        else
        {
            starSystem = new StarSystem(index);
        }

        #region Name
        string name = string.Empty;
        if (TryParseAttribute("Name", systemNode, out name))
        {
            starSystem.Name = name;
        }
        else
        {
            Diagnostics.LogWarning("[GalaxyGenerator] ParseSystem: The system node doesn't contain a 'Name' attribute.");
            // The fallback name only labels the simulation object; starSystem.Name stays unset in
            // this case.
            name = "StarSystem " + index;
        }

        SimulationObject simulationObject = new SimulationObject(name);
        starSystem.SimulationObject = simulationObject;

        // Every system's simulation object gets the ClassStarSystem descriptor before any star
        // type descriptor is added.
        simulationObject.AddDescriptor(simulationObjectDescriptorDatatable.GetValue("ClassStarSystem"));
        #endregion

        #region Constellation
        int constellation = -1;
        // A missing Constellation attribute leaves the constructor's value unchanged, but the
        // Empires step still indexes Constellations with it.
        if (TryParseAttribute("Constellation", systemNode, out constellation))
        {
            starSystem.Constellation = constellation;
        }
        #endregion

        #region Position
        starSystem.Position = ParseVector3("X", "Y", "Z", systemNode);
        #endregion

        #region StarType
        // Reuses name for the star type. An unknown type gets a new descriptor with that name and
        // the category StarType, so the value is never dropped.
        if (TryParseAttribute("Type", systemNode, out name))
        {
            SimulationObjectDescriptor descriptor;
            if (false == simulationObjectDescriptorDatatable.TryGetValue(name, out descriptor))
            {
                Diagnostics.LogWarning("[GalaxyGenerator] ParseSystem: The 'SimulationObjectDescriptor' datatable has no descriptor for 'StarType' '" + name + "'.");
                descriptor = new SimulationObjectDescriptor(name, "StarType");
            }
            simulationObject.AddDescriptor(descriptor);
        }
        else
        {
            Diagnostics.LogWarning("[GalaxyGenerator] ParseSystem: The system node (" + starSystem.Name + ") doesn't contain a 'Type' attribute.");
        }
        #endregion

        #region Color
        // The system joins the first region whose HasColor accepts the nested Region element's
        // Red, Green and Blue values. A system without that element, or with no match, is added to
        // no region.
        XmlNode region = systemNode.SelectSingleNode("Region");
        if (null != region)
        {
            int red = 0;
            int green = 0;
            int blue = 0;

            TryParseAttribute("Red", region, out red);
            TryParseAttribute("Green", region, out green);
            TryParseAttribute("Blue", region, out blue);

            for (int i = 0; i < Galaxy.Regions.Length; i++)
            {
                if (true == Galaxy.Regions[i].HasColor(red, green, blue))
                {
                    Galaxy.Regions[i].StarSystems.Add(starSystem);
                    starSystem.Region = i;
                    break;
                }
            }
        }
        #endregion

        #region Planets
        XmlNodeList planetNodes = systemNode.SelectNodes("Planets/Planet");
        starSystem.Planets = new Planet[planetNodes.Count];
        for (int i = 0; i < planetNodes.Count; i++)
        {
            starSystem.Planets[i] = ParsePlanet(i, starSystem, planetNodes[i]);

            // update planet name
            starSystem.Planets[i].Name = starSystem.Name;

            // Each planet's simulation object becomes a child of the system's object, in the order
            // the planets are listed.
            simulationObject.AddObject(starSystem.Planets[i].SimulationObject);
        }
        #endregion

        // Called after every descriptor and child object has been added, so the refreshed
        // properties take all of them into account.
        simulationObject.RefreshProperties();

        return starSystem;
    }

    /// <summary>
    /// Builds a planet and its simulation object, then applies the orbit, type and size
    /// descriptors, at most one resource deposit, any anomalies, and the moons as child objects.
    /// </summary>
    Planet ParsePlanet(int index, StarSystem starsystem, XmlNode planetNode)
    {
        Diagnostics.Assert(null != planetNode, "[GalaxyGenerator] ParsePlanet: Invalid null node parameter.");

        Planet planet = new Planet(index, starsystem);

        string name = string.Empty;
        if (TryParseAttribute("Name", planetNode, out name))
        {
            planet.Name = name;
        }
        else
        {
            // This fallback, with its leading space, only names the simulation object; planet.Name
            // is set by ParseSystem afterwards.
            name = " Planet " + index;
        }

        SimulationObject simulationObject = new SimulationObject(name);
        planet.SimulationObject = simulationObject;

        simulationObject.AddDescriptor(simulationObjectDescriptorDatatable.GetValue("ClassPlanet"));

        #region Orbit
        int orbit = -1;
        // An Orbit that is present but not numeric makes int.TryParse return false, so the branch
        // is skipped and only the warning is logged.
        if (TryParseAttribute("Orbit", planetNode, out orbit))
        {
            planet.Orbit = orbit;
        }
        else
        {
            Diagnostics.LogWarning("[GalaxyGenerator] ParsePlanet: The planet node '" + planet.Name + "' doesn't contain an 'Orbit' attribute.");
        }
        #endregion

        #region Size & Type
        // Type and Size follow the same pattern: an unknown name gets a new descriptor in the
        // PlanetType or PlanetSize category rather than being dropped.
        if (TryParseAttribute("Type", planetNode, out name))
        {
            SimulationObjectDescriptor descriptor;
            if (false == simulationObjectDescriptorDatatable.TryGetValue(name, out descriptor))
            {
                Diagnostics.LogWarning("[GalaxyGenerator] ParsePlanet: The 'SimulationObjectDescriptor' datatable has no descriptor for 'PlanetType' '" + name + "'.");
                descriptor = new SimulationObjectDescriptor(name, "PlanetType");
            }
            simulationObject.AddDescriptor(descriptor);
        }
        else
        {
            Diagnostics.LogWarning("[GalaxyGenerator] ParsePlanet:  The Planet node '" + planet.Name + "' doesn't contain a 'PlanetType' attribute.");
        }

        if (TryParseAttribute("Size", planetNode, out name))
        {
            SimulationObjectDescriptor descriptor;
            if (false == simulationObjectDescriptorDatatable.TryGetValue(name, out descriptor))
            {
                Diagnostics.LogWarning("[GalaxyGenerator] ParsePlanet: The 'SimulationObjectDescriptor' datatable has no descriptor for 'PlanetSize' '" + name + "'.");
                descriptor = new SimulationObjectDescriptor(name, "PlanetSize");
            }
            simulationObject.AddDescriptor(descriptor);
        }
        else
        {
            Diagnostics.LogWarning("[GalaxyGenerator] ParsePlanet: The Planet node '" + planet.Name + "' doesn't contain a 'PlanetSize' attribute.");
        }
        #endregion

        #region Resources
        XmlNode resourcesNode = planetNode.SelectSingleNode("Resources");
        if (null != resourcesNode)
        {
            string resourceName = string.Empty;
            // Strategic is checked first; a Luxury attribute is read only when no Strategic
            // attribute exists. A planet therefore gets at most one deposit.
            if (TryParseAttribute("Strategic", resourcesNode, out resourceName))
            {
                Resource resource = resourceDatatable.GetValue(resourceName);
                Diagnostics.Assert(null != resource);
                planet.Resource = resource;

                SimulationObjectDescriptor descriptor = simulationObjectDescriptorDatatable.GetValue("ResourceDepositStrategic");
                planet.SimulationObject.AddDescriptor(descriptor);

                int depositSize;
                if (TryParseAttribute("Size", resourcesNode, out depositSize))
                {
                    // The Size attribute of the Resources element is stored as the DepositSize
                    // base value; when it is absent, the descriptor's default is kept.
                    planet.SimulationObject.SetPropertyBaseValue("DepositSize", (float)depositSize);
                }
            }
            else if (TryParseAttribute("Luxury", resourcesNode, out resourceName))
            {
                Resource resource = resourceDatatable.GetValue(resourceName);
                Diagnostics.Assert(null != resource);
                planet.Resource = resource;

                SimulationObjectDescriptor descriptor = simulationObjectDescriptorDatatable.GetValue("ResourceDepositLuxury");
                planet.SimulationObject.AddDescriptor(descriptor);

                int depositSize;
                if (TryParseAttribute("Size", resourcesNode, out depositSize))
                {
                    planet.SimulationObject.SetPropertyBaseValue("DepositSize", (float)depositSize);
                }
            }
        }
        else
        {
            Diagnostics.LogWarning("[GalaxyGenerator] ParsePlanet: The Planet node '" + planet.Name + "' doesn't contain a 'Resource' element.");
        }
        #endregion

        #region Anomalies
        // Each Anomalies child element holds one descriptor name as its text. Empty elements are
        // skipped, and unknown names get a new descriptor in the Anomaly category.
        XmlNodeList anomalies = planetNode.SelectNodes("Anomalies");
        for (int i = 0; i < anomalies.Count; i++)
        {
            name = anomalies[i].InnerText;
            if (false == string.IsNullOrEmpty(name))
            {
                SimulationObjectDescriptor descriptor;
                if (false == simulationObjectDescriptorDatatable.TryGetValue(name, out descriptor))
                {
                    Diagnostics.LogWarning("[GalaxyGenerator] ParsePlanet: The 'SimulationObjectDescriptor' datatable has no descriptor for 'Anomaly' '" + name + "'.");
                    descriptor = new SimulationObjectDescriptor(name, "Anomaly");
                }
                simulationObject.AddDescriptor(descriptor);
            }
        }
        #endregion

        #region Moons
        // Moons take their position in document order as their index, and each moon's simulation
        // object becomes a child of the planet's object.
        XmlNodeList nodes = planetNode.SelectNodes("Moons/Moon");
        planet.Moons = new Moon[nodes.Count];

        for (int i = 0; i < nodes.Count; i++)
        {
            planet.Moons[i] = ParseMoon(nodes[i], i, planet);

            simulationObject.AddObject(planet.Moons[i].SimulationObject);
        }
        #endregion

        return planet;
    }

    /// <summary>
    /// Builds a moon whose name falls back to "Moon " plus its index. The moon gets the ClassMoon
    /// descriptor and at most one temple.
    /// </summary>
    Moon ParseMoon(XmlNode moonNode, int index, Planet planet)
    {
        Diagnostics.Assert(null != moonNode, "[GalaxyGenerator] ParseMoon: Invalid null node parameter.");

        string name = string.Empty;
        if (false == TryParseAttribute("Name", moonNode, out name))
        {
            name = "Moon " + index;
        }

        Moon moon = new Moon(index);
        moon.Name = name;

        SimulationObject simulationObject = new SimulationObject(name);
        simulationObject.AddDescriptor(simulationObjectDescriptorDatatable.GetValue("ClassMoon"));
        moon.SimulationObject = simulationObject;

        #region Temple
        // Temples is set to a one-element array only when the Temple attribute is non-empty and
        // the lookup yields a descriptor; otherwise it keeps the constructor's value.
        if (TryParseAttribute("Temple", moonNode, out name))
        {
            if (false == string.IsNullOrEmpty(name))
            {
                SimulationObjectDescriptor descriptor = simulationObjectDescriptorDatatable.GetValue(name);
                if (null != descriptor)
                {
                    moon.Temples = new SimulationObjectDescriptor[1];
                    moon.Temples[0] = descriptor;
                }
            }
        }
        #endregion

        return moon;
    }

    /// <summary>
    /// The element's name chooses the link type: Warp or Wormhole. The System1 and System2 indices
    /// are used unchecked, so out-of-range values throw IndexOutOfRangeException.
    /// </summary>
    Link ParseLink(int index, XmlNode node)
    {
        Diagnostics.Assert(null != node, "[GalaxyGenerator] ParseLink: Invalid null node parameter.");

        int system1 = -1;
        int system2 = -1;

        if (TryParseAttribute("System1", node, out system1) &&
             TryParseAttribute("System2", node, out system2))
        {
            string linkName = node.Name;
            if ("Warp" == linkName)
            {
                return new WarpLink(index, new StarSystem[] { Galaxy.StarSystems[system1], Galaxy.StarSystems[system2] });
            }
            else if ("Wormhole" == linkName)
            {
                return new WormholeLink(index, new StarSystem[] { Galaxy.StarSystems[system1], Galaxy.StarSystems[system2] });
            }
            else
            {
                Diagnostics.LogError("[GalaxyGenerator] ParseLink: The link type is not known (" + linkName + ").");
            }
        }

        // Reached when either endpoint attribute is missing or invalid, or when the element name
        // is unknown.
        return null;
    }

    /// <summary>
    /// Returns true with the raw text whenever the attribute exists, even if it is empty; otherwise
    /// it returns false with an empty string.
    /// </summary>
    bool TryParseAttribute(string attributeName, XmlNode node, out string value)
    {
        Diagnostics.Assert(false == string.IsNullOrEmpty(attributeName), "[GalaxyGenerator] TryParseAttribute: Invalid null or empty attribute name.");
        Diagnostics.Assert(null != node, "[GalaxyGenerator] TryParseAttribute: Invalid null xml node parameter.");

        value = string.Empty;

        var attribute = node.Attributes.GetNamedItem(attributeName);
        if (null != attribute)
        {
            value = attribute.Value;
            return true;
        }

        return false;
    }

    /// <summary>
    /// An absent attribute gives -1. An attribute that is present but malformed makes int.TryParse
    /// return false and set the value to 0, so callers should test the result rather than the
    /// value.
    /// </summary>
    bool TryParseAttribute(string attributeName, XmlNode node, out int value)
    {
        Diagnostics.Assert(false == string.IsNullOrEmpty(attributeName), "[GalaxyGenerator] TryParseAttribute: Invalid null or empty attribute name.");
        Diagnostics.Assert(null != node, "[GalaxyGenerator] TryParseAttribute: Invalid null xml node parameter.");

        value = -1;

        var attribute = node.Attributes.GetNamedItem(attributeName);

        if (null != attribute)
        {
            return int.TryParse(attribute.Value, out value);
        }

        return false;
    }

    /// <summary>
    /// Works like the int overload: -1 when the attribute is absent, 0 when float.TryParse fails.
    /// Parsing uses the current culture.
    /// </summary>
    bool TryParseAttribute(string attributeName, XmlNode node, out float value)
    {
        Diagnostics.Assert(false == string.IsNullOrEmpty(attributeName), "[GalaxyGenerator] TryParseAttribute: Invalid null or empty attribute name.");
        Diagnostics.Assert(null != node, "[GalaxyGenerator] TryParseAttribute: Invalid null xml node parameter.");

        value = -1;

        var attribute = node.Attributes.GetNamedItem(attributeName);

        if (null != attribute)
        {
            return float.TryParse(attribute.Value, out value);
        }

        return false;
    }

    /// <summary>
    /// Each component is parsed on its own and failures are ignored. For example, X="3" and Z="4"
    /// with no Y give (3, -1, 4).
    /// </summary>
    Vector3 ParseVector3(string xName, string yName, string zName, XmlNode node)
    {
        Diagnostics.Assert(false == string.IsNullOrEmpty(xName));
        Diagnostics.Assert(false == string.IsNullOrEmpty(yName));
        Diagnostics.Assert(false == string.IsNullOrEmpty(zName));
        Diagnostics.Assert(null != node, "[GalaxyGenerator] TryParseAttribute: Invalid null xml node parameter.");

        Vector3 vector3 = new Vector3();

        TryParseAttribute(xName, node, out vector3.x);
        TryParseAttribute(yName, node, out vector3.y);
        TryParseAttribute(zName, node, out vector3.z);

        return vector3;
    }

    #endregion
}
