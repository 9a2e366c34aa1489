using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Galaxy view layer that draws the planned paths of the selected fleets, one GalaxyPathView per
/// path, under its own object.
/// </summary>
public class PathLayer : Layer
{
	#region Fields

	public UnityEngine.Object PointPathPrefab;

	/// <summary>Scale of the dot that ends a turn's move.</summary>
	public float EndTurnPointScale = 1.5f;

	private List<GalaxyPathView> pathViews = new List<GalaxyPathView>();

	#endregion

	#region Properties

	public static PathLayer Instance
	{
		get;
		private set;
	}

	#endregion

	#region Layer

	public override void Load(GalaxyView galaxyView)
	{
		base.Load(galaxyView);
		PathLayer.Instance = this;
	}

	public override void UnloadGame()
	{
		this.ClearPaths();
		base.UnloadGame();
	}

	#endregion

	#region Methods

	/// <summary>
	/// Draws the paths the fleets follow now.
	/// </summary>
	public void CreatePath(Fleet[] fleets)
	{
		List<GalaxyPath> paths = new List<GalaxyPath>();
		for (int i = 0; i < fleets.Length; i++)
		{
			GalaxyPath path = GalaxyFleetManager.Instance.GetFleetPath(fleets[i]);
			if (null != path)
			{
				paths.Add(path);
			}
		}

		this.CreatePath(paths.ToArray());
	}

	public void CreatePath(GalaxyPath[] paths)
	{
		for (int i = 0; i < paths.Length; i++)
		{
			GalaxyPathView pathView = new GalaxyPathView(paths[i], this.PointPathPrefab, this.EndTurnPointScale);
			pathView.Load(base.gameObject);
			this.pathViews.Add(pathView);
		}
	}

	public void ClearPaths()
	{
		for (int i = 0; i < this.pathViews.Count; i++)
		{
			this.pathViews[i].ClearPath();
		}

		this.pathViews.Clear();
	}

	#endregion
}
