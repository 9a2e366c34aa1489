/*
 * Keeps a list of known projects, creates and opens project folders, saves meshes and textures
 * into the open project, and starts file loads based on the file extension, all through static
 * state. The list of known projects lives in a log file under the application data folder, one
 * "Name::Folder" pair per line. Path is the shared input: a Load3d overload or a project method
 * sets it along with options, and LoadHandle then attaches a loader component. When loading ends,
 * Loaded runs the user callback and resets the options. If Path is empty, Load3d opens the browser
 * GUI object instead. InitPlatform sets OS, AppDataFolder and Location once. ProjectRegister,
 * ProjectCreate, the save methods and ResolvePath do not call it themselves.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using ICSharpCode.SharpZipLib;

public class FileIO : MonoBehaviour
{
	/// <summary>
	/// Set to true when InitGUI creates the browser and cleared by CloseGUI.
	/// </summary>
	public static bool Lockmouse = false;
	public static string PFolder = string.Empty;
	public static string AppDataFolder = string.Empty;
	public static string RootDir = "/";
	/// <summary>
	/// Stays 0 until InitPlatform runs, and a platform missing from its switch keeps the previous
	/// value.
	/// </summary>
	public static int OS = 0; //0 = Windows, 1 = Mac, 2 = other players, 3 = web player
	/// <summary>
	/// Appended to the cleaned-up folder name, so project "My Proj" lives in folder
	/// "my_proj_(XProject)".
	/// </summary>
	public static string ProjectFolderAmend = "_(XProject)";
	public static string ProjectDataFile = "ProjectData.xml";
	public static string ProjectMeshFolder = "Meshes";
	public static string ProjectMeshExt = ".mesh";
	public static string ProjectTextureFolder = "Textures";
	public static string CurProjectFolder = string.Empty;
	public static string CurProjectName = string.Empty;
	public static bool IsProject = false;
	public static GameObject[] LastLoaded;
	/// <summary>
	/// Parent of loaded objects while IsProject is true; LoadHandle replaces it whenever a project
	/// data file is opened.
	/// </summary>
	public static GameObject ProjectGO;
	/// <summary>
	/// Null until ProjectsRead runs, which rebuilds it from the log file each time.
	/// </summary>
	public static List<Projects> Currentprojects;
	//File Browser Variables
	public static string FileExt = string.Empty; //Limit File Ext "NULL" = all, "*.png,*.xml"=limit to xml and png files
	public static string FbTitle = string.Empty; //Title of browser
	/// <summary>
	/// Read by LoadHandle as the file to act on; Load3d, Loaded and CloseGUI clear it.
	/// </summary>
	public static string Path = string.Empty; //Current .. Path
	public static string Location = string.Empty;
	public static DirectoryInfo DirectoryInfo = null;
	public static int GUIDNumber = 0; // 0) Load3D, 1) ProjectOpen, 2) TextureLoad, 3) MeshSave, 4) TextureSave, 5) XMLSave, 6) XMLLoad // 7) ProjectCreate
//Private Variables
	private static GameObject guiGO = null;
	private static bool makeCollider = false;
	private static bool saveToProject = false;
	private static bool init = false;
	private static bool guiIsActive = false;
	/// <summary>
	/// Becomes true when LoadHandle dispatches and stays true until Loaded runs; it is reset at
	/// once if no handler matched.
	/// </summary>
	private static bool loadSaveHandlerIsActive = false;
	private static string projectlistfile = "CurrentProjects.log";

	//CallBack Stuff
	public delegate void LoadCallback(GameObject[] loaded);
	static LoadCallback curLoadCallBack = null;
	/// <summary>
	/// Kept apart from the delegate so Loaded calls the callback only when an overload that takes
	/// one was used.
	/// </summary>
	static bool isCallback = false;
	//Class
	public class Projects
	{
		public string Name;
		public string ProjectFolder;
	}
//MENU - Start
	public static void ProjectsMenu()
	{
		if (!guiIsActive)
		{
			InitPlatform();
			if (OS != 3) //Wont run on the web
			{
				ProjectsRead();
				GUIDNumber = 1;
				FileExt = string.Empty;
				FbTitle = "Open Existing or Create New Project";
				InitGUI();
			}
		}
	}

	/// <summary>
	/// Adds the current name and folder pair unless one with both the same name and the same folder
	/// is already listed, then rewrites the whole log file. The same name in two folders gives two
	/// entries.
	/// </summary>
	public static void ProjectRegister()
	{
		if (Currentprojects == null)
		{
			ProjectsRead();
		}
		string ss = System.IO.Path.DirectorySeparatorChar.ToString();
		Projects tempproj = new Projects();
		tempproj.Name = CurProjectName;
		tempproj.ProjectFolder = CurProjectFolder;
		bool write = false;
		foreach (Projects p in Currentprojects)
		{
			if (p.Name == tempproj.Name && p.ProjectFolder == tempproj.ProjectFolder)
			{
				write = true; //Already in list
			}
		}
		if (!write)
		{
			Currentprojects.Add(tempproj);
		}
		
		try
		{
			// The writer is not in append mode, so the file ends up holding exactly the in-memory
			// list; if writing fails, the entry stays in memory only.
			using (StreamWriter plist = new StreamWriter(AppDataFolder + ss + projectlistfile))
			{
				foreach (Projects p in Currentprojects)
				{
					plist.WriteLine(p.Name + "::" + p.ProjectFolder);
				}
				plist.Close();
			}
		}
		catch
		{
			Diagnostics.LogError("error writing project to projectlist");
		}
	}
	/// <summary>
	/// Returns false and writes nothing if the folder already exists. Otherwise it creates the
	/// folder, writes the data file with the name and creation time, and appends the pair to the
	/// log.
	/// </summary>
	public static bool ProjectCreate(string name, string path)
	{
		bool success = false;
		if (!Directory.Exists(path))
		{
			try
			{
				Directory.CreateDirectory(path);
				using (StreamWriter xml = new StreamWriter(path + System.IO.Path.DirectorySeparatorChar + ProjectDataFile))
				{
					xml.WriteLine("<UnityProject>");
					xml.WriteLine("<Project_Name>" + name + "</Project_Name>");
					xml.WriteLine("<Project_Created>" + System.DateTime.Now + "</Project_Created>");
					xml.WriteLine("</UnityProject>");
					xml.Close();
				}
				// Appends to the log without touching Currentprojects; the next ProjectsRead loads
				// the entry and removes duplicates.
				using (StreamWriter list = new StreamWriter(AppDataFolder + System.IO.Path.DirectorySeparatorChar + projectlistfile, true)) //Create log of new project
				{
					list.WriteLine(name + "::" + path);
					list.Close();
				}
				success = true;
			}
				catch
				{
					Diagnostics.LogError("error either creating directory/writing project file/writing to assets/projectlist file"); 
					success = false;
				}
		}
		return success;
	}

	/// <summary>
	/// Cleans up the folder name: lowercase, spaces become underscores, any of * / : &lt; &gt; ? |
	/// " - becomes a space, and runs of whitespace collapse to one space. "My Proj-1" becomes
	/// "my_proj 1".
	/// </summary>
	public static bool ProjectSilentCreate(string name, string path, bool replace) //Used by ModelManager -> No GUI
	{
		bool success = false;
		InitPlatform();
		if (OS != 3)
		{
			string projfoldername = name.ToLower();
			projfoldername = projfoldername.Replace(" ", "_");
			string strRegex = @"[*/:<>?|""-]";
			string strReplace = " ";
			Regex myRegex = new Regex(strRegex);
			projfoldername = Regex.Replace(myRegex.Replace(projfoldername, strReplace), @"\s+", " ");
			string ss = System.IO.Path.DirectorySeparatorChar.ToString();
			// With replace true an existing folder is reused as the target, so ProjectCreate
			// returns false and the error below is logged.
			if (!replace)
				projfoldername = GenerateFolderName(path + ss, projfoldername, ProjectFolderAmend);
			success = ProjectCreate(name, path + ss + projfoldername + ProjectFolderAmend);
			if (success)
			{
				// Points Path at the new data file so LoadHandle opens the project straight away.
				Path = path + ss + projfoldername + ProjectFolderAmend + ss + ProjectDataFile;
				LoadHandle(); //Loads the project
			}
			else
			{
				Diagnostics.LogError("Something went wrong in projectsilentcreate FileIO");
			}
		}
		return success;
	}

	/// <summary>
	/// Repeats ProjectSilentCreate's name clean-up so the folder it computes matches the one that
	/// method registered. A match needs the exact name and the full folder path.
	/// </summary>
	public static bool ProjectSilentLoad(string name, string path)
	{
		bool success = false;
		InitPlatform();
		if (OS != 3)
		{
			string projfoldername = name.ToLower();
			projfoldername = projfoldername.Replace(" ", "_");
			string strRegex = @"[*/:<>?|""-]";
			string strReplace = " ";
			Regex myRegex = new Regex(strRegex);
			projfoldername = Regex.Replace(myRegex.Replace(projfoldername, strReplace), @"\s+", " ");
			string ss = System.IO.Path.DirectorySeparatorChar.ToString();
			if (Currentprojects == null)
			{
				ProjectsRead();
			}
			bool found = false;
			foreach (FileIO.Projects p in FileIO.Currentprojects)
			{
				if (p.Name == name && p.ProjectFolder == path + ss + projfoldername + FileIO.ProjectFolderAmend)
				{
					found = true;
				}
			}
			if (found)
			{
				FileIO.Path = path + ss + projfoldername + FileIO.ProjectFolderAmend + ss + FileIO.ProjectDataFile;
				FileIO.LoadHandle();
				success = true;
			}
			else
			{
				// Creates the project when it is not listed; this returns false if that folder
				// already exists on disk.
				success = FileIO.ProjectSilentCreate(name, path, true);
			}
		}
		return success;
	}
	//SAVE
	public static void SaveMeshesToProject(GameObject[] gos, bool replace)
	{
		string ss = System.IO.Path.DirectorySeparatorChar.ToString();
		if (!Directory.Exists(CurProjectFolder + ss + ProjectMeshFolder))
			Directory.CreateDirectory(CurProjectFolder + ss + ProjectMeshFolder);
		if (!Directory.Exists(CurProjectFolder + ss + ProjectTextureFolder))
			Directory.CreateDirectory(CurProjectFolder + ss + ProjectTextureFolder);
		 
		for (int i = 0; i < gos.Length; i++)
		{
			bool mc = false;
			Mesh curmesh = gos[i].GetComponent<MeshFilter>().mesh;
			if (gos[i].GetComponent<MeshCollider>() != null)
				mc = gos[i].GetComponent<MeshCollider>().sharedMesh.name != curmesh.name;
			string fn = curmesh.name;
			// Without replace, a name whose file exists gets a number: "cube" becomes "cube_1" if
			// cube.mesh is already there.
			if(!replace)
				fn = GenerateFileName(CurProjectFolder + ss + ProjectMeshFolder + ss, fn, ProjectMeshExt);
			ProjectModelSave.WriteMesh(curmesh, CurProjectFolder + ss + ProjectMeshFolder + ss + fn + ProjectMeshExt);
			// Renamed after writing so the mesh name matches the file that was actually written.
			gos[i].GetComponent<MeshFilter>().mesh.name = fn;
			if (mc)
			{
				Mesh curshared = gos[i].GetComponent<MeshCollider>().sharedMesh;
				fn = curshared.name;
				if (!replace)
					fn = GenerateFileName(CurProjectFolder + ss + ProjectMeshFolder + ss, fn, ProjectMeshExt);
				ProjectModelSave.WriteMesh(curshared, CurProjectFolder + ss + ProjectMeshFolder + ss + fn + ProjectMeshExt);
				gos[i].GetComponent<MeshCollider>().sharedMesh.name = fn;
			}
		}
	}
	public static void SaveTextureToProject(Texture2D ct, bool replace) {
		FileIO.SaveTexturesToProject(new Texture2D[] { ct }, replace);
	}

	/// <summary>
	/// Writes each texture as PNG named after the texture. Unlike the mesh method, it does not
	/// rename the texture to the chosen file name.
	/// </summary>
	public static void SaveTexturesToProject(Texture2D[] textures, bool replace)
	{
		string ss = System.IO.Path.DirectorySeparatorChar.ToString();
		if (!Directory.Exists(CurProjectFolder + ss + ProjectTextureFolder))
			Directory.CreateDirectory(CurProjectFolder + ss + ProjectTextureFolder);
		foreach (Texture2D ct in textures)
		{
			string fn = ct.name;
			if (!replace)
				fn = GenerateFileName(CurProjectFolder + ss + ProjectTextureFolder + ss, fn, ".png");
			ProjectModelSave.WriteTexture(ct, CurProjectFolder + ss + ProjectTextureFolder + ss + fn + ".png");
		}
	}
