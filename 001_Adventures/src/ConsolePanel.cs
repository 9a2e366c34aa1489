/*
 * Keeps a console of fifteen fading lines and a scrolling chat history for in-game messages,
 * system notices and player join or quit notices. LoadGame must run before any line is added: it
 * builds the line controls and, outside solo sessions, subscribes to session chat and client
 * connection events. Those handlers, and the local chat input callback, all funnel into AddLine.
 * AddLine shifts the short console down by one line and appends to the full chat text.
 * UpdateVisibility then fades each line out over time, and UnloadGame unsubscribes and destroys
 * the lines.
 */
using UnityEngine;

public class ConsolePanel : _Panel
{
	/// <summary>
	/// Matches the literal 15 that OnChatInputCB passes when truncating the local player's name.
	/// </summary>
	public const int MaxAliasChars = 15;

	/// <summary>
	/// Matches the literal 15 used by every loop over the console line controls.
	/// </summary>
	public const int NumConsoleLines = 15;

	public const float InitialFade = 1f;

	public const float FadeDecreaseSpeed = 0.05f;

	private static string playerJoinFmodEvent = "GUI/Main_GUI/GUI_PlayerJoin_01";

	private static string playerQuitFmodEvent = "GUI/Main_GUI/GUI_PlayerRageQuit_01";

	private static string playerChatFmodEvent = "GUI/Main_GUI/GUI_Chat_01";

	private static string playerChatAlertFmodEvent = "GUI/Main_GUI/GUI_ChatAlerte_01";

	/// <summary>
	/// Set in Load, so it refers to the most recently loaded panel.
	/// </summary>
	public static ConsolePanel Instance;

	public AGEcontrol ChatInputBackdrop;

	public AGEcontrolButton ChatActivateButton;

	public AGEcontrolTextField ChatInput;

	public AGEcontrol ConsoleLines;

	public AGEcontrolScrollView ChatContentSW;

	public AGEcontrol ChatContent;

	public Transform ConsoleLinePrefab;

	/// <summary>
	/// Scratch buffer reused to build each chat line; ColorToHexaKey overwrites it through its out
	/// parameter.
	/// </summary>
	private string format;

	/// <summary>
	/// Scratch buffer that receives the truncated player name.
	/// </summary>
	private string line;

	private ISessionManagementService sessionManagementService;

	private bool initialized;

	/// <summary>
	/// Pixel gap kept between the bottom of ConsoleLines and the newest line.
	/// </summary>
	private float margin = 4f;

	public ConsolePanel()
	{
	}

	public override void Load()
	{
		base.Load();
		ConsolePanel.Instance = this;
	}

	public override void LoadGame()
	{
		INetworkManagementService service;
		base.LoadGame();
		this.initialized = true;
		this.sessionManagementService = _Services.GetService<ISessionManagementService>();
		Diagnostics.Assert(this.sessionManagementService != null);
		Diagnostics.Assert(this.sessionManagementService.Ready);
		// Builds the line controls named Line00 to Line14, because "D2" pads the index to two
		// digits. AddLine and UpdateVisibility index these children by position.
		for (int i = 0; i < 15; i++)
		{
			Transform transforms = (Transform)UnityEngine.Object.Instantiate(this.ConsoleLinePrefab);
			transforms.parent = this.ConsoleLines.transform;
			transforms.name = string.Concat("Line", i.ToString("D2"));
			transforms.GetComponent<AGEcontrol>().Init();
		}
		this.ClearLines();
		this.ChatInput.Visible = false;
		this.ChatInputBackdrop.Visible = false;
		this.ChatInput.LoseFocus();
		this.ChatContent.Text = string.Empty;
		this.ChatContent.Position.height = this.ChatContentSW.Position.height;
		this.ChatContentSW.Visible = false;
		this.ConsoleLines.Visible = true;
		// Solo sessions get no chat or connection events, so the console then only shows lines
		// added through OnSystemNotification or the local input.
		if (this.sessionManagementService.Session.SessionMode != SessionMode.Solo)
		{
			this.sessionManagementService.Session.PlayerChat += new Session.PlayerChatEventHandler(this.Session_PlayerChat);
			service = _Services.GetService<INetworkManagementService>();
			Diagnostics.Assert(service != null);
			Diagnostics.Assert(service.Ready);
			service.ClientConnectionStateChanged += new NetworkManager.ClientConnectionStateChangedEventHandler(this.NetworkManagementService_ClientConnectionStateChanged);
		}
	}

