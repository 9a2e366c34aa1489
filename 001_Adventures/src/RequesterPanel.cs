/*
 * Shows a general modal message with up to two buttons and reports which one was pressed. It does
 * so either by SendMessage to a client GameObject, using a method name, or through a bool
 * callback. All RequestOK and RequestOKCancel variants funnel into the full Request, which stores
 * the client and method names, shows only the buttons that have text, localizes the message and
 * shows the panel. The timeout variant also starts a coroutine that counts down once per second
 * and then presses button 2. HandleLastNetworkError turns the network service's pending
 * compatibility or network error into an OK request and then clears that error.
 */
using UnityEngine;
using static AGEcontrol;
using System.Collections;

public class RequesterPanel : _ModalPanel
{
	/// <summary>
	/// Set in Load; HandleLastNetworkError does nothing while it is null.
	/// </summary>
	static public RequesterPanel Instance;
			
	// =================================================
	// Controls
	// =================================================
	
	public AGEcontrol Message;
	public AGEcontrolButton Button1;
	public AGEcontrolButton Button2;
	public AGEcontrol Button1Image;
	public AGEcontrol Button2Image;
	public AGEcontrol ButtonsBackdrop;

	// =================================================
	// Properties 
	// =================================================

	GameObject client = null;
	/// <summary>
	/// Method names sent to the client for each button; a name is only replaced when a request
	/// shows that button.
	/// </summary>
	string button1Method = string.Empty;
	string button2Method = string.Empty;
	System.Action<bool> callback = null;	// told true for button 1, false for button 2
	/// <summary>
	/// Whole seconds left before the request cancels itself; UpdateTimeout decrements it.
	/// </summary>
	int remainingDuration;	// for cancel-timeout
	/// <summary>
	/// Localization key read again on each tick, so $Time can be substituted into fresh text.
	/// </summary>
	string durationKey;		// for cancel-timeout, time

	// =================================================
	// Ruytine
	// =================================================

	static public void HandleLastNetworkError()
	{
		if (null == Instance)
		{
			return;
		}

		// Any open request is closed instantly before the error is shown.
		Instance.Hide(true);

		INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
		if (null  != networkManagementService)
		{
			// A compatibility error takes priority; in this branch the plain network error is left
			// as it is.
			if (NetworkCompatibilityError.None != networkManagementService.LastNetworkCompatibilityErrorType)
			{
				IGuiService guiService = _Services.GetService<IGuiService>();
				Diagnostics.Assert(null != guiService);

				MainMenuScreen mainMenuScreen;
				// The message is shown only if the main menu screen is found, but the error is
				// cleared in either case.
				if( guiService.TryGetVallue("01_MainMenuScreen", out mainMenuScreen) )
				{
					// Only a NeedRestart error asks the main menu screen to run
					// OnConnectionCancelRestartCB when OK is pressed.
					if (NetworkCompatibilityError.NeedRestart == networkManagementService.LastNetworkCompatibilityErrorType)
					{
						Instance.RequestOK(networkManagementService.LastNetworkCompatibilityErrorMessage, mainMenuScreen.gameObject, "OnConnectionCancelRestartCB");
					}
					else
					{
						Instance.RequestOK(networkManagementService.LastNetworkCompatibilityErrorMessage, null, string.Empty);
					}
				}
				networkManagementService.SetLastNetworkCompatibilityErrorMessage(NetworkCompatibilityError.None, string.Empty);
			}
			else
			{		
				switch (networkManagementService.LastNetworkError)
				{
				case NetworkError.None:
				case NetworkError.Ok:
					break;

				default:
					{
						// The key is built from the enum name as "%NetworkError" + name + "Title".
						// An error with no matching entry shows nothing but is still cleared.
						string error = "%NetworkError" + networkManagementService.LastNetworkError.ToString() + "Title";
						ILocalizationDatatable localizationDatatable = _Datatables.GetDatatable<ILocalizationDatatable>();
			
						if (null != localizationDatatable)
						{
							if (localizationDatatable.Contains(error))
							{
								string message = (string)localizationDatatable.GetValue(error);
								if (0 != networkManagementService.LastSteamError)
								{
									string steamFormat = (string)localizationDatatable.GetValue("%LastSteamErrorFormat", "($LastSteamError)");
									// The Steam code is written as eight lower-case hex digits,
									// for example 26 becomes "0x0000001a". It replaces
									// $LastSteamError in the format text, which defaults to
									// "($LastSteamError)", and the result is appended after a
									// space.
									steamFormat = steamFormat.Replace("$LastSteamError", string.Format ("0x{0:x8}", networkManagementService.LastSteamError));
									message += " ";
									message += steamFormat;
								}
								
								Instance.RequestOK(message, null, string.Empty);

							}
						}
					}
					break;
				}	
				networkManagementService.SetLastError(NetworkError.None);
			}
		}

	}

	
	// =================================================
	// _ModalPanel Implementation
	// =================================================
	public override void Hide(bool instant)
	{
		// Stopping by name ends a running UpdateTimeout, so a closed panel does not later press
		// button 2.
		StopCoroutine("UpdateTimeout");
		base.Hide(instant);
	}

