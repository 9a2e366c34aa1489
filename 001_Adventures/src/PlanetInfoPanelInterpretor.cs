using UnityEngine;

/// <summary>
/// Mouse hotspot on the 3D info board of the planet on orbit OrbitIndex: hovering it shows the
/// tooltip of the matching control of the system screen's PlanetInfoPanel (ControlName, or the
/// whole panel when empty).
/// </summary>
public class PlanetInfoPanelInterpretor : Panel
{
	#region Fields

	public string ControlName = string.Empty;

	private AGEcontrol control;

	#endregion

	#region Properties

	public int OrbitIndex
	{
		get;
		set;
	}

	public float TooltipDepth
	{
		get;
		set;
	}

	#endregion

	#region Panel

	/// <summary>
	/// parameters[0] is the screen's PlanetInfoPanel array, parameters[1] its AGErenderer.
	/// </summary>
	public override void BindGui(params object[] parameters)
	{
		this.control = null;
		PlanetInfoPanel[] planetInfoPanels = (null != parameters && 0 < parameters.Length) ? parameters[0] as PlanetInfoPanel[] : null;
		if (null == planetInfoPanels || this.OrbitIndex < 0 || this.OrbitIndex >= planetInfoPanels.Length || null == planetInfoPanels[this.OrbitIndex])
		{
			return;
		}

		PlanetInfoPanel planetInfoPanel = planetInfoPanels[this.OrbitIndex];
		this.control = planetInfoPanel.PanelControl;
		if (!string.IsNullOrEmpty(this.ControlName))
		{
			AGEcontrol[] controls = planetInfoPanel.GetComponentsInChildren<AGEcontrol>();
			for (int i = 0; i < controls.Length; i++)
			{
				if (controls[i].name == this.ControlName)
				{
					this.control = controls[i];
					break;
				}
			}
		}
	}

	#endregion

	#region MonoBehaviour

	protected virtual void OnMouseEnter()
	{
		if (null != this.control && !string.IsNullOrEmpty(this.control.Tooltip))
		{
			AGEmanager.Instance.ForceTooltip(this.control.Tooltip, this.control.TooltipClientData, false, this.TooltipDepth);
		}
	}

	protected virtual void OnMouseExit()
	{
		if (null != this.control)
		{
			AGEmanager.Instance.ResetTooltip();
		}
	}

	#endregion
}
