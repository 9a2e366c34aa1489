/*
 * Multiline edit box drawn through UnityGUI's TextArea. When the control is enabled, it stores the
 * returned text and sends the change message if that text differs from Text.
 */
using UnityEngine;

// Somewhat the same as a TextField, yet this is a multiline edit box.

public class AGEcontrolTextArea : AGEcontrolTextAbstract
{
	public override void SpecificProcessUnityGUI()
	{
		string newVal = this.Text;
		if (!string.IsNullOrEmpty(this.CustomStyle))
		{
			// A negative TextMaxLength uses the overload without a length; zero or more is passed
			// on as the maximum.
			if(this.TextMaxLength < 0)
				newVal = GUI.TextArea(GetPrivatePosition(), GetPrivatetext(), GetStyleUnityGUI(this.CustomStyle));
			else
				newVal = GUI.TextArea(GetPrivatePosition(), GetPrivatetext(), TextMaxLength, GetStyleUnityGUI(this.CustomStyle));
		}
		else
		{
			if (this.TextMaxLength < 0)
				newVal = GUI.TextArea(GetPrivatePosition(), GetPrivatetext());
			else
				newVal = GUI.TextArea(GetPrivatePosition(), GetPrivatetext(), TextMaxLength);
		}
		if (Enable)
		{
			if ((newVal != this.Text) && this.OnChangeObject && !string.IsNullOrEmpty(this.OnChangeMethod))
			{
				this.OnChangeObject.SendMessage(this.OnChangeMethod, this.gameObject,
				SendMessageOptions.DontRequireReceiver);
			}

			this.Text = newVal;
		}
		if (ClipContent)
			GUI.BeginGroup(GetPrivatePosition());
	}
}