	// =================================================
	// AGEcontrol : Display
	// =================================================	
		
	public override void Load()
	{
		base.Load();
		
		// Back acts only through HandleBackRequest below.
		CanCloseWhenBacking = false;
		Instance = this;
	}
	
	
	// -------------------------------------------------
	// Reaction
	// -------------------------------------------------
	
	public void RequestOKCancel(string message, GameObject client, string confirmMethod)
	{
		Request(message, client, "%RequestOKTitle", "%RequestCancelTitle", AGEmanager.Instance.FindDynamicTexture("menuOKGreen", false), AGEmanager.Instance.FindDynamicTexture("menuCancel", false), confirmMethod, string.Empty);
	}
	
	public void RequestOKCancel(string message, GameObject client, string confirmMethod, string cancelMethod)
	{
		Request(message, client, "%RequestOKTitle", "%RequestCancelTitle", AGEmanager.Instance.FindDynamicTexture("menuOKGreen", false), AGEmanager.Instance.FindDynamicTexture("menuCancel", false), confirmMethod, cancelMethod);
	}
	
	/// <summary>
	/// Requests a OK-Cancel with a cancel timeout.
	/// </summary>
	/// <param name="message">Message key</param>
	/// <param name="client">Client</param>
	/// <param name="confirmMethod">Confirm method.</param>
	/// <param name="cancelMethod">Cancel method.</param>
	/// <param name="timeoutDuration">Timeout duration. (in seconds)</param>
	public void RequestOKCancelTimeout(string message, GameObject client, string confirmMethod, string cancelMethod, float timeoutDuration)
	{
		// The message key also serves as the countdown text. The duration is rounded to whole
		// seconds, so 2.6 gives 3. A value that rounds to zero or less makes the coroutine press
		// button 2 at once.
		Request(message, client, "%RequestOKTitle", "%RequestCancelTitle", AGEmanager.Instance.FindDynamicTexture("menuOKGreen", false), AGEmanager.Instance.FindDynamicTexture("menuCancel", false), confirmMethod, cancelMethod);
		
		durationKey = message;
		remainingDuration = Mathf.RoundToInt(timeoutDuration);
		StartCoroutine("UpdateTimeout");
	}
	
	/// <summary>
	/// Shows only the OK button; with an empty method name or a null client, pressing it just
	/// closes the panel.
	/// </summary>
	public void RequestOK(string message, GameObject client, string confirmMethod = "")
	{
		Request(message, client, "%RequestOKTitle", string.Empty, AGEmanager.Instance.FindDynamicTexture("menuOKGreen", false), null, confirmMethod, string.Empty);
	}
	
