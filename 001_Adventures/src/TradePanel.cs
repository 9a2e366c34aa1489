/*
 * Lists a star system's trade routes as text rows, with a title showing the route count and cap
 * and a blockade marker. Awake chooses one of two refresh routines, and Refresh always calls the
 * chosen one. Bind refreshes once and then re-runs Refresh on every PropertiesRefreshed event of
 * the system until Unbind removes the handler. Row controls are created only when there are more
 * routes than rows; surplus rows are hidden rather than destroyed.
 */
using System;
using System.Linq;
using UnityEngine;
using Cyrotor;

public class TradePanel : CollapsingPanel
{
	public AGEcontrolScrollView TradeRoutesTableSW;

	public AGEcontrol TradeRoutesTable;

	public AGEcontrol TradeTitleBar;

	public AGEcontrol BlockadeMarker;

	public Transform TradeRoutePrefab;

	public string RouteLocalizedTitle;

	private StarSystem starSystem;

	/// <summary>
	/// Set in Awake; Refresh calls it, so Awake must have run first.
	/// </summary>
	private RefreshHandler refreshImpl;

	/// <summary>
	/// Same as Refresh_Vanilla, except that the gain symbol switches from money to food when the
	/// empire has the AffinityHarmony tag and has unlocked TechT13Harmony.
	/// </summary>
	private void Refresh_Xp1()
	{
		base.Refresh();
		if (this.starSystem == null)
		{
			return;
		}
		var tradeRoutes = this.starSystem.Empire.DepartmentOfCommerce.GetTradeRoutes(this.starSystem);
		var count = 0;
		// The table height is first reset to the scroll view's height, so it only grows when the
		// routes need more space.
		this.TradeRoutesTable.Position.height = this.TradeRoutesTableSW.Position.height;
		if (tradeRoutes == null)
		{
			for (int i = 0; i < this.TradeRoutesTable.GetChildrenControls().Count; i++)
			{
				this.TradeRoutesTable.GetChildrenControls()[i].Visible = false;
			}
		}
		else
		{
			// Adds rows only for the routes beyond the existing child count. For example, 3 rows
			// and 5 routes create Route03 and Route04.
			for (int j = this.TradeRoutesTable.GetChildrenControls().Count; j < tradeRoutes.Count; j++)
			{
				var transform = UnityEngine.Object.Instantiate(this.TradeRoutePrefab) as Transform;
				transform.parent = this.TradeRoutesTable.transform;
				transform.name = "Route" + j.ToString("D2");
				transform.GetComponent<AGEcontrol>().Init();
			}
			for (int k = 0; k < this.TradeRoutesTable.GetChildrenControls().Count; k++)
			{
				AGEcontrol routeControl = this.TradeRoutesTable.GetChildrenControls()[k];
				if (k < tradeRoutes.Count)
				{
					routeControl.Visible = true;
					String symbol = "MoneyTiny";
					if (this.starSystem.Empire.SimulationObject.Tags.Contains("AffinityHarmony") && 
					    this.starSystem.Empire.DepartmentOfScience.IsTechnologyUnlocked("TechT13Harmony"))
					{
						symbol = "FoodTiny";
					}
					routeControl.Text = tradeRoutes[k].DestinationSystem.LocalizedName + "  " + ((int)tradeRoutes[k].GetDustGain()) + AGEmanager.Instance.FetchSymbol(symbol) + " " + ((int)tradeRoutes[k].GetScienceGain()) + AGEmanager.Instance.FetchSymbol("ScienceTiny");
				}
				else
				{
					routeControl.Visible = false;
				}
			}
			count = tradeRoutes.Count;
			if (count > 0)
			{
				// The integer division reserves one child height per two routes, rounded up. For
				// example, 5 routes give (5+1)/2 = 3 heights.
				float tableHeight = ((count + 1) / 2 * this.TradeRoutesTable.GetChildrenControls()[0].Position.height);
				if (tableHeight > this.TradeRoutesTable.Position.height)
				{
					this.TradeRoutesTable.Position.height = tableHeight;
				}
			}
		}
		this.TradeRoutesTableSW.ResetUp();
		this.TradeTitleBar.Text = count + "/" + this.starSystem.GetPropertyValue("MaxTradeRoutes") + " " + global::AGEcontrol.Localiser.LocalizeString(this.RouteLocalizedTitle);
		this.BlockadeMarker.Visible = this.starSystem.IsUnderBlocus;
	}

