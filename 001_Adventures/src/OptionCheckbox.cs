/*
 * Binds a toggle to a boolean option: the toggle calls OnOptionChangeCB by message name, which
 * stores the new state and forwards the option to the client object, requiring it to have a
 * receiver.
 */
using UnityEngine;

using Cyrotor;

public class OptionCheckbox : OptionBase
{

	public AGEcontrolToggle Toggle;

	public override void SetContent(GameOption gameOption, GameObject clientObject)
	{
		base.SetContent(gameOption, clientObject);

		Toggle.OnSwitchMethod = "OnOptionChangeCB";
		Toggle.OnSwitchObject = gameObject;
	}

	public override void RefreshContent()
	{
		Toggle.State = GameOption.GetValue<bool>();
	}

	private void OnOptionChangeCB(GameObject obj)
	{
		GameOption.Value = Toggle.State;
		if (null != ClientObject)
        {
            ClientObject.SendMessage("OnOptionChangeCB", GameOption, SendMessageOptions.RequireReceiver);
        }
	}

}