///LOAD - Start
	public static void Load3d()
	{
		if (!guiIsActive)
		{
			InitPlatform();
			if (Path == string.Empty)
			{
				GUIDNumber = 0;
				FileExt = "*.obj,*.dae";
				FbTitle = "Import 3D Object / Mesh";
				InitGUI();
			}
			else
			{
				LoadHandle();
				Path = string.Empty;
			}
		}
	}
	public static void Load3d(string path)
	{
		Path = path;
		Load3d();
	}	
	public static void Load3d(bool makecol)
	{
		makeCollider = makecol;
		Load3d();
	}
	public static void Load3d(bool makecol, bool save)
	{
		makeCollider = makecol;
		// CheckSave turns the request off unless a project is loaded and this is not the web
		// player.
		saveToProject = CheckSave(save);
		Load3d();
	}
	public static void Load3d(bool makecol, bool save, LoadCallback usercallback)
	{
		// The callback is stored statically and Loaded calls it once, so a second load started
		// before the first finishes replaces it.
		curLoadCallBack = usercallback;
		isCallback = true;
		makeCollider = makecol;
		saveToProject = CheckSave(save);
		Load3d();
	}
	public static void Load3d(string path, bool makecol, bool save)
	{
		Path = path;
		makeCollider = makecol;
		saveToProject = CheckSave(save);
		Load3d();
	}
	public static void Load3d(string path, bool makecol, bool save, LoadCallback usercallback)
	{
		curLoadCallBack = usercallback;
		isCallback = true;
		Path = path;
		makeCollider = makecol;
		saveToProject = CheckSave(save);
		Load3d();
	}

	/// <summary>
	/// The flag keeps a second dispatch out while a load runs. The extension is lowercased, so
	/// ".OBJ" matches too.
	/// </summary>
	public static void LoadHandle()
	{
		if(!loadSaveHandlerIsActive){
			loadSaveHandlerIsActive = true;
		bool loaded = false;
		switch (System.IO.Path.GetExtension(FileIO.Path).ToLower())
		{
				case ".obj":
					GameObject obj3d = new GameObject(System.IO.Path.GetFileNameWithoutExtension(FileIO.Path));
					if(IsProject)
						obj3d.transform.parent = ProjectGO.transform;
					// Loaders are attached by component name. The object is named after the file
					// and placed under ProjectGO when a project is open.
					obj3d.AddComponent("OBJ");
					loaded = true;
					break;
				case ".dae":
					GameObject dae3d = new GameObject(System.IO.Path.GetFileNameWithoutExtension(FileIO.Path));
					if(IsProject)
						dae3d.transform.parent = ProjectGO.transform;
					dae3d.AddComponent("DAE");
					loaded = true;
					break;
				case ".xml":
				// Only the project data file counts as a project; any other .xml falls through as
				// unhandled.
				if (System.IO.Path.GetFileName(FileIO.Path) == FileIO.ProjectDataFile)
				{
					if(IsProject)
					{
						// Opening a project destroys the previous project object and everything
						// parented under it before a fresh one is made.
						UnityEngine.Object.Destroy(ProjectGO);
						ProjectGO = new GameObject("Project:Loading");
					}
					else
					{
						ProjectGO = new GameObject("Project:Loading");
					}
					// ProjectLoad gets its path right after AddComponent, in the same call.
					ProjectGO.AddComponent("ProjectLoad");
					ProjectLoad projload = ProjectGO.GetComponent<ProjectLoad>();
					projload.PrjPath = FileIO.Path;
					loaded = true;
				}
				else
				{
					loaded = false;
				}
					break;
				case ".jpg":
					loaded = false;
					break;
				case ".png":
					loaded = false;
					break;
				case ".ogg":
					loaded = false;
					break;
				case ".mp3":
					loaded = false;
					break;
				case ".wav":
					loaded = false;
					break;
				case ".ogv":
					loaded = false;
					break;
				case ".mp4":
					loaded = false;
					break;
				case ".wmv":
					loaded = false;
					break;
		}
		// Listed media types and extensions not in the switch both end here and free the handler
		// flag straight away.
		if (!loaded)
		{
			Diagnostics.Log("A Load Handler for this file type does not yet exist");
			loadSaveHandlerIsActive = false;
		}
	}
	}

	/// <summary>
	/// Clears the shared options whether or not loading worked. On failure the callback is skipped
	/// and not run later, because isCallback is reset.
	/// </summary>
	public static void Loaded(bool success) //Used by the loaded prefab scripts as a callback when loading is completed
	{
		if (success && isCallback)
		{
			curLoadCallBack(LastLoaded); //Passes an array of gameobjects that were created
			curLoadCallBack = null;
		}
		Path = string.Empty;
		isCallback = false;
		loadSaveHandlerIsActive = false;
		makeCollider = false;
		saveToProject = false;
	}
	public static void CloseGUI()
	{
		if (guiIsActive)
		{
			UnityEngine.Object.Destroy(guiGO);
			guiIsActive = false;
			// Leaves Path and the options alone while a dispatched load is still running, so the
			// loader's state is not wiped.
			if (!loadSaveHandlerIsActive)
			{ //To fix issue when all files in dir are unsupported formats // when resulting action is GUI not LoadHandle / Save
				Path = string.Empty;
				makeCollider = false;
				saveToProject = false;
			}
			Lockmouse = false;
		}
	}	
	//Useful functions
	 
	public static string ResolvePath(string filepath, string basepath, bool wwwload) //tests for absolute/decodeuri, then relative filepaths
	{
		string path = string.Empty;
		if (OS == 3 || basepath.Contains("http://")) //Web is special need HTTP-get for files regardless of absolute or relative
		{
			path = basepath + filepath;
		}
		else 
		{
			filepath = filepath.Replace("file://",string.Empty);
			filepath = filepath.Replace("file:\\",string.Empty);
			basepath = basepath.Replace("file://",string.Empty);
			basepath = basepath.Replace("file:\\",string.Empty);
			string ss = System.IO.Path.DirectorySeparatorChar.ToString(); //Get Separator character and its opposite
			string oss;
			if (ss == "\\")
			{
				oss = "/"; //opposite
			}
			else
			{
				oss = "\\"; //opposite
			}
		
			// Only filepath's slashes are changed to this system's separator; basepath is used as
			// given.
			filepath = filepath.Replace(oss, ss); //switch slashes for OS
			if (File.Exists(basepath + filepath))
			{
				path = basepath + filepath;
			}
			else if (File.Exists(basepath + System.IO.Path.DirectorySeparatorChar + filepath))
			{
				path = basepath + System.IO.Path.DirectorySeparatorChar + filepath;
			}
			else if (File.Exists(filepath))	
			{
				path = filepath;
			}
			else
			{
				string[] fileParts = filepath.Split(ss.ToCharArray());
				string[] baseParts = basepath.Split(ss.ToCharArray());
				bool found = false;
				// Joins the first r parts of basepath with the filepath parts from t onward, both
				// counting down. For base "/a/b" and file "x/c.obj" the order is "/a/c.obj",
				// "/a/x/c.obj", "/c.obj", "/x/c.obj", "c.obj", "x/c.obj".
				for (int r = baseParts.Length - 1; r >= 0; r--)
				{
					for (int t = fileParts.Length - 1; t >= 0; t--)
					{
						if (!found)
						{
							StringBuilder sb = new StringBuilder();
							for (int s = 0; s < r; s++)
							{ //Append basepath portion
								sb.Append(baseParts[s]).Append(ss);
							}
							for (int u = t; u < fileParts.Length; u++)
							{ //Append 
								sb.Append(fileParts[u]).Append(ss);
							}
							// Removes the trailing separator that the append loops add after the
							// last part.
							sb.Remove(sb.Length - 1, 1); //shave off last "/"
							if (File.Exists(sb.ToString()))
							{
								found = true;
								path = sb.ToString();
								break;
							}

						}
					}
					if (found)
					{
						break;
					}
				}
			}
			if(wwwload)
				path = "file://" + path;
		}
		return path;
	}
	//PRIVATE METHODS
	private static void ProjectsRead()
	{
		Currentprojects = new List<Projects>(); //reset on every read
		string ss = System.IO.Path.DirectorySeparatorChar.ToString();
		try
		{
			using (StreamReader projectlist = new StreamReader(AppDataFolder + ss + projectlistfile))
			{
				string readline;
				while ((readline = projectlist.ReadLine()) != null)
				{
					string[] newproj = Regex.Split(readline, "::");
						// A line without "::" throws here, and the catch then ends reading and
						// skips the rewrite.
						string pcheck = newproj[1] + ss + ProjectDataFile;
						string pf = string.Empty;
						if (!Directory.Exists(newproj[1]))
						{
							pf = FileIO.ResolvePath(pcheck, FileIO.Location, false);
							if (pf != string.Empty)
							{
								pf = System.IO.Path.GetDirectoryName(pf);
							}
						}
						else
						{
							pf = newproj[1];
						}

						if (pf != string.Empty)
						{
							Projects tempproj = new Projects();
							tempproj.Name = newproj[0];
							tempproj.ProjectFolder = pf;
							bool write = false;
							foreach (Projects p in Currentprojects)
							{
								if (p.Name == tempproj.Name && p.ProjectFolder == tempproj.ProjectFolder)
								{
									write = true; //Already in list
								}
							}
							if (!write)
							{
								Currentprojects.Add(tempproj);
							}
						}
					}
				projectlist.Close();
				} //End of using
			using (StreamWriter plist = new StreamWriter(AppDataFolder +ss + projectlistfile))
			{
				foreach (Projects p in Currentprojects)
				{
					plist.WriteLine(p.Name + "::" + p.ProjectFolder);
				}
				plist.Close();
			}
		}
		catch
		{
			// A missing log file also lands here and leaves Currentprojects as an empty list.
			Diagnostics.Log("The assets/projectlistfile could not be read > Possibly First visit");
		}
	}
	private static bool CheckSave(bool save) //To avoid overwriting and speed up load batches and to disable silently when proj not loaded
	{
		if (save)
		{
			if (OS == 3)
			{
				return false; //Do not save from web-player
			}
			else
			{
				if (IsProject)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
		}
		else
		{
			return false;
		}
	}
	/// <summary>
	/// Adds the counter to the original name, not to the last attempt: "proj" becomes "proj_1",
	/// then "proj_2", until the folder with the suffix added is free.
	/// </summary>
	private static string GenerateFolderName(string basefolder, string foldername, string amend)
	{
		string newname = foldername;
		int i = 1;
		bool test = true;
		while (test)
		{
			if (Directory.Exists(basefolder + newname + amend))
			{
				newname = foldername + "_" + i;
				i++;
			}
			else
			{
				test = false;
			}
		}
		return newname;
	}
	/// <summary>
	/// Same numbering as GenerateFolderName, but it tests files, with the extension added to each
	/// candidate.
	/// </summary>
	private static string GenerateFileName(string basefolder, string origname, string ext)
	{
		string newname = origname;
		int i = 1;
		bool test = true;
		while (test)
		{
			if (File.Exists(basefolder + newname + ext))
			{
				newname = origname + "_" + i;
				i++;
			}
			else
			{
				test = false;
			}
		}
		return newname;
	}

	/// <summary>
	/// The guard stops a second browser object being made while one is open.
	/// </summary>
	private static void InitGUI()
	{
		if (!guiIsActive)
		{
			guiGO = new GameObject("BrowserGUI");
			guiGO.AddComponent("FileGUI");
			guiIsActive = true;
			Lockmouse = true;
		}
	}

	/// <summary>
	/// Runs once, because init is set at the end.
	/// </summary>
	private static void InitPlatform()
	{
		if (!init)
		{
			AppDataFolder = Application.dataPath;
			switch (Application.platform)
			{
				case RuntimePlatform.WindowsPlayer:
					OS = 0;
					break;
				case RuntimePlatform.WindowsEditor:
					OS = 0;
					break;
				case RuntimePlatform.OSXDashboardPlayer:
					OS = 1;
					break;
				case RuntimePlatform.OSXPlayer:
					OS = 1;
					break;
				case RuntimePlatform.OSXEditor:
					OS = 1;
					break;
				case RuntimePlatform.WiiPlayer:
					OS = 2;
					break;
				case RuntimePlatform.IPhonePlayer:
					OS = 2;
					break;
				case RuntimePlatform.XBOX360:
					OS = 2;
					break;
				case RuntimePlatform.PS3:
					OS = 2;
					break;
				case RuntimePlatform.Android:
					OS = 2;
					break;
				case RuntimePlatform.WindowsWebPlayer:
					OS = 3;
					break;
				case RuntimePlatform.OSXWebPlayer:
					OS = 3;
					break;
			}
			// Consoles and mobile platforms use the personal folder too; if reading it throws,
			// they fall back to the web settings.
			if (OS < 3)
			{
				try
				{
					PFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
					RootDir = System.IO.Path.GetPathRoot(PFolder);
					Location = PFolder;
				}
				catch
				{
					
					PFolder = string.Empty;
					RootDir = "/";
					Location = AppDataFolder;
				}
			}
			else
			{
				PFolder = string.Empty;
				RootDir = "/";
				Location = AppDataFolder;
			}
			// Built from Location once, so changes to Location made later do not update it.
			DirectoryInfo = new DirectoryInfo(Location);
			init = true;
		}
	}
}
