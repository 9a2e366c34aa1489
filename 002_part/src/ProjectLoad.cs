using System.Collections;
using UnityEngine;
using System.Xml;
using System.IO;

public class ProjectLoad : MonoBehaviour {

  public string PrjPath;
  private XmlDocument xdoc;
  private string basepath;
  private string projectName;


  public IEnumerator Load(string path) {
    WWW loader = new WWW(path);
    yield return loader;
    if (loader.error != null)
    {
      Diagnostics.LogError("File Not Found");
    }
    else
    {
      ReadProjectData(loader.text);
    }

    // Set status to Project
    FileIO.IsProject = true;
    // These FileIO updates run after either branch above, including when the fetch reported an
    // error.
    FileIO.CurProjectFolder = basepath;
    FileIO.CurProjectName = projectName;
    gameObject.name = "Project:"+ projectName;
    
    // Register All Data to FileIO
    FileIO.ProjectRegister();

    FileIO.Loaded(true);
    Destroy(this);

  }


	// Use this for initialization
	void Start () {
	  if (PrjPath != "")
	  {
      if (!PrjPath.Contains("http://") && !PrjPath.Contains("https://"))
      {
        // Any path without an http or https scheme is treated as a local file; the base path is
        // taken before the scheme is added.
        basepath = Path.GetDirectoryName(PrjPath);
        PrjPath = "file://" + PrjPath;
      }
      else
      {
        if (PrjPath.IndexOf("/") == -1)
          basepath = "";
        else
          basepath = PrjPath.Substring(0, PrjPath.LastIndexOf("/"));
      }

			StartCoroutine(Load(PrjPath));
	  }
	  else
	  {
      FileIO.IsProject = false;
      FileIO.Loaded(false);
	    Destroy(this);
	  }
	}

  private void ReadProjectData(string prjdata)
  {
    xdoc = new XmlDocument();
    // A null resolver stops XmlDocument from fetching external resources such as DTDs named in the
    // document.
    xdoc.XmlResolver = null;
    xdoc.LoadXml(prjdata);

  // Setup the Project loader 
    XmlNode nd = xdoc.GetElementsByTagName("UnityProject")[0];
    // Takes the first UnityProject element; if there is none, indexing or the cast result is null
    // and reading its child throws.
    XmlElement rxml = nd as XmlElement;

    // Project name
    projectName = rxml["Project_Name"].InnerXml;

  }
}
