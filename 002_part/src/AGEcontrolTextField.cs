using UnityEngine;

#pragma warning disable 0162

// Creates an editable text field with text that the user can edit. Unity can also handle the shortcuts provided naturally by this control (UnityGUI).
// Watch out : only one textfield will receive and handle successfully the inputs, as Unity uses current marked control as a way to direct the keyboard inputs.

public class AGEcontrolTextField : AGEcontrolTextAbstract
{
	protected override void Awake()
	{
		base.Awake();

		
		// A single-line field: line breaks are stripped, Return validates, and long text scrolls
		// to keep the cursor in view.
		ignoreLineFeed = true;
		scrollText = true;
	}

	public override void SpecificProcessUnityGUI()
	{
		 string newVal = this.Text;

		// From the documentation of GUI.TextField : "The return value is the new string that the user entered."
if (!string.IsNullOrEmpty(this.CustomStyle))
{
	// A negative TextMaxLength selects the unlimited overload. Zero is passed through as a limit.
	if (this.TextMaxLength < 0)
		newVal = GUI.TextField(GetPrivatePosition(), GetPrivatetext(), GetStyleUnityGUI(this.CustomStyle));
	else
		newVal = GUI.TextField(GetPrivatePosition(), GetPrivatetext(), TextMaxLength, GetStyleUnityGUI(this.CustomStyle));
}
else
{
	if (this.TextMaxLength < 0)
		newVal = GUI.TextField(GetPrivatePosition(), GetPrivatetext());
	else
		newVal = GUI.TextField(GetPrivatePosition(), GetPrivatetext(), TextMaxLength);
}
		if (Enable)
		{
			// Notifies before Text is updated, so a receiver that reads Text still sees the old
			// value.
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
