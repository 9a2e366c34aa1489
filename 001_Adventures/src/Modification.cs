/*
 * Describes a game modification read from an Index.xml file and tracks both the base content
 * (Public) and the selected mod (Current). Start loads the public index, Enumerate lists the
 * usable mods under the user Modding folder, and Select loads one mod, flags its files and gathers
 * its custom textures. FindFilesFor merges the file lists of Public and Current for a target.
 * DeserializeFromTargetRepository feeds those files to a datatable in that order, hashing each
 * into its owner's running Hash.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;

[XmlRoot("Mod")]
public class Modification
{
  #region Fields

  /// <summary>
  /// The selected mod; null means only the public content is in use, which changes how FindFilesFor
  /// and DeserializeFromTargetRepository choose files.
  /// </summary>
  private static Modification current;
  private static Modification[] enumeration;

  private MD5 cryptography;
  /// <summary>
  /// Collects every digest produced by HashFile on this instance, in call order, so that Hash can
  /// be recomputed over all of them.
  /// </summary>
  private MemoryStream binary = new MemoryStream();

  #endregion

  #region Constructors

  public Modification()
  {
    Hash = string.Empty;
    Name = string.Empty;
    Standalone = false;
  }

  static Modification()
  {
    current = null;
    // Starts as null, so the first call to Enumerate scans the mod folder.
    enumeration = null;
  }

  #endregion

  #region Instance data

  [XmlElement("Gui")]
  public _GuiDatatableElement _GuiDatatableElement { get; set; }

  [XmlElement]
  public string Authors { get; set; }

  /// <summary>
  /// Assigning a value only swaps the reference and loads nothing; Select loads the mod before it
  /// assigns it here.
  /// </summary>
  [XmlIgnore]
  public static Modification Current
  {
    get
    {
      return current;
    }
    set
    {
      if (value != current)
      {
        if (current != null)
        {
          current = null;
        }

        current = value;
      }
    }
  }

  [XmlIgnore]
  public Dictionary<string, string> CustomTextures { get; private set; }

  [XmlElement]
  public string Description { get; set; }

  /// <summary>
  /// Set by Start from the base game's index, with Path pointing at the public content directory.
  /// </summary>
  [XmlIgnore]
  public static Modification Public { get; private set; }

  [XmlElement]
  public Xml.Game Game { get; set; }

  /// <summary>
  /// Empty until the first successful HashFile call. After that, it holds "0x" followed by the
  /// upper-case hex of an MD5 over all file digests hashed so far.
  /// </summary>
  [XmlIgnore]
  public string Hash { get; private set; }

  [XmlAttribute]
  public System.Guid Guid { get; set; }

  [XmlElement]
  public string Homepage { get; set; }

  [XmlElement]
  public Version MinimumRequiredGameVersion { get; set; }

  [XmlAttribute]
  public string Name { get; set; }

  [XmlElement]
  public string RequestedDLCName { get; set; }

  [XmlIgnore]
  public string ModDir { get; private set; }

  /// <summary>
  /// The mod's folder with a trailing '/', set by Enumerate or Load; paths of mod files are
  /// resolved against it.
  /// </summary>
  [XmlIgnore]
  public string Path { get; private set; }

  [XmlElement("ReleaseDate")]
  public System.DateTime ReleaseDate { get; set; }

  [XmlElement]
  public string ReleaseNotes { get; set; }

  [XmlAttribute]
  public bool Standalone { get; set; }

  [XmlElement(Type = typeof(string), ElementName = "Tag")]
  public string[] Tags { get; set; }

  [XmlElement(Type = typeof(string), ElementName = "Thumbnail")]
  public string[] Thumbnails { get; set; }

  [XmlElement]
  public Version Version { get; set; }

  private MD5 Cryptography
  {
    get
    {
      if (cryptography == null)
      {
        cryptography = MD5.Create();
      }

      return cryptography;
    }
  }

  #endregion

  #region Class methods

  /// <summary>
  /// Scans each subfolder of the user Modding directory for an Index.xml and returns the mods that
  /// the running game version can use. A missing Modding folder gives an empty array, and that
  /// empty result is cached too.
  /// </summary>
  public static Modification[] Enumerate(bool reset = false)
  {
    if (enumeration != null && !reset)
    {
      return enumeration;
    }

    var modifications = new List<Modification>();

    string path = Application.UserDirectory + "Modding/";
    if (Directory.Exists(path))
    {
      string[] directories = Directory.GetDirectories(path);
      var serializer = new XmlSerializer(typeof(Modification));

      foreach (string directory in directories)
      {
        path = directory + "/Index.xml";
        if (!File.Exists(path))
        {
          continue;
        }

        // Any exception while opening or deserializing an index skips that folder without a log
        // entry.
        try
        {
          using (Stream stream = File.OpenRead(path))
          {
            var modification = serializer.Deserialize(stream) as Modification;
            if (modification == null)
            {
              continue;
            }

            // Versions are compared by major, then minor, then revision. With a game at 1.2.3, a
            // mod requiring 1.3.0 or 1.2.4 is skipped, while one requiring 1.2.0 or 0.9.9 is kept.
            var required = modification.MinimumRequiredGameVersion;

            // Skip the modifications that require a newer version of the game.
            if (Application.Version.Major < required.Major)
            {
              continue;
            }

            if (Application.Version.Major == required.Major)
            {
              if (Application.Version.Minor < required.Minor)
              {
                continue;
              }

              if (Application.Version.Minor == required.Minor && Application.Version.Revision < required.Revision)
              {
                continue;
              }
            }

            modification.Path = directory + '/';
            modification.ModDir = System.IO.Path.GetFileName(directory);
            modifications.Add(modification);
          }
        }
        catch
        {
        }
      }
    }

    enumeration = modifications.ToArray();
    return enumeration;
  }

  /// <summary>
  /// Returns the repository from Current when a mod is selected, otherwise from Public, with no
  /// merging.
  /// </summary>
  [System.Obsolete("Please use the FindFilesFor(string target) method instead.")]
  public static Xml.Repository FindRepositoryFor(string target)
  {
    Modification modification = Public;
    if (Current != null)
    {
      modification = Current;
    }

    if (modification.Game == null || modification.Game.Repositories == null)
    {
      return null;
    }

    foreach (Xml.Repository repository in modification.Game.Repositories)
    {
      if (repository.Target == target)
      {
        return repository;
      }
    }

    return null;
  }

  /// <summary>
  /// Returns the first repository whose Target equals target exactly. It returns null when the mod,
  /// its Game element or its Database is missing, or when nothing matches.
  /// </summary>
  public static Xml.Repository FindRepository(Modification modification, string target)
  {
    if (modification == null || modification.Game == null || modification.Game.Repositories == null)
    {
      return null;
    }

    foreach (Xml.Repository repository in modification.Game.Repositories)
    {
      if (repository.Target == target)
      {
        return repository;
      }
    }

    return null;
  }

  /// <summary>
  /// A standalone mod replaces the public files; otherwise the two lists are joined. For example,
  /// if Public lists a.xml and b.xml and the mod lists c.xml, the result is [a.xml, b.xml, c.xml],
  /// or just [c.xml] for a standalone mod.
  /// </summary>
  public static List<Xml.Repository.File> FindFilesFor(string target)
  {
    var files = new List<Xml.Repository.File>();

    if (Current != null)
    {
      if (Current.Standalone)
      {
        Xml.Repository repository = FindRepository(Current, target);
        if (repository != null && repository.Files != null)
        {
          files.AddRange(repository.Files);
        }
      }
      else
      {
        // Public files come first, the modification files are appended after them.
        Xml.Repository repository = FindRepository(Public, target);
        if (repository != null && repository.Files != null)
        {
          files.AddRange(repository.Files);
        }

        repository = FindRepository(Current, target);
        if (repository != null && repository.Files != null)
        {
          files.AddRange(repository.Files);
        }
      }
    }
    else
    {
      Xml.Repository repository = FindRepository(Public, target);
      if (repository != null && repository.Files != null)
      {
        files.AddRange(repository.Files);
      }
    }

    return files;
  }

  public static bool IsModificationInstalled(string modPath)
  {
    return Directory.Exists(modPath);
  }

  /// <summary>
  /// Coroutine that loads the mod in the named Modding subfolder and makes it Current. A missing
  /// folder or index logs a warning and stops. A failed deserialization or an exception logs an
  /// error and leaves Current unchanged.
  /// </summary>
  public static IEnumerator Select(string modDir)
  {
    yield return new UnityEngine.WaitForSeconds(0.2f);

    string path = Application.UserDirectory + "Modding/" + modDir;
    if (!Directory.Exists(path))
    {
      Diagnostics.LogWarning("[Modification] Select('" + modDir + "'), path not found: '" + path + "'.");
      yield break;
    }

    string fileName = path + "/Index.xml";
    if (!File.Exists(fileName))
    {
      Diagnostics.LogWarning("[Modification] Select('" + modDir + "'), file not found: '" + fileName + "'.");
      yield break;
    }

    var serializer = new XmlSerializer(typeof(Modification));

    try
    {
      using (Stream fileStream = File.OpenRead(fileName))
      {
        var modification = serializer.Deserialize(fileStream) as Modification;
        fileStream.Close();

        if (modification == null)
        {
          Diagnostics.LogError("[Modification] Select('" + modDir + "'), failed to load the modification index at path: '" + fileName + "'.");
          yield break;
        }

        // Load sets Path and ModDir and throws if the folder or index is gone; any such throw
        // lands in the catch below.
        modification.Load(modDir);

        if (modification.Game != null && modification.Game.Repositories != null)
        {
          foreach (var file in modification.Game.Repositories.SelectMany(repository => repository.Files))
          {
            // This flag makes DeserializeFromTargetRepository resolve these paths under the mod
            // folder instead of the public directory.
            file.IsModFile = true;
          }
        }

        Current = modification;
      }
    }
    catch (System.Exception exception)
    {
      Diagnostics.LogError("[Modification] Select('" + modDir + "'), an exception was raided while loading the modification:", exception.ToString());
      yield break;
    }

    // Texture loading comes after Current is set because LoadCustomTextures reads its folder from
    // Current. Its coroutine is stepped once per iteration of this one until it finishes.
    var coroutine = Coroutine.StartCoroutine(Current.LoadCustomTextures());
    while (!coroutine.Finished)
    {
      coroutine.Run();
      yield return null;
    }
  }

  /// <summary>
  /// Coroutine that loads the base game's index into Public, reading from Public_xp1 when the
  /// expansion pack is activated. Its files are flagged as non-mod files, and failures are logged
  /// rather than thrown.
  /// </summary>
  public static IEnumerator Start()
  {
    string fileName = Application.Path.GetFullPath(DLC.ExpansionPack.Activated ? "Public_xp1/Index.xml" : "Public/Index.xml");
    var serializer = new XmlSerializer(typeof(Modification));

    try
    {
      Diagnostics.TAssert(File.Exists(fileName), "File '" + fileName + "' does not exist.");

      using (Stream fileStream = File.OpenRead(fileName))
      {
        var modification = serializer.Deserialize(fileStream) as Modification;
        if (modification == null)
        {
          Diagnostics.LogError("[Modification] Start: failed to load the modification index at path: '" + fileName + "'.");
          yield break;
        }

        foreach (var file in modification.Game.Repositories.SelectMany(repository => repository.Files))
        {
          file.IsModFile = false;
        }

        Public = modification;
        Public.Path = Application.Path.GetFullPath(Application.Path.PublicDirectory);

        fileStream.Close();
      }
    }
    catch (System.Exception exception)
    {
      Diagnostics.LogError("[Modification] Start: an exception was raided while loading the modification:", exception.ToString());
    }
  }

  #endregion

  #region Instance methods

  /// <summary>
  /// Returns "0x" plus the 32 hex digits of the file's MD5, or an empty string if the file is
  /// missing or cannot be read in full. It also rehashes all digests so far into Hash. Hashing A
  /// then B gives MD5 of digest A followed by digest B, which differs from hashing B then A.
  /// </summary>
  public string HashFile(string fileName)
  {
    if (!File.Exists(fileName))
    {
      return string.Empty;
    }

    string fileHash = string.Empty;

    using (Stream stream = File.OpenRead(fileName))
    {
      byte[] buffer = new byte[stream.Length];
      if (stream.Length == stream.Read(buffer, 0, (int)stream.Length))
      {
        byte[] digest = Cryptography.ComputeHash(buffer);

        fileHash = "0x";
        foreach (byte value in digest)
        {
          fileHash += value.ToString("X2");
        }

        // The modification hash covers the digests of every file hashed so far.
        binary.Write(digest, 0, digest.Length);
        buffer = binary.ToArray();
        digest = Cryptography.ComputeHash(buffer, 0, buffer.Length);

        Hash = "0x";
        foreach (byte value in digest)
        {
          Hash += value.ToString("X2");
        }
      }
    }

    return fileHash;
  }

  /// <summary>
  /// Points ModDir and Path at the named Modding subfolder and throws DirectoryNotFoundException if
  /// that folder is absent. The index check runs after the assignment, so a FileNotFoundException
  /// still leaves both fields set.
  /// </summary>
  public void Load(string modDir)
  {
    string path = Application.UserDirectory + "Modding/" + modDir + "/";
    if (!Directory.Exists(path))
    {
      throw new DirectoryNotFoundException("[Modification] Load('" + modDir + "'), path not found: '" + path + "'.");
    }

    ModDir = modDir;
    Path = path;

    string fileName = Path + "Index.xml";
    if (!File.Exists(fileName))
    {
      throw new FileNotFoundException("[Modification] Select('" + modDir + "'), file not found: '" + fileName + "'.");
    }
  }

  /// <summary>
  /// Maps every .png, .jpg and .jpeg file under the mod folder, searched recursively, to a file
  /// URI. It finishes on its first step and leaves CustomTextures null when no image is found.
  /// </summary>
  private IEnumerator LoadCustomTextures()
  {
    string[] pngTextures = Directory.GetFiles(Current.Path, "*.png", SearchOption.AllDirectories);
    string[] jpgTextures = Directory.GetFiles(Current.Path, "*.jpg", SearchOption.AllDirectories);
    string[] jpegTextures = Directory.GetFiles(Current.Path, "*.jpeg", SearchOption.AllDirectories);

    string[] customTexturesPaths = new string[pngTextures.Length + jpgTextures.Length + jpegTextures.Length];
    System.Array.Copy(pngTextures, customTexturesPaths, pngTextures.Length);
    System.Array.Copy(jpgTextures, 0, customTexturesPaths, pngTextures.Length, jpgTextures.Length);
    System.Array.Copy(jpegTextures, 0, customTexturesPaths, pngTextures.Length + jpgTextures.Length, jpegTextures.Length);

    if (customTexturesPaths.Length <= 0)
    {
      yield break;
    }

    CustomTextures = new Dictionary<string, string>(customTexturesPaths.Length);

    foreach (string path in customTexturesPaths)
    {
      var uri = new System.Uri(path);
      string extension = System.IO.Path.GetExtension(path);
      Diagnostics.Assert(extension != null);

      // The texture name is its path relative to the modification folder, without extension.
      string textureName = path.Remove(path.Length - extension.Length).Substring(Current.Path.Length).Replace("\\", "/");
      // Keys are relative paths without an extension, for example Textures/Ship for
      // .../MyMod/Textures/Ship.png. Because png files come first, Ship.png wins over Ship.jpg.
      if (CustomTextures.ContainsKey(textureName))
      {
        continue;
      }

      CustomTextures.Add(textureName, uri.AbsoluteUri);
    }
  }

  #endregion

  #region Xml

  /// <summary>
  /// XML layout of the Game element: a Database of Repository entries, each with a Target attribute
  /// and File children holding relative paths, plus Templates holding Ship and Planet entries.
  /// </summary>
  public static class Xml
  {
    public class Game
    {
      [XmlArrayItem("Repository", typeof(Repository))]
      [XmlArray("Database")]
      public Repository[] Repositories { get; set; }

      [XmlArrayItem("Ship", typeof(ShipTemplate))]
      [XmlArrayItem("Planet", typeof(PlanetTemplate))]
      [XmlArray("Templates")]
      public Template[] Templates { get; set; }
    }

    public class Repository
    {
      [XmlAttribute]
      public string Target;

      [XmlElement(Type = typeof(File), ElementName = "File")]
      public File[] Files;

      public class File
      {
        [XmlText]
        public string Path;

        [XmlAttribute]
        public string Hash { get; set; }

        [XmlIgnore]
        public bool IsModFile { get; set; }

        public override string ToString()
        {
          return Path + " - mod file : " + IsModFile;
        }
      }
    }

    public abstract class Template
    {
    }

    public class PlanetTemplate : Template
    {
      [XmlAttribute]
      public string Reference;

      [XmlElement]
      public string Prefab;

      [XmlElement]
      public string Folder;

      [XmlElement]
      public UnityEngine.Color HaloColor;
    }

    public class ShipTemplate : Template
    {
      [XmlElement]
      public string Model;

      [XmlAttribute]
      public string Reference;

      [XmlAttribute]
      public string Size;

      [XmlElement]
      public string Prefab;
    }
  }

  #endregion
}

public static class ModificationExtensions
{
  /// <summary>
  /// Deserializes each file that FindFilesFor returns for target, in list order. Mod files are
  /// resolved under Current.Path and the others under the public directory. Files that do not exist
  /// are skipped silently.
  /// </summary>
  public static void DeserializeFromTargetRepository<T>(this Datatable<T> datatable, string target) where T : IDatatableElement
  {
    List<Modification.Xml.Repository.File> files = Modification.FindFilesFor(target);

    for (int index = 0; index < files.Count; ++index)
    {
      var file = files[index];
      Diagnostics.Assert(!string.IsNullOrEmpty(file.Path), "[Modification] DeserializeFromTargetRepository : Invalid null or empty file name.");

      string fileName = file.IsModFile ? file.Path.Insert(0, Modification.Current.Path) : file.Path.Insert(0, Application.Path.PublicDirectory);
      fileName = Application.Path.GetFullPath(fileName);

      if (File.Exists(fileName))
      {
        datatable.Deserialize(fileName);

        // Mod files add to the selected mod's Hash. Public files are hashed into Public only when
        // no mod is selected, so alongside a non-standalone mod they change no Hash.
        if (file.IsModFile)
        {
          file.Hash = Modification.Current.HashFile(fileName);
        }
        else if (Modification.Current == null)
        {
          file.Hash = Modification.Public.HashFile(fileName);
        }
      }
    }
  }
}
