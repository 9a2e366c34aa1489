using UnityEngine;
using Cyrotor;
using Cyrotor.Unity.Audio;
using Cyrotor.Unity.Framework;
using Cyrotor.Unity.Game;
using Cyrotor.Unity.Gui;
using Cyrotor.Unity.Simulation;
using Cyrotor.Unity.View;
using Cyrotor.Xml;

public class TabPanel : _Panel
{
	public virtual void Refresh(params object[] parameters)
	{
	}

	public virtual void Update()
	{
	}

	/// <summary>
	/// Tabs start hidden; the controller decides which one is shown.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		this.AGEcontrol.Visible = false;
	}
}