	public void RequestCancel(string message, GameObject client, string cancelMethod)
	{
		Request(message, client, string.Empty, "%RequestCancelTitle", null, AGEmanager.Instance.FindDynamicTexture("menuCancel", false), string.Empty, cancelMethod);
	}
	
	/// <summary>
	/// Asks the question with its title above, and calls back with true for button 1 and false for
	/// button 2.
	/// </summary>
	public void Request(string title, string message, string button1Text, string button2Text, System.Action<bool> callback)
	{
		// The title is passed to the full Request as its message, so it is localized there. That
		// call also clears any callback, which is why the callback is stored afterwards. The
		// second text is appended on a new line without localization.
		Request(title, null, button1Text, button2Text, AGEmanager.Instance.FindDynamicTexture("menuOKGreen", false), AGEmanager.Instance.FindDynamicTexture("menuCancel", false), string.Empty, string.Empty);
		this.callback = callback;
		Message.Text = Message.Text + "\n" + message;
		Message.ForceText(Message.Text, null);
	}
	
	public void Request(string message, GameObject client = null, string button1Text = "", string button2Text = "", Texture2D button1Image = null, Texture2D button2Image = null, string button1Method = "", string button2Method = "")
	{
		// Resets the client and callback left by any previous request.
		this.client = client;
		this.callback = null;
		
		Button1.Visible = false;
		Button2.Visible = false;
		
		if(!string.IsNullOrEmpty(button1Text))
		{
			Button1.Visible = true;
			Button1.Text = button1Text;
			Button1Image.Image = button1Image;
			this.button1Method = button1Method;
		}
		
		if(!string.IsNullOrEmpty(button2Text))
		{
			Button2.Visible = true;
			Button2.Text = button2Text;
			Button2Image.Image = button2Image;
			this.button2Method = button2Method;
		}
		
		// The button backdrop is shown only when at least one button is visible.
		ButtonsBackdrop.Visible = Button1.Visible || Button2.Visible;
		
		Localiser.LocalizeString(message, out Message.Text);
		Message.ForceText(Message.Text, null); 
		Show();
	}
	
	// -------------------------------------------------
	// Event Reaction:
	// -------------------------------------------------
	public void OnButton1CB(GameObject obj)
	{
		Hide(false);

		if ((null != client) && !string.IsNullOrEmpty(button1Method))
		{
			// The client is notified after Hide, so it may open a new request in response.
			client.SendMessage(button1Method);
		}
		
		// The callback runs after any client message, so one press can notify both a client method
		// and a callback.
		this.Answer(true);
	}
	 
	 public void OnButton2CB(GameObject obj)
	 {
		Hide(false);

		if (null != client && !string.IsNullOrEmpty(button2Method))
		{
			client.SendMessage(button2Method);
		}

		this.Answer(false);
	 }

	void Answer(bool result)
	{
		if (null != this.callback)
		{
			// Cleared first, so the callback may open a new request.
			System.Action<bool> answer = this.callback;
			this.callback = null;
			answer(result);
		}
	}

	/// <summary>
	/// Back acts as button 2 only while that button is visible; a request with only OK ignores
	/// back.
	/// </summary>
	public override void HandleBackRequest()
	{
		if (Button2.Visible)
		{
			OnButton2CB(Button2.gameObject);
		}
	}

	IEnumerator UpdateTimeout()
	{
		while(0 < remainingDuration)
		{
			// On each tick, sets Position to the full screen size before the text is refreshed.
			AGEcontrol.Position = new Rect(0, 0, Screen.width, Screen.height);
			
			Localiser.LocalizeString(durationKey, out Message.Text);
			// Example with 3 seconds: the text shows 3, 2 and 1 a second apart, then the loop ends
			// and button 2 is pressed, which hides the panel and sends the cancel method.
			Message.Text = Message.Text.Replace("$Time", remainingDuration.ToString());
			
			yield return new WaitForSeconds(1);
			--remainingDuration;
		}
		
		OnButton2CB(Button2.gameObject);
	}
}
