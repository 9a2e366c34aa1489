/*
 * Holds the fixed locations of the galaxy generator's XML files and plugin library under
 * Plugins/GalaxyGenerator, together with the native entry point's signature. GalaxyGenerator
 * resolves the plugin path through Path.GetFullModifiedPath. It calls Generate when the plugin is
 * a native library rather than a managed assembly.
 */
using System.IO;
using System.Runtime.InteropServices;

public class GalaxyGeneratorPlugin
{

    #region Constants

    public static readonly string GalaxyConfigurationPath = Application.Path.PublicDirectory + "Plugins/GalaxyGenerator/GalaxyConfiguration.xml";
    public static readonly string GalaxySettingsPath = Application.Path.PublicDirectory + "Plugins/GalaxyGenerator/GalaxySettings.xml";
    public static readonly string GalaxyShapesPath = Application.Path.PublicDirectory + "Plugins/GalaxyGenerator/GalaxyShapes.xml";
    public static readonly string GalaxyOptionsPath = Application.Path.PublicDirectory + "Plugins/GalaxyGenerator/GalaxySettings.xml";
    public static readonly string GalaxyOutputPath = Application.Path.PublicDirectory + "Plugins/GalaxyGenerator/Galaxy.xml";

    public static readonly string PathToGalaxyGeneratorPlugin = Application.Path.PublicDirectory + "Plugins/GalaxyGenerator/GalaxyGeneratorPlugin.dll";

    public static class Path
    {
        /// <summary>
        /// A modification is used only when one is active and it contains a Plugins/GalaxyGenerator
        /// folder; otherwise the path resolves against the base install.
        /// </summary>
        public static string GetFullModifiedPath(string path)
        {
            if (null != Modification.Current)
            {
                string testpath = Application.Path.GetFullModifiedPath("Plugins/GalaxyGenerator/");
                if (Directory.Exists(testpath))
                {
                    return Application.Path.GetFullModifiedPath(path);
                }
            }
            return Application.Path.GetFullPath(path);
        }
    }

    /// <summary>
    /// StdCall must match how the native generate export is compiled, or the stack is corrupted on
    /// return.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int Generate(string pathToSettingsFile, string pathToShapeFile, string pathToConfigurationFile, string pathToOutputFile, int seed = 0);


    #endregion

}
