/*
 * Owns the TabPanel children of this panel's control and keeps at most one of them shown, tracked
 * by currentTabIndex. Every lookup checks the index against the list, so -1 or any out-of-range
 * index means no tab is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Cyrotor;

public class TabPanelController : _Panel
{
	private List<TabPanel> tabs = new List<TabPanel>();

	/// <summary>
	/// -1 means no tab is selected.
	/// </summary>
	private int currentTabIndex = -1;

	public override void Load()
	{
		base.Load();
		// Only direct children are searched. Each tab found is added to the list in child order
		// and then loaded.
		foreach (Transform transform in this.AGEcontrol.transform)
		{
			TabPanel component = transform.GetComponent<TabPanel>();
			if (null != component)
			{
				this.tabs.Add(component);
				component.Load();
			}
		}
	}

	public override void LoadGame()
	{
		base.LoadGame();
		for (int i = 0; i < this.tabs.Count; i++)
		{
			this.tabs[i].LoadGame();
			this.tabs[i].Hide();
		}
	}

	public override void UnloadGame()
	{
		for (int i = 0; i < this.tabs.Count; i++)
		{
			this.tabs[i].Hide();
			this.tabs[i].UnloadGame();
		}
		base.UnloadGame();
	}

	public override void Show(params object[] parameters)
	{
		base.Show(parameters);
		// Shows the remembered tab again. After Hide the index is -1, so nothing appears until
		// ChangeTab is called.
		this.ShowTab(this.currentTabIndex, parameters);
	}

	public override void Hide()
	{
		base.Hide();
		// ShowTab(-1) hides the current tab and clears the selection.
		this.ShowTab(-1, new object[0]);
	}

	public void ChangeTab(string tabName, params object[] parameters)
	{
		// Selecting the tab that is already shown only refreshes it with the new parameters. A
		// name that matches no tab changes nothing.
		if (this.currentTabIndex >= 0 && this.currentTabIndex < this.tabs.Count && this.tabs[this.currentTabIndex].name == tabName)
		{
			this.RefreshTab(parameters);
		}
		else
		{
			for (int i = 0; i < this.tabs.Count; i++)
			{
				if (this.tabs[i].name == tabName)
				{
					this.ShowTab(i, parameters);
					break;
				}
			}
		}
	}

	public void ChangeTab(int index, params object[] parameters)
	{
		// Unlike the name overload, an out-of-range index is still stored here: the current tab is
		// hidden and no tab is shown.
		if (this.currentTabIndex != index)
		{
			this.ShowTab(index, parameters);
		}
		else
		{
			this.RefreshTab(parameters);
		}
	}

	public void Update()
	{
		if (this.currentTabIndex >= 0 && this.currentTabIndex < this.tabs.Count)
		{
			this.tabs[this.currentTabIndex].Update();
		}
	}

	/// <summary>
	/// Hides the old tab before storing and showing the new one, so at most one tab is visible.
	/// </summary>
	private void ShowTab(int index, params object[] parameters)
	{
		if (this.currentTabIndex >= 0 && this.currentTabIndex < this.tabs.Count)
		{
			this.tabs[this.currentTabIndex].Hide();
		}
		this.currentTabIndex = index;
		if (this.currentTabIndex >= 0 && this.currentTabIndex < this.tabs.Count)
		{
			this.tabs[this.currentTabIndex].Show(parameters);
		}
	}

	private void RefreshTab(params object[] parameters)
	{
		if (this.currentTabIndex >= 0 && this.currentTabIndex < this.tabs.Count)
		{
			this.tabs[this.currentTabIndex].Refresh(parameters);
		}
	}
}