	private void NetworkManagementService_ClientConnectionStateChanged(Player player, NetworkConnection.ClientConnectionState clientConnectionState, string playerName)
	{
		ISoundService service;
		// Events with no player name produce neither a sound nor a line.
		if (string.IsNullOrEmpty(playerName))
		{
			return;
		}
		ILocalizationDatatable datatable = _Datatables.GetDatatable<ILocalizationDatatable>();
		// The localization key is built from the state name, so ClientNone looks up
		// "%OnClientNoneTitle". A missing or empty entry suppresses both the sound and the notice.
		string notification = (string)datatable.GetValue(string.Concat("%On", clientConnectionState, "Title"), StaticString.Empty);
		if (!string.IsNullOrEmpty(notification))
		{
			service = _Services.GetService<ISoundService>();
			if (service != null && clientConnectionState == NetworkConnection.ClientConnectionState.ClientConnectedAndAuthenticated)
			{
				service.Play2DSound(ConsolePanel.playerJoinFmodEvent);
			}
			else if (service != null && clientConnectionState == NetworkConnection.ClientConnectionState.ClientNone)
			{
				service.Play2DSound(ConsolePanel.playerQuitFmodEvent);
			}
			notification = notification.Replace("$PlayerName", playerName);
			this.OnSystemNotification(notification);
		}
	}

	public override void UnloadGame()
	{
		// Removes the handlers even if LoadGame skipped subscribing in solo mode; in C#, removing
		// a delegate that was never added leaves the event unchanged.
		INetworkManagementService service = _Services.GetService<INetworkManagementService>();
		if (service != null)
		{
			service.ClientConnectionStateChanged -= new NetworkManager.ClientConnectionStateChangedEventHandler(this.NetworkManagementService_ClientConnectionStateChanged);
		}
		if (this.sessionManagementService.Session != null)
		{
			this.sessionManagementService.Session.PlayerChat -= new Session.PlayerChatEventHandler(this.Session_PlayerChat);
		}
		this.sessionManagementService = null;
		base.UnloadGame();
		this.ConsoleLines.DestroyAllChildren();
		this.initialized = false;
	}

	public override void Show(params object[] parameters)
	{
		base.Show(parameters);
		// Shifts the panel right by the galaxy scale panel's width when that panel is visible, so
		// the two do not overlap.
		if (!GalaxyScreen.Instance.GalaxyScalePanel.Visible)
		{
			base.AGEcontrol.GetComponent<AGEformAnchor>().PixelMarginLeft = 0f;
		}
		else
		{
			base.AGEcontrol.GetComponent<AGEformAnchor>().PixelMarginLeft = GalaxyScreen.Instance.GalaxyScalePanel.Position.width;
		}
		// Showing always returns the button to the collapsed state, so the next press calls
		// ActivateChat.
		this.ChatActivateButton.OnActivateMethod = "ActivateChat";
		this.ChatContentSW.StartCoroutine("DeferredResetDown");
	}

	public override void Hide()
	{
		base.Hide();
	}

	/// <summary>
	/// Swaps the short console for the full scrolled history and redirects the button so its next
	/// press closes chat.
	/// </summary>
	public void ActivateChat(GameObject obj)
	{
		this.ChatInput.Visible = true;
		this.ChatInputBackdrop.Visible = true;
		this.ChatInput.GainFocus();
		this.ChatContentSW.Visible = true;
		this.ConsoleLines.Visible = false;
		this.ChatContentSW.ResetDown();
		this.ChatActivateButton.OnActivateMethod = "DeactivateChat";
	}

	public void DeactivateChat()
	{
		this.ChatInput.Visible = false;
		this.ChatInputBackdrop.Visible = false;
		this.ChatInput.LoseFocus();
		this.ChatContentSW.Visible = false;
		this.ConsoleLines.Visible = true;
		this.ChatActivateButton.OnActivateMethod = "ActivateChat";
	}

	public void OnChatInputCB(GameObject obj)
	{
		INetworkManagementService service;
		NetworkMessage.ChatMessage chatMessage;
		Session session;
		ISoundService soundService;
		Diagnostics.Assert(this.sessionManagementService != null);
		// If the session is not open, nothing happens and the typed text is kept.
		if (this.sessionManagementService.Session.Opened)
		{
			if (!string.IsNullOrEmpty(this.ChatInput.Text))
			{
				// Builds the line as color key, then name cut to 15 characters with '.', then ">
				// #REVERT#", then the typed text.
				AGEutils.ColorToHexaKey(this.sessionManagementService.Session.LocalPlayer.Color, out this.format);
				AGEutils.TruncateString(this.sessionManagementService.Session.LocalPlayer.Name, 15, ref this.line, '.');
				this.format = string.Concat(this.format, this.line);
				this.format = string.Concat(this.format, "> #REVERT#");
				this.format = string.Concat(this.format, this.ChatInput.Text);
				// Only a host appends its own message here.
				if (this.sessionManagementService.Session.LocalPlayer.IsHost)
				{
					this.AddLine(this.format);
				}
				if (this.sessionManagementService.Session.LocalPlayer.IsLocal)
				{
					service = _Services.GetService<INetworkManagementService>();
					Diagnostics.Assert(service != null);
					Diagnostics.Assert(service.Ready);
					// Forwarding to the network and the send sound are skipped in solo sessions;
					// the input is still cleared below.
					if (this.sessionManagementService.Session.SessionMode != SessionMode.Solo)
					{
						chatMessage = new NetworkMessage.ChatMessage();
						chatMessage.PID = this.sessionManagementService.Session.LocalPlayer.Index;
						chatMessage.SendTime = service.Time;
						chatMessage.Text = this.ChatInput.Text;
						session = this.sessionManagementService.Session;
						session.ForwardMessage(null, chatMessage);
						soundService = _Services.GetService<ISoundService>();
						if (soundService != null)
						{
							soundService.Play2DSound(ConsolePanel.playerChatFmodEvent);
						}
					}
				}
				this.ChatInput.Text = string.Empty;
			}
			else
			{
				this.DeactivateChat();
			}
		}
	}

