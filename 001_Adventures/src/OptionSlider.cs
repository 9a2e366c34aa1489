/*
 * Binds a slider to a numeric option using the range and step from its slider attribute; changes
 * write the slider's clamped value back and notify the client object.
 */
using UnityEngine;

using Cyrotor;

public class OptionSlider : OptionBase
{
	public AGEcontrolSlider Slider;

	public override void SetContent(GameOption gameOption, GameObject clientObject)
	{
        base.SetContent(gameOption, clientObject);

		Diagnostics.Assert(gameOption.GameOptionAttribute is GameOptionSliderAttribute);

		Slider.Min = (gameOption.GameOptionAttribute as GameOptionSliderAttribute).MinValue;
		Slider.Max = (gameOption.GameOptionAttribute as GameOptionSliderAttribute).MaxValue;
		Slider.Increment = (gameOption.GameOptionAttribute as GameOptionSliderAttribute).Increment;
        Slider.Tooltip = "General:" + gameOption.GameOptionAttribute.Title;

		Slider.OnChangeMethod = "OnOptionChangeCB";
        Slider.OnChangeObject = gameObject;
    }

    public override void RefreshContent()
    {
        // Value is copied to ClampedValue so both agree after a refresh, and the slider's text is
        // cleared.
        Slider.Value = this.GameOption.GetValue<float>();
		Slider.ClampedValue = Slider.Value;
		Slider.Text = string.Empty;
    }

    private void OnOptionChangeCB(GameObject obj)
    {
        // The clamped value is stored rather than the raw Value.
        GameOption.Value = Slider.ClampedValue;

        if (null != ClientObject)
        {
            ClientObject.SendMessage("OnOptionChangeCB", this.GameOption, SendMessageOptions.RequireReceiver);
        }
    }
}
