/*
 * Binds a text field to a string option; editing and validating both call the same handler, so the
 * option is updated on every change.
 */
using UnityEngine;

using Cyrotor;

public class OptionTextField : OptionBase
{ 

    public AGEcontrolTextField TextField;

    public override void SetContent(GameOption gameOption, GameObject clientObject)
    {
        base.SetContent(gameOption, clientObject);

        // Allowed characters, read through the localizer, and maximum length come from a textfield
        // attribute; with any other attribute type the field keeps its own settings.
        if (gameOption.GameOptionAttribute is GameOptionTextfieldAttribute)
        {
            AGEcontrol.Localiser.LocalizeString(
                (gameOption.GameOptionAttribute as GameOptionTextfieldAttribute).ValidChars, out TextField.ValidChars);
            TextField.TextMaxLength = (gameOption.GameOptionAttribute as GameOptionTextfieldAttribute).MaxLength;
        }

        TextField.OnChangeMethod = "OnOptionChangeCB";
        TextField.OnChangeObject = gameObject;

        TextField.OnValidateMethod = "OnOptionChangeCB";
        TextField.OnValidateObject = gameObject;
    }

    public override void RefreshContent()
    {
        TextField.Text = GameOption.GetValue<string>();
    }

    private void OnOptionChangeCB(GameObject obj)
    {
        // Empty text resets the option to the attribute's default instead of storing an empty
        // string.
        if (string.IsNullOrEmpty(TextField.Text))
        {
            GameOption.Value = GameOption.GameOptionAttribute.Default;
        }
        else
        {
            GameOption.Value = TextField.Text;
        }

        if (null != ClientObject)
        {
            ClientObject.SendMessage("OnOptionChangeCB", this.GameOption, SendMessageOptions.RequireReceiver);
        }
    }
}