	public void OnPlayerChat(Player player, string chatLine)
	{
		// Uses the player's full name, unlike the truncated name used for local input.
		AGEutils.ColorToHexaKey(player.Color, out this.format);
		this.format = string.Concat(this.format, player.Name);
		this.format = string.Concat(this.format, "> #REVERT#");
		this.format = string.Concat(this.format, chatLine);
		ISoundService service = _Services.GetService<ISoundService>();
		if (service != null)
		{
			service.Play2DSound(ConsolePanel.playerChatAlertFmodEvent);
		}
		this.AddLine(this.format);
	}

	public void OnSystemNotification(string systemText)
	{
		this.AddLine(systemText);
	}

	private void Session_PlayerChat(object sender, Player player, string text)
	{
		// A chat event with no player is shown as a plain system line without the chat alert
		// sound.
		if (player == null)
		{
			this.OnSystemNotification(text);
		}
		else
		{
			this.OnPlayerChat(player, text);
		}
	}

	private void AddLine(string newLine)
	{
		// Moves every line down one slot, copying text and alpha from the slot above. Slot 0 holds
		// the newest line, and the text in slot 14 is overwritten and lost.
		for (int i = 14; i > 0; i--)
		{
			this.ConsoleLines.GetChildrenControls()[i].Position.height = 0f;
			this.ConsoleLines.GetChildrenControls()[i].ForceText(this.ConsoleLines.GetChildrenControls()[i - 1].Text, null);
			this.ConsoleLines.GetChildrenControls()[i].LocalAlpha = this.ConsoleLines.GetChildrenControls()[i - 1].LocalAlpha;
		}
		// Heights are zeroed before forcing the new text, and the stacking loop below reads each
		// control's height after ForceText.
		this.ConsoleLines.GetChildrenControls()[0].Position.height = 0f;
		this.ConsoleLines.GetChildrenControls()[0].ForceText(newLine, null);
		this.ConsoleLines.GetChildrenControls()[0].LocalAlpha = 1f;
		float height = this.ConsoleLines.GetPrivatePosition().height - this.margin;
		for (int j = 0; j < 15; j++)
		{
			this.ConsoleLines.GetChildrenControls()[j].Position.y = height - this.ConsoleLines.GetChildrenControls()[j].Position.height;
			height = this.ConsoleLines.GetChildrenControls()[j].Position.y;
		}
		this.ChatContent.Position.height = this.ChatContentSW.Position.height;
		AGEcontrol chatContent = this.ChatContent;
		// The history keeps every line ever added, each prefixed by a newline, so it begins with a
		// blank line.
		chatContent.Text = string.Concat(chatContent.Text, "\n", newLine);
		this.ChatContent.ForceText(this.ChatContent.Text, null);
		// Scrolls the history to the bottom after the text change, as Show does.
		this.ChatContentSW.StartCoroutine("DeferredResetDown");
	}

	private void ClearLines()
	{
		for (int i = 0; i < 15; i++)
		{
			this.ConsoleLines.GetChildrenControls()[i].Text = string.Empty;
		}
	}

	public void UpdateVisibility()
	{
		if (this.initialized)
		{
			for (int i = 0; i < 15; i++)
			{
				// Empty lines are skipped, so only shown text fades.
				if (!string.IsNullOrEmpty(this.ConsoleLines.GetChildrenControls()[i].Text))
				{
					// Alpha drops by 0.05 per second, so a new line at alpha 1 reaches 0 after
					// about 20 seconds. It is then cleared and stops being processed.
					this.ConsoleLines.GetChildrenControls()[i].LocalAlpha -= 0.05f * Time.deltaTime;
					if (this.ConsoleLines.GetChildrenControls()[i].LocalAlpha < 0f)
					{
						this.ConsoleLines.GetChildrenControls()[i].LocalAlpha = 0f;
						this.ConsoleLines.GetChildrenControls()[i].Text = string.Empty;
					}
				}
			}
		}
	}
}
