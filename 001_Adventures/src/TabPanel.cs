/*
 * Base class for tab pages, with empty Refresh and Update hooks; each page starts hidden.
 */
using UnityEngine;
using Cyrotor;

public class TabPanel : _Panel
{
	public virtual void Refresh(params object[] parameters)
	{
	}

	public virtual void Update()
	{
	}

	protected override void Awake()
	{
		base.Awake();
		this.AGEcontrol.Visible = false;
	}
}
