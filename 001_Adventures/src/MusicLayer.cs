using UnityEngine;

/// <summary>
/// One layer of a layered music theme: a parameter of the theme's event that moves, over
/// FadeDuration seconds, toward its activate value while the layer is enabled and toward its
/// desactivate value otherwise.
/// </summary>
public class MusicLayer
{
	#region Fields
	private float value;
	#endregion

	#region Properties
	public float ActivateParameterValue { get; set; }

	public float DesactivateParameterValue { get; set; }

	public bool Enable { get; set; }

	public float FadeDuration { get; set; }

	public string Name { get; set; }

	public string ParameterName { get; set; }
	#endregion

	#region Methods
	/// <summary>
	/// Sets the parameter of a new theme event at once to the layer's current target.
	/// </summary>
	public void InitParameterValue(FMOD.Event theme)
	{
		this.value = this.Enable ? this.ActivateParameterValue : this.DesactivateParameterValue;
		this.Apply(theme);
	}

	public void Update(float deltaTime, FMOD.Event theme)
	{
		float target = this.Enable ? this.ActivateParameterValue : this.DesactivateParameterValue;
		if (this.value == target)
			return;

		if (0f < this.FadeDuration)
		{
			float step = Mathf.Abs(this.ActivateParameterValue - this.DesactivateParameterValue) * deltaTime / this.FadeDuration;
			this.value = Mathf.MoveTowards(this.value, target, step);
		}
		else
		{
			this.value = target;
		}

		this.Apply(theme);
	}

	private void Apply(FMOD.Event theme)
	{
		if (null == theme)
			return;

		FMOD.EventParameter parameter;
		if (FMOD.RESULT.OK == theme.getParameter(this.ParameterName, out parameter) && null != parameter)
			parameter.setValue(this.value);
	}
	#endregion
}
