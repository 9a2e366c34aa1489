/*
 * Shows a modal legal notice with a title and scrollable localized text, and passes the player's
 * answer to handlers supplied by the caller. Each ShowLegalRequest overload fills the text and
 * replaces all four stored handlers, using null for any handler it does not take. It then sets
 * whether the Later and Details buttons appear and shows the panel. Button callbacks hide the
 * panel before calling the matching handler, except Details, which leaves it open. In builds
 * labelled ALPHA or BETA, agreeing also records the acknowledgement in the registry and declining
 * quits the application.
 */
using UnityEngine;
using static AGEcontrol;

public class LegalPanel : _ModalPanel
{
	/// <summary>
	/// Set in Load, so it stays null until the panel has been loaded.
	/// </summary>
	static public LegalPanel Instance;
			
	// =================================================
	// Controls
	// =================================================
		
	// Title
	public AGEcontrol Title;

	// Content : text, logo, backdrop
	public AGEcontrolScrollView ContentSW;
	public AGEcontrol Content;

	// Buttons : Agree, Disagree
	public AGEcontrolButton AgreeButton;
	public AGEcontrolButton DisagreeButton;
	public AGEcontrolButton LaterButton;
	public AGEcontrolButton DetailsButton;

	public delegate void AcceptOrCancelEventHandler();

	/// <summary>
	/// Handlers stored by the last ShowLegalRequest call; any of them may be null, and each
	/// callback checks before calling.
	/// </summary>
	AcceptOrCancelEventHandler onAcceptEventHandler = null;
	AcceptOrCancelEventHandler onCancelEventHandler = null;
	AcceptOrCancelEventHandler onLaterEventHandler = null;
	AcceptOrCancelEventHandler onDetailsEventHandler = null;
		
	// =================================================
	// _ModalPanel Implementation
	// =================================================
	public override void Hide(bool instant)
	{
		base.Hide(instant);
	}

	// =================================================
	// AGEcontrol : Display
	// =================================================	
		
	public override void Load()
	{
		base.Load();
		
		Instance = this;
	}
	
	// =================================================
	// Reaction
	// =================================================
	
	public void ShowLegalRequest(string title, string content)
	{
		Title.Text = title;
		// The content height is reset to the scroll view's height before the new text is forced
		// in, and the view is scrolled back to the top, so a previous long notice does not leave
		// its size or offset behind.
		Content.Position.height = ContentSW.Position.height;
		Content.ForceText(Localiser.LocalizeString(content),null);
		ContentSW.ResetUp();
				
		// Clears handlers kept from an earlier request so old callbacks cannot fire for this one.
		onAcceptEventHandler = null;
		onCancelEventHandler = null;
		onLaterEventHandler = null;
		onDetailsEventHandler = null;
		
		LaterButton.Visible = false;
		DetailsButton.Visible = false;

		
		Show();
	}

	/// <summary>
	/// Legal the request.
	/// </summary>
	/// <param name="title">Title.</param>
	/// <param name="content">Content : don't localize this string, it's localized here.</param>
	/// <param name="onAccept">On accept.</param>
	/// <param name="onCancel">On cancel.</param>
	public void ShowLegalRequest(string title, string content, AcceptOrCancelEventHandler onAccept, AcceptOrCancelEventHandler onCancel)
	{
		Title.Text = title;
		Content.Position.height = ContentSW.Position.height;
		Content.ForceText(Localiser.LocalizeString(content),null);
		ContentSW.ResetUp();
		
		onAcceptEventHandler = onAccept;
		onCancelEventHandler = onCancel;
		onLaterEventHandler = null;
		onDetailsEventHandler = null;
		
		LaterButton.Visible = false;
		DetailsButton.Visible = false;

		
		Show();
	}
	
	/// <summary>
	/// Requests a legal request (Opt-in, no Opt-out)
	/// </summary>
	/// <param name="title">Title.</param>
	/// <param name="content">Content.</param>
	/// <param name="onAccept">On accept.</param>
	/// <param name="onCancel">On cancel.</param>
	/// <param name="onLater">On later.</param>
	/// <param name="onDetails">On details.</param>
	public void ShowLegalRequest(string title, string content, AcceptOrCancelEventHandler onAccept, AcceptOrCancelEventHandler onCancel, AcceptOrCancelEventHandler onLater, AcceptOrCancelEventHandler onDetails)
	{
		Title.Text = title;
		Content.Position.height = ContentSW.Position.height;
		Content.ForceText(Localiser.LocalizeString(content),null);
		ContentSW.ResetUp();
		
		onAcceptEventHandler = onAccept;
		onCancelEventHandler = onCancel;
		onLaterEventHandler = onLater;
		onDetailsEventHandler = onDetails;
		
		// Only this overload shows Later and Details; the other overloads hide them, since they
		// store no handler for those buttons.
		LaterButton.Visible = true;
		DetailsButton.Visible = true;

		
		Show();
	}

	// -------------------------------------------------
	// Event	
	// -------------------------------------------------
	
	public void OnAgreeCB(GameObject obj)
	{
		// Expected value of the service's Ready flag, checked by the asserts below.
		bool toBeReady = true;
		
		// The panel is hidden before the handler runs, so the handler may open another modal.
		Hide(false);
		if( onAcceptEventHandler != null )
			onAcceptEventHandler();
		
		// For alpha or beta builds, stores "True" (the result of bool.ToString) under that
		// version's acknowledgement key, provided the modification service exists.
		if( Application.Version.Label ==  "ALPHA" )
		{
			IModificationService modificationService = _Services.GetService<IModificationService>();
			if( null != modificationService)
			{
				Diagnostics.Assert( toBeReady == modificationService.Ready);
				modificationService.Registry.SetValue(Application.RE_AlphaVersionAcknowledged, true.ToString());
			}
		}
		else if( Application.Version.Label ==  "BETA" )
		{
			IModificationService modificationService = _Services.GetService<IModificationService>();
			if( null != modificationService)
			{
				Diagnostics.Assert( toBeReady == modificationService.Ready);
				modificationService.Registry.SetValue(Application.RE_BetaVersionAcknowledged, true.ToString());
			}
		}
	}
	
	public void OnDisagreeCB(GameObject obj)
	{
		Hide(false);
		
		if( onCancelEventHandler != null )
			onCancelEventHandler();
		
		// In alpha and beta builds, declining quits the application after the cancel handler has
		// run.
		if( Application.Version.Label ==  "ALPHA" || Application.Version.Label ==  "BETA" )
		{
			UnityEngine.Application.Quit();
		}
	}
	
	public void OnLaterCB(GameObject obj)
	{
		Hide(false);
		
		if( onLaterEventHandler != null )
			onLaterEventHandler();
	}
	
	/// <summary>
	/// Does not hide the panel, so the notice stays up while details are handled.
	/// </summary>
	public void OnDetailsCB(GameObject obj)
	{
		if( onDetailsEventHandler != null )
			onDetailsEventHandler();
	}
}