	protected override void Awake()
	{
		base.Awake();

		// The routine is picked once here, so the expansion flag is read only in Awake.
		if (DLC.ExpansionPack.Activated)
		{
			refreshImpl = Refresh_Xp1;
		}
		else
		{
			refreshImpl = Refresh_Vanilla;
		}
	}

	public void Bind(StarSystem starSystem)
	{
		Diagnostics.Assert(null == this.starSystem);
		this.starSystem = starSystem;
		// Refreshes immediately, then subscribes so later property refreshes redraw the panel. The
		// assert requires Unbind to have run before binding another system.
		this.Refresh();
		this.starSystem.PropertiesRefreshed += this.StarSystem_PropertiesRefreshed;
	}

	public void Unbind()
	{
		if (starSystem != null)
		{
			// Removes the same handler that Bind added, so an unbound system no longer triggers
			// refreshes.
			starSystem.PropertiesRefreshed -= this.StarSystem_PropertiesRefreshed;
			starSystem = null;
		}
	}

	public override void UnloadGame()
	{
		// Unbinding here removes the subscription before the game data goes away.
		Unbind();
		base.UnloadGame();
	}

	public override void Refresh()
	{
		refreshImpl();
	}

	private void Refresh_Vanilla()
	{
		base.Refresh();
		if (starSystem == null)
		{
			return;
		}
		var tradeRoutes = starSystem.Empire.DepartmentOfCommerce.GetTradeRoutes(starSystem);
		var count = 0;

		TradeRoutesTable.Position.height = TradeRoutesTableSW.Position.height;
		if (tradeRoutes == null)
		{
			for (int i = 0; i < TradeRoutesTable.GetChildrenControls().Count; i++)
			{
				TradeRoutesTable.GetChildrenControls()[i].Visible = false;
			}
		}
		else
		{
			// Creates rows only for the routes that have no row yet. Existing rows are reused.
			for (int j = TradeRoutesTable.GetChildrenControls().Count; j < tradeRoutes.Count; j++)
			{
				Transform transform = UnityEngine.Object.Instantiate(TradeRoutePrefab) as Transform;
				transform.parent = TradeRoutesTable.transform;
				transform.name = "Route" + j.ToString("D2");
				transform.GetComponent<AGEcontrol>().Init();
			}
			// Rows are filled in route order. Rows past the route count stay in place but are
			// hidden.
			for (int k = 0; k < TradeRoutesTable.GetChildrenControls().Count; k++)
			{
				var routeControl = TradeRoutesTable.GetChildrenControls()[k];
				if (k < tradeRoutes.Count)
				{
					routeControl.Visible = true;
					// Each row shows the destination name, then the dust and science gains
					// truncated to whole numbers, each followed by its symbol.
					routeControl.Text = 
						tradeRoutes[k].DestinationSystem.LocalizedName + "  " + 
						((int)tradeRoutes[k].GetDustGain()) + AGEmanager.Instance.FetchSymbol("MoneyTiny") + " " + 
						((int)tradeRoutes[k].GetScienceGain()) + AGEmanager.Instance.FetchSymbol("ScienceTiny");
				}
				else
				{
					routeControl.Visible = false;
				}
			}
			count = tradeRoutes.Count;
			if (count > 0)
			{
				var tableHeight = ((count + 1) / 2 * TradeRoutesTable.GetChildrenControls()[0].Position.height);
				if (tableHeight > TradeRoutesTable.Position.height)
				{
					TradeRoutesTable.Position.height = tableHeight;
				}
			}
		}
		TradeRoutesTableSW.ResetUp();
		// The title reads "<routes>/<MaxTradeRoutes> <localized title>", where the count is 0 when
		// there are no routes.
		TradeTitleBar.Text = "" + count + "/" + starSystem.GetPropertyValue("MaxTradeRoutes") + " " + global::AGEcontrol.Localiser.LocalizeString(RouteLocalizedTitle);
		BlockadeMarker.Visible = starSystem.IsUnderBlocus;
	}

	private void StarSystem_PropertiesRefreshed(object sender)
	{
		this.Refresh();
	}

	private delegate void RefreshHandler();
}
