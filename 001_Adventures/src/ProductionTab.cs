using UnityEngine;

/// <summary>
/// Tab of the empire management screen showing a star system's production: what it can build
/// and its construction queue, items being dragged through the screen's QueueDragPanel.
/// </summary>
public class ProductionTab : TabPanel
{
	#region Fields

	/// <summary>
	/// Set by the empire management screen, which owns the drag panel.
	/// </summary>
	public static QueueDragPanel QueueDragPanel = null;

	public Transform DevelopmentPanelPrefab = null;

	public Transform QueuePanelPrefab = null;

	private DevelopmentPanel developmentPanel = null;

	private QueuePanel queuePanel = null;

	private StarSystem currentStarSystem = null;

	#endregion

	#region MonoBehaviour Methods

	public override void Load()
	{
		base.Load();

		Transform instance = Object.Instantiate(this.DevelopmentPanelPrefab) as Transform;
		instance.parent = base.transform;
		instance.name = "DevelopmentPanel";
		this.developmentPanel = instance.GetComponent<DevelopmentPanel>();
		this.developmentPanel.Load();
		// Both panels are created under this tab and loaded once here. LoadGame, Show and Bind
		// rely on them existing.
		this.developmentPanel.SetCollapsing(false);

		instance = Object.Instantiate(this.QueuePanelPrefab) as Transform;
		instance.parent = base.transform;
		instance.name = "QueuePanel";
		this.queuePanel = instance.GetComponent<QueuePanel>();
		this.queuePanel.Load();
		this.queuePanel.SetCollapsing(false);
	}

	public override void LoadGame()
	{
		base.LoadGame();

		this.developmentPanel.LoadGame();
		this.queuePanel.LoadGame();
	}

	public override void UnloadGame()
	{
		// Unbinds while the panels are still loaded. The panels unload in reverse order of Load,
		// and base goes last.
		this.Unbind();
		this.queuePanel.UnloadGame();
		this.developmentPanel.UnloadGame();

		base.UnloadGame();
	}

	#endregion

	#region Backup Methods

	public override void Show(params object[] parameters)
	{
		base.Show(parameters);

		Diagnostics.Assert(null != parameters, "[ProductionTab] Show: Invalid null parameters.");
		Diagnostics.Assert(0 < parameters.Length, "[ProductionTab] Show: Invalid empty parameters.");

		// A first parameter that is not a StarSystem becomes null, which leaves the tab unbound.
		this.Bind(parameters[0] as StarSystem);
		this.developmentPanel.Show();
		this.queuePanel.Show();
	}

	public override void Refresh(params object[] parameters)
	{
		base.Refresh(parameters);

		// Expects at least one parameter, as Show does; an empty array throws here. A first
		// parameter that is not a StarSystem unbinds the tab.
		this.Bind(parameters[0] as StarSystem);
	}

	public override void Hide()
	{
		base.Hide();

		this.Unbind();
		this.developmentPanel.Hide();
		this.queuePanel.Hide();
	}

	public override void Update()
	{
		base.Update();

		if (null != this.currentStarSystem && null != ProductionTab.QueueDragPanel)
		{
			// Runs every frame, but only while a system is bound and the shared drag panel exists.
			SystemScreen.ProcessConstructionDrag(ProductionTab.QueueDragPanel, this.queuePanel);
		}
	}

	#endregion

	#region Private Methods

	private void Bind(StarSystem starSystem)
	{
		// Unbinds first, so neither the panels nor the shared static drag panel stay bound to the
		// previous system. A null system leaves everything unbound.
		this.Unbind();
		this.currentStarSystem = starSystem;
		if (null != this.currentStarSystem)
		{
			this.developmentPanel.Bind(this.currentStarSystem);
			this.queuePanel.Bind(this.currentStarSystem);
			if (null != ProductionTab.QueueDragPanel)
			{
				// The drag panel is static and shared, so it follows whichever system this tab
				// bound last.
				ProductionTab.QueueDragPanel.Bind(this.currentStarSystem);
			}
		}
	}

	private void Unbind()
	{
		if (null != this.currentStarSystem)
		{
			this.developmentPanel.Unbind();
			this.queuePanel.Unbind();
			if (null != ProductionTab.QueueDragPanel)
			{
				ProductionTab.QueueDragPanel.Unbind();
			}

			this.currentStarSystem = null;
		}
	}

	#endregion
}
