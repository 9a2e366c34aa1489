/*
 * Binds the GUI service, then loads each non-empty entry of LevelNames additively, waiting for
 * each load to finish before starting the next, and finally calls the base binding; after every
 * load and a one-second pause, all objects tagged AssetCache are scheduled for destruction.
 */
using System.Collections;
using UnityEngine;


public class AssetManager : _Manager
{
    public string[] LevelNames = null;

    public AssetManager()
    {
        base.Name = "AssetManager";
    }

    #region _Manager overrides
    
    protected override IEnumerator BindServices()
    {
        yield return StartCoroutine(BindService<IGuiService>(null));

        foreach (string levelName in this.LevelNames)
        {
            if (string.IsNullOrEmpty(levelName)) continue;
            yield return StartCoroutine(this.LoadScene(levelName));
        }
		base.BindServices();
    }

    #endregion

    #region scene management

    private IEnumerator LoadScene(string levelName)
    {
        Diagnostics.Assert(!string.IsNullOrEmpty(levelName));
        AsyncOperation op = UnityEngine.Application.LoadLevelAdditiveAsync(levelName);
        // A null operation ends this coroutine early, so no cache objects are searched for or
        // destroyed for that level.
        if (null == op) yield break;

        while (!op.isDone)
        {
            yield return null;
        }

        yield return new WaitForSeconds(1);

        GameObject[] caches = GameObject.FindGameObjectsWithTag("AssetCache");
        if (null != caches)
        {
            foreach (var child in caches)
            {
                Object.Destroy(child, 0.1f);
            }
        }

        #endregion
    }
}
