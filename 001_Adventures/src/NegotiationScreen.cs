/*
 * Runs the diplomacy negotiation screen between the local empire and one contacted empire: the
 * player builds a deal from term categories on both sides, sees the diplomatic status, AI attitude
 * and both empires' resources, and offers the contract through DepartmentOfForeignAffairs.
 * LoadGame groups the term datatable into Categories and builds the category toggles, and Show
 * must follow it because it resets both selections to DefaultCategory. Every selection change runs
 * RefreshSelectedTerms, then Refresh, which mails the contacted empire for its allowed terms and,
 * for an AI, a deal price. Replies come through Mailbox_InboxCollectionChange into OnMessage,
 * which parses allowed terms, deal prices, refusals and allies' treaty responses. Symmetric terms
 * are mirrored into the other side's list as clones flagged Copy, and those clones are dropped
 * before a contract is offered.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;

public class NegotiationScreen : _Screen
{
	#region Class
	/// <summary>
	/// Holds the contacted empire's verdict on one term, as parsed from an AllowedTermsList reply:
	/// the decoded term, whether it may be picked, and reason keys that RefreshTermOptions joins
	/// into a DealRejection tooltip.
	/// </summary>
	public class TermProposition
	{
		#region Constructor
		/// <summary>
		/// The term must not be null; this form starts the term disallowed and with a null Reasons
		/// array.
		/// </summary>
		public TermProposition(Term term)
		{
			Diagnostics.Assert(null != term);

			Term = term;
			Allowed = false;
			Reasons = null;
		}

		/// <summary>
		/// Used by ParseAllowedTermsList; reasons there come from a Split, so they are an array,
		/// possibly empty.
		/// </summary>
		public TermProposition(Term term, bool allowed, string[] reasons)
		{
			Diagnostics.Assert(null != term);

			Term = term;
			Allowed = allowed;
			Reasons = reasons;
		}
		#endregion

		#region Attributes
		public Term Term;
		public bool Allowed;
		/// <summary>
		/// Only read when Allowed is false, where each non-empty entry becomes part of a
		/// comma-joined tooltip key.
		/// </summary>
		public string[] Reasons;
		#endregion
	}
	#endregion

	#region Attributs
	/// <summary>
	/// Set to the last screen that ran LoadGame; no code here clears it.
	/// </summary>
	public static NegotiationScreen Instance;
	
		
	public EmpireInspectionPanel EmpireInspectionPanel;

	public AGEcontrol PlayerLeaderName;
	public AGEcontrol PlayerLeaderPortrait;
	public AGEcontrol PlayerEmpireName;
	public AGEcontrol ContactedLeaderName;
	public AGEcontrol ContactedLeaderPortrait;
	public AGEcontrol ContactedEmpireName;
	
	public AGEcontrol DiplomaticStatus;
	public AGEcontrol ContactedEmpireAttitude;

    public AGEcontrol YourTermCategoriesTable;
    public AGEcontrol TheirTermCategoriesTable;
    public AGEcontrol YourTermOptionsTable;
    public AGEcontrol TheirTermOptionsTable;
    public AGEcontrol YourSelectedTermsTable;
    public AGEcontrolScrollView YourSelectedTermsTableSW;
    public AGEcontrol TheirSelectedTermsTable;
    public AGEcontrolScrollView TheirSelectedTermsTableSW;

    public AGEcontrolButton OfferButton;
    public AGEcontrolButton CurrentDealsButton;
    public AGEcontrolButton AllDealsButton;
    public AGEcontrol CurrentDealsTitle;
    public AGEcontrol AllDealsTitle;
    public AGEcontrolSlider DealSlider;
    public AGEcontrol RejectionArea;
    public AGEcontrol RejectionTitle;
    public AGEcontrolScrollView RejectionSW;
    public AGEcontrol RejectionText;

    public AGEcontrol YourBelongingsArea;
    public AGEcontrol DustTreasury;
    public AGEcontrol StrategicTable;
    public AGEcontrolScrollView StrategicSW;
    public AGEcontrol LuxuryTable;
    public AGEcontrolScrollView LuxurySW;
    public AGEcontrol TheirBelongingsArea;
    public AGEcontrol TheirDustTreasury;
    public AGEcontrol TheirStrategicTable;
    public AGEcontrolScrollView TheirStrategicSW;
    public AGEcontrol TheirLuxuryTable;
    public AGEcontrolScrollView TheirLuxurySW;

    public AGEcontrol TheirAnswerArea;
    public AGEcontrol TheirAnswerTitle;
    public AGEcontrolScrollView TheirAnswerSW;
    public AGEcontrol TheirAnswerDescription;

    public Transform TermTogglePrefab;
    public Transform TermOptionPrefab;
    public Transform TermSelectedPrefab;
    public Transform TradeResourcePrefab;

    /// <summary>
    /// Maps a term category key to its distinct terms; filled in LoadGame and emptied in
    /// UnloadGame, so it is empty before a game loads.
    /// </summary>
    public Dictionary<string, List<Term>> Categories { get; private set; }

	/// <summary>
	/// Category key whose toggle is on for your side; reset to DefaultCategory on every Show and
	/// changed by OnYourTermCategorySwitchCB.
	/// </summary>
	private string			yourCurrentTermCategory;
	public float YourTermsTotalPoints { get; set; }
	/// <summary>
	/// Terms your empire gives in the deal being built; it may also hold Copy clones of symmetric
	/// terms picked on the contacted side.
	/// </summary>
	private List<Term>	yourSelectedTerms = new List<Term>();

	private string			theirCurrentTermCategory;
	public float TheirTermsTotalPoints { get; set; }
	/// <summary>
	/// Terms the contacted empire gives; it may hold Copy clones of symmetric terms you picked.
	/// </summary>
	private List<Term>	theirSelectedTerms = new List<Term>();

    public Empire CurrentEmpire { get; private set; }
    public Empire ContactedEmpire { get; private set; }

	/// <summary>
	/// Suffix appended to the offer tooltip key when the deal cannot be offered; empty means the
	/// offer is valid.
	/// </summary>
	private string			failure;
    /// <summary>
    /// Colour key prefix put before names so they show in an empire's colour; it is overwritten for
    /// each empire in turn.
    /// </summary>
    private string empireColor;
	/// <summary>
	/// Output buffer that AGEutils.TruncateString fills with the text fitted to a control; reused
	/// for each name.
	/// </summary>
	private string			line;
	
	public string DefaultCategory { get; private set; }

    /// <summary>
    /// Set by RefreshTermOptions when your side holds a cease fire or peace term; it is passed to
    /// CheckPrerequisites, hides Treaty options on your side, and makes removing such a term wipe
    /// both selections.
    /// </summary>
    private bool ignoreDiplomaticConditionsMode;

    /// <summary>
    /// Verdicts from the latest non-empty AllowedTermsList reply; replaced wholesale on each parse
    /// and used to override or disable term options and to adjust AI resource figures.
    /// </summary>
    private List<TermProposition> termPropositions = new List<TermProposition>();
	
	/// <summary>
	/// True while an offer to a non-local AI awaits its answer; RefreshOfferValidity keeps the
	/// offer button disabled while it is set, and a refusal clears it.
	/// </summary>
	private bool offerLocked = false;

	IDatatable<Faction> factionDatatable;

    /// <summary>
    /// In-progress cease fire between the two empires, found in Show and cleared in Hide; while
    /// set, Refresh shows the remaining turns instead of the plain status.
    /// </summary>
    private CeaseFireTerm currentCeaseFireTerm;

	#endregion

	#region Screen
	public override void Load()
	{
		base.Load();
	}

    /// <summary>
    /// Registers the instance, builds Categories from the term datatable and creates one category
    /// toggle per category for each side.
    /// </summary>
    public override void LoadGame()
	{
		base.LoadGame();
		
		Instance = this;

		// Term categories
		DefaultCategory = string.Empty;
        Categories = new Dictionary<string, List<Term>>();
		IDatatable<Term> termDatatable = _Datatables.GetDatatable<IDatatable<Term>>();
		// A category is created the first time a term of it appears, and the first category
		// created becomes DefaultCategory; the Contains check keeps a term from being listed
		// twice.
		foreach (Term term in termDatatable.GetValues())
		{
			List<Term> termList = null;
            if (!Categories.TryGetValue(term.Category, out termList))
			{
				termList = new List<Term>();
                Categories.Add(term.Category, termList);
				if (string.IsNullOrEmpty(DefaultCategory))
				{
					DefaultCategory = term.Category;
				}
			}

			if (!termList.Contains(term))
			{
				termList.Add(term);
			}
		}

        // Term categories Gui
		int termNumber = 0;
        foreach (KeyValuePair<string, List<Term>> category in Categories)
		{
			AddTermCategory(termNumber, category.Key, YourTermCategoriesTable, "OnYourTermCategorySwitchCB");
            // Treaty gets no toggle on the contacted side, which matches RefreshTermOptions
            // skipping Treaty terms for the contacted empire.
            if (category.Key != "Treaty")
			    AddTermCategory(termNumber, category.Key, TheirTermCategoriesTable, "OnTheirTermCategorySwitchCB");
			++termNumber;
		}

        ISessionService session = _Services.GetService<ISessionService>();
		// The handler is attached only when a local player empire exists; UnloadGame detaches the
		// same handler.
		if (null != session &&
			null != session.LocalPlayer &&
			null != session.LocalPlayer.Empire)
		{
			session.LocalPlayer.Empire.DepartmentOfForeignAffairs.ContractCollectionChanged += DepartmentOfForeignAffairs_OnContractCollectionChanged;
        }

        factionDatatable = _Datatables.GetDatatable<IDatatable<Faction>>();
	}

	/// <summary>
	/// Expects parameters[0] as the viewing empire and parameters[1] as the contacted empire, both
	/// Empire; it subscribes to the viewer's mailbox so replies reach OnMessage, and Hide
	/// unsubscribes.
	/// </summary>
	public override void Show(params object[] parameters)
	{
        base.Show();

        Diagnostics.Assert(null != parameters, "[DiplomacyScreen] Show: invalid null parameters.");
		Diagnostics.Assert(parameters.Length > 1, "[DiplomacyScreen] Show: invalid parameters count (" + parameters.Length + "/2).");

		CurrentEmpire = parameters[0] as Empire;
        Diagnostics.Assert(null != CurrentEmpire, "[DiplomacyScreen] Show: invalid null parameter[0], must be an empire.");
        CurrentEmpire.Player.PlayerController.Mailbox.InboxCollectionChange += Mailbox_InboxCollectionChange;

		ContactedEmpire = parameters[1] as Empire;
        Diagnostics.Assert(null != ContactedEmpire, "[DiplomacyScreen] Show: invalid null parameter[1], must be an empire.");

        ControlBanner.Instance.Configure(true, true, "%NegotiationScreenTitle", gameObject);
		
		// Both selections, points and categories are reset on every opening, so a previous
		// negotiation never carries over.
		YourTermsTotalPoints = 0;
		yourSelectedTerms.Clear();
		yourCurrentTermCategory = DefaultCategory;

		TheirTermsTotalPoints = 0;
		theirSelectedTerms.Clear();
		theirCurrentTermCategory = DefaultCategory;


		if (null != OfferButton)
		{	
			OfferButton.Enable = true;
            OfferButton.Visible = true;
        }
		// Treaty and alliance-response state starts empty; it only becomes active when a treaty
		// term is picked on your side.
		dealtTreaty = null;
		allianceResponsesNeedToBeRefreshed = false;
		
		offerLocked = false;
		
        // Scans every contract between the two empires for a CeaseFireTerm whose status is
        // InProgress; if several match, the last one found is kept.
        if (CurrentEmpire.DepartmentOfForeignAffairs.ContractsBetweenEmpires.ContainsKey(ContactedEmpire))
        {
            List<DepartmentOfForeignAffairs.Contract> contracts = CurrentEmpire.DepartmentOfForeignAffairs.ContractsBetweenEmpires[ContactedEmpire];
            if (null != contracts)
            {
                foreach (DepartmentOfForeignAffairs.Contract contract in contracts)
                {
                    for (int j = 0; j < contract.Terms.Length; j++)
                    {
                        for (int i = 0; i < contract.Terms[j].Count; i++)
                        {
                            if ((contract.Terms[j][i]) is CeaseFireTerm
                                && contract.Terms[j][i].Status == Term.TermStatus.InProgress
                                )
                            {
                                currentCeaseFireTerm = contract.Terms[j][i] as CeaseFireTerm;
                            }
                        }
                    }
                }
            }
        }

        // Rejection text is cleared before Refresh, and the rejection area is hidden after it
        // until a refusal or alliance responses need it.
        RejectionText.Text = string.Empty;
        Refresh(true);
		RejectionArea.Visible = false;

        AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialNegotiationView, null, null);

        // Both selected-term scroll views go back to their top position for the new negotiation.
        YourSelectedTermsTableSW.ResetUp();
        TheirSelectedTermsTableSW.ResetUp();

        // We need it cause when we offer a contract -> contract don't exist in CurrentEmpire's dictionnary so RefreshDealsButton is done bu we need to refresh it cause contract is agreed
        CurrentEmpire.DepartmentOfForeignAffairs.ContractCollectionChanged += new CollectionChangeEventHandler(DepartmentOfForeignAffairs_OnContractCollectionChanged);

        // The treasury tooltip receives the viewing empire as client data; Hide clears it again.
        DustTreasury.TooltipClientData = CurrentEmpire;
        // Their answer stays hidden until a DealPriceResult reply calls RefreshContactAnswer.
        TheirAnswerArea.Visible = false;
        displayAllianceResponse = false;
    }

    /// <summary>
    /// Rebuilds every label, both term option lists and both belongings panels, then rechecks the
    /// offer button; refreshScrollView decides whether option scroll views jump to the top. Each
    /// call also mails AskAllowedTerms and, for an AI, asks a deal price, so the option lists are
    /// refined again when the replies arrive.
    /// </summary>
    public void Refresh(bool refreshScrollView)
	{
        Faction playerFaction = CurrentEmpire.Player.Faction;
        Faction contactedEmpireFaction = ContactedEmpire.Player.Faction;

		// The colour key is prefixed to the text so each name shows in its empire's colour.
		AGEutils.ColorToHexaKey(CurrentEmpire.Color, out empireColor);
		PlayerLeaderName.Text = empireColor + AGEcontrol.Localiser.LocalizeString("%DiplomacyPlayerEmpire");

		// Names are upper-cased and cut with '.' to fit their control before the colour key is
		// added.
		AGEutils.TruncateString(GuiHelpers.GetFactionName(playerFaction, true).ToUpper(), PlayerEmpireName, ref line, '.');
		PlayerEmpireName.Text = empireColor + line;
		PlayerEmpireName.Tooltip = GuiHelpers.GetFactionTooltip(playerFaction, true);
		PlayerLeaderPortrait.Image = GuiHelpers.GetFactionImage(playerFaction, true, true);


		AGEutils.ColorToHexaKey(ContactedEmpire.Color, out empireColor);

		AGEutils.TruncateString(GuiHelpers.GetLeaderName(ContactedEmpire.Player, contactedEmpireFaction, true).ToUpper(), ContactedLeaderName, ref line, '.');
		ContactedLeaderName.Text = empireColor + line;

		AGEutils.TruncateString(GuiHelpers.GetFactionName(contactedEmpireFaction, true).ToUpper(), ContactedEmpireName, ref line, '.');
		ContactedEmpireName.Text = empireColor + line;
		ContactedLeaderPortrait.Image = GuiHelpers.GetFactionImage(contactedEmpireFaction, true, true);

        // Diplomatic status
        DiplomaticStatusDatatableElement diploStatus = ContactedEmpire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(CurrentEmpire);
		if (null != diploStatus)
        {
            // With a waiting period the status uses a format with $Status and $Value; a period of
            // 1 picks the singular format, 3 picks the plural one with $Value "3".
            int waitingPeriod = ContactedEmpire.DepartmentOfForeignAffairs.GetDiplomaticStatusWaitingPeriodFor(CurrentEmpire);
            string title;
            AGEcontrol.Localiser.LocalizeString(diploStatus._GuiDatatableElement.Title, out title);
            if (waitingPeriod > 0)
            {
                if (waitingPeriod == 1)
                    AGEcontrol.Localiser.LocalizeString("%DiplomaticStatusWaitingPeriodSingleFormat", out DiplomaticStatus.Text);
                else
                    AGEcontrol.Localiser.LocalizeString("%DiplomaticStatusWaitingPeriodPluralFormat", out DiplomaticStatus.Text);

                DiplomaticStatus.Text = DiplomaticStatus.Text.Replace("$Status", title);
                DiplomaticStatus.Text = DiplomaticStatus.Text.Replace("$Value", waitingPeriod.ToString());
            }
            else
                DiplomaticStatus.Text = title;

            // The tooltip key is built from the status Name.
            DiplomaticStatus.Tooltip = "General:DiplomacyStatus" + diploStatus.Name;
        }
        else
		{
			DiplomaticStatus.Text = string.Empty;
			DiplomaticStatus.Tooltip = string.Empty;
		}

        // An active cease fire replaces the status text; with TemporaryPeaceStatusDuring 10 and
        // ElapsedTime 4 the remaining count is 10 - 4 + 1 = 7 and the plural title is used, while
        // at ElapsedTime 10 it is 1 and the singular title is used.
        if(currentCeaseFireTerm != null)
        {
            int ceaseFireDuration = currentCeaseFireTerm.TemporaryPeaceStatusDuring - currentCeaseFireTerm.ElapsedTime + 1;
            if (ceaseFireDuration > 1)
                AGEcontrol.Localiser.LocalizeString("%CeaseFireStatusPluralTitle", out DiplomaticStatus.Text);
            else
                AGEcontrol.Localiser.LocalizeString("%CeaseFireStatusSingleTitle", out DiplomaticStatus.Text);
            
            DiplomaticStatus.Text = DiplomaticStatus.Text.Replace("$Duration", ceaseFireDuration.ToString());
            DiplomaticStatus.Tooltip = "General:CeaseFireStatus";
        }
        // Empire attitude
        AttitudeDatatableElement attitude = null;
        // Attitude is read only when the contacted empire's AI is an AI_Empire; otherwise attitude
        // stays null and the fields are blanked, so ai is never null inside the next block.
        AI_Empire ai = ContactedEmpire.EmpireAI as AI_Empire;
        if (null != ai)
			attitude = ai.AttitudeLayer.GetAttitudeTowards(CurrentEmpire);
		if (null != attitude)
		{
			Attitude instance = ai.AttitudeLayer.GetEmpireAttitude(CurrentEmpire);
			
			ContactedEmpireAttitude.Text =  AGEcontrol.Localiser.LocalizeString(attitude._GuiDatatableElement.Title);
            // A symbol for the attitude's real trend state is appended after the localized
            // attitude title.
            ContactedEmpireAttitude.Text += " " + AGEmanager.Instance.FetchSymbol(instance.GetEmpireAttitudeRealTrendState().ToString());
			ContactedEmpireAttitude.Tooltip = "DiplomacyAttitude:" + attitude.Name;
            ContactedEmpireAttitude.TooltipClientData = instance;
        }
        else
		{
			ContactedEmpireAttitude.Text = string.Empty;
			ContactedEmpireAttitude.Tooltip = string.Empty;
		}

        // Player terms
        RefreshTermOptions(CurrentEmpire, YourTermCategoriesTable, yourCurrentTermCategory, YourTermOptionsTable, "OnYourTermsAddItemCB", refreshScrollView);

        // Contacted empire terms
        RefreshTermOptions(ContactedEmpire, TheirTermCategoriesTable, theirCurrentTermCategory, TheirTermOptionsTable, "OnTheirTermsAddItemCB", refreshScrollView);

        {
            // Asks the contacted empire which terms it allows; a reply with subject
            // AllowedTermsList from that empire is parsed in OnMessage, which then rebuilds both
            // option lists.
            Mail m = new Mail(CurrentEmpire.Index, ContactedEmpire.Index, "AskAllowedTerms", string.Empty);
            CurrentEmpire.Player.PlayerController.Mailbox.Send(m);
        }

        RefreshDealsButton();

		// The deal slider is shown and a price requested only for an AI; for a human it is hidden,
		// and any other player type leaves its visibility unchanged.
		if(ContactedEmpire.EmpirePlayerType == Empire.PlayerType.AI)
        {
			DealSlider.Visible = true;
            UpdateComputeDealPrice();
		}
		else if (ContactedEmpire.EmpirePlayerType == Empire.PlayerType.Human) {
			DealSlider.Visible = false;
		}
		RefreshPlayerBelongings();
        RefreshContactBelongings();
		
		// Runs last so the offer button reflects the selections as they stand after this refresh.
		RefreshOfferValidity();
	}

	/// <summary>
	/// Refreshes the whole screen without moving the option scroll views.
	/// </summary>
	public void TermSelectedRefresh()
	{
		Refresh(false);
	}

	/// <summary>
	/// Destroys the selected-term rows, unsubscribes from the mailbox and forgets the viewing
	/// empire; the selection lists themselves are emptied on the next Show.
	/// </summary>
	public override void Hide(bool instant)
	{
        base.Hide(instant);

        if (YourSelectedTermsTable != null)
		{
			// GameObject.Destroy takes effect at the end of the frame, so these rows are only
			// queued for removal here.
			for (int i = 0; i < YourSelectedTermsTable.GetChildrenControls().Count; i ++)
				GameObject.Destroy(YourSelectedTermsTable.GetChildrenControls()[i].gameObject);
		}

        if (TheirSelectedTermsTable != null)
		{
			for (int i = 0; i < TheirSelectedTermsTable.GetChildrenControls().Count; i ++)
				GameObject.Destroy(TheirSelectedTermsTable.GetChildrenControls()[i].gameObject);
        }

        if (DiplomacyScreen.Instance != null)
            DiplomacyScreen.Instance.ResetFocus = false;



        if (null != CurrentEmpire)
        {
            // Detached from the same empire it was attached to in Show, before CurrentEmpire is
            // cleared.
            CurrentEmpire.Player.PlayerController.Mailbox.InboxCollectionChange -= Mailbox_InboxCollectionChange;
            CurrentEmpire = null;
        }
        currentCeaseFireTerm = null;
        DustTreasury.TooltipClientData = null;
    }


	#endregion

	#region Session
	// CURRENT CALLBACKS
	public void OnYourTermCategorySwitchCB(GameObject toggle)
	{		
		// OnSwitchData holds the category key that AddTermCategory stored on the toggle.
		yourCurrentTermCategory = toggle.GetComponent<AGEcontrolToggle>().OnSwitchData;
        RefreshTermOptions(CurrentEmpire, YourTermCategoriesTable, yourCurrentTermCategory, YourTermOptionsTable, "OnYourTermsAddItemCB", true);
    }

    public void OnTheirTermCategorySwitchCB(GameObject toggle)
	{
		theirCurrentTermCategory = toggle.GetComponent<AGEcontrolToggle>().OnSwitchData;
        RefreshTermOptions(ContactedEmpire, TheirTermCategoriesTable, theirCurrentTermCategory, TheirTermOptionsTable, "OnTheirTermsAddItemCB", true);
    }
    /// <summary>
    /// Treaty term last picked on your side; cleared when any DiplomaticStatusTerm is removed, and
    /// resent to allies when their responses must be rebuilt.
    /// </summary>
    private DiplomaticStatusTerm dealtTreaty;
    /// <summary>
    /// Whether the rejection area should show allies' treaty responses after a selection change.
    /// </summary>
    private bool displayAllianceResponse;
    /// <summary>
    /// Set after a refusal has overwritten the rejection area; the next selection change resends
    /// the alliance request so allies' responses are shown again.
    /// </summary>
    private bool allianceResponsesNeedToBeRefreshed;

    /// <summary>
    /// Adds the clicked term to your side; a treaty other than leaving an alliance is first sent to
    /// your allies when you have any, so their responses appear at once.
    /// </summary>
    public void OnYourTermsAddItemCB(GameObject button) 
	{
        // If we are sending a treaty while having allies, ask them whether they share it
        Term term = (button.GetComponent<AGEcontrolButton>().OnActivateDataObject as Term);
        if(term is DiplomaticStatusTerm)
        {
            dealtTreaty = term as DiplomaticStatusTerm;
            if (CurrentEmpire.DepartmentOfForeignAffairs.GetAllied().Count > 0 && !(dealtTreaty is LeaveAllianceTerm))
            {
                SendAllianceTreatyRequest(dealtTreaty);

                displayAllianceResponse = true;
                // The request was just sent, so the resend at the end of this method is skipped
                // for this click.
                allianceResponsesNeedToBeRefreshed = false;
            }
        }

        yourSelectedTerms.Add(term);
		RefreshSelectedTerms(yourSelectedTerms, YourSelectedTermsTable, "OnYourTermsRemoveItemCB", CurrentEmpire);

        // A symmetric term also appears on the other side as a clone flagged Copy;
        // RemoveCopyBeforeOfferContract leaves such clones out of the offer.
        if (term.Symetric)
        {
            Term copy = term.Clone();
            copy.Copy = true;
            theirSelectedTerms.Add(copy);
            RefreshSelectedTerms(theirSelectedTerms, TheirSelectedTermsTable, "OnTheirTermsRemoveItemCB", ContactedEmpire);
        }

        // Only fires for an earlier treaty whose responses were overwritten by a refusal; the
        // request sent above already cleared the flag.
        if(dealtTreaty != null && allianceResponsesNeedToBeRefreshed)
            SendAllianceTreatyRequest(dealtTreaty);


        // The rejection area follows displayAllianceResponse, so responses stay visible while a
        // treaty is in the deal.
        RejectionArea.Visible = displayAllianceResponse;
    }
    /// <summary>
    /// Adds the clicked term to the contacted side; treaty handling is absent because Treaty
    /// options are never listed on this side.
    /// </summary>
    public void OnTheirTermsAddItemCB(GameObject button)
	{
        Term term = (button.GetComponent<AGEcontrolButton>().OnActivateDataObject as Term);
        theirSelectedTerms.Add(term);
		RefreshSelectedTerms(theirSelectedTerms, TheirSelectedTermsTable, "OnTheirTermsRemoveItemCB", ContactedEmpire);

        if (term.Symetric)
        {
             Term copy = term.Clone();
             copy.Copy = true;
            yourSelectedTerms.Add(copy);

            RefreshSelectedTerms(yourSelectedTerms, YourSelectedTermsTable, "OnYourTermsRemoveItemCB", CurrentEmpire);
        }
        if (dealtTreaty != null && allianceResponsesNeedToBeRefreshed)
            SendAllianceTreatyRequest(dealtTreaty);

        RejectionArea.Visible = displayAllianceResponse;
    }

	/// <summary>
	/// Removes the clicked term from your side through OnTermsRemoveItemCB, which also handles
	/// symmetric copies and the cease fire or peace wipe, then rebuilds your rows.
	/// </summary>
	public void OnYourTermsRemoveItemCB(GameObject button) 
	{
        Term term = (button.GetComponent<AGEcontrolButton>().OnActivateDataObject as Term);
		OnTermsRemoveItemCB(term, yourSelectedTerms, YourSelectedTermsTable);
		RefreshSelectedTerms(yourSelectedTerms, YourSelectedTermsTable, "OnYourTermsRemoveItemCB", CurrentEmpire);

        // While a treaty remains, responses are resent if a refusal overwrote them; once no treaty
        // is left the rejection area is hidden.
        if(dealtTreaty != null)
        {
            if (allianceResponsesNeedToBeRefreshed)
                SendAllianceTreatyRequest(dealtTreaty);
        }
        else
            displayAllianceResponse = false;
        RejectionArea.Visible = displayAllianceResponse;
	}

	/// <summary>
	/// Same as the removal on your side, applied to the contacted side's list and table.
	/// </summary>
	public void OnTheirTermsRemoveItemCB(GameObject button) 
	{
        Term term = (button.GetComponent<AGEcontrolButton>().OnActivateDataObject as Term);
        OnTermsRemoveItemCB(term, theirSelectedTerms, TheirSelectedTermsTable);
		RefreshSelectedTerms(theirSelectedTerms, TheirSelectedTermsTable, "OnTheirTermsRemoveItemCB", ContactedEmpire);
        if (dealtTreaty != null)
        {
            if (allianceResponsesNeedToBeRefreshed)
                SendAllianceTreatyRequest(dealtTreaty);
        }
        else
            displayAllianceResponse = false;
        RejectionArea.Visible = displayAllianceResponse;
    }
	
	/// <summary>
	/// Offers the deal without Copy clones. An offer accepted for sending to a non-local AI locks
	/// the button and keeps the screen open for the reply, one to a local AI keeps the screen open
	/// without locking, and in every other case, including a failed offer, the view returns to the
	/// galaxy.
	/// </summary>
	public void OnOfferCB(GameObject button)
	{
        List<Term> yourTerms = RemoveCopyBeforeOfferContract(yourSelectedTerms);
        List<Term> theirTerms = RemoveCopyBeforeOfferContract(theirSelectedTerms);

        bool contractOffered = CurrentEmpire.DepartmentOfForeignAffairs.OfferContract(yourTerms, theirTerms, ContactedEmpire);

		if( contractOffered )
		{
			switch (ContactedEmpire.EmpirePlayerType)
			{
				case Empire.PlayerType.AI:
					if ( ! ContactedEmpire.Player.IsLocal )
					{
						offerLocked = true;
						if( null != OfferButton )
						{	OfferButton.Enable = false;	}
					}
				return;
				default: break;
			}
		}

        IViewService viewService = _Services.GetService<IViewService>();
        if (viewService != null)
            viewService.PostViewChangeBack("GalaxyView");
	}

	/// <summary>
	/// Shows the deals between the two empires in the inspection panel.
	/// </summary>
	public void OnCurrentDealsCB(GameObject button)
    {
        EmpireInspectionPanel.Show(CurrentEmpire, ContactedEmpire);
    }

    /// <summary>
    /// Passing the viewing empire twice shows all of its deals.
    /// </summary>
    public void OnAllDealsCB(GameObject button)
    {
        EmpireInspectionPanel.Show(CurrentEmpire, CurrentEmpire);
    }

    public void OnCloseCB(GameObject button)
	{
        IViewService viewService = _Services.GetService<IViewService>();
        if (viewService != null)
            viewService.PostViewChangeBack("GalaxyView");
	}
	#endregion

	#region Game
	/// <summary>
	/// Clears every term table and Categories, detaches the contract handler when the session is
	/// still open, and forgets both empires.
	/// </summary>
	public override void UnloadGame()
	{
		base.UnloadGame();

		// Term categories gui
        ClearTable(YourTermCategoriesTable);
        ClearTable(TheirTermCategoriesTable);
        ClearTable(YourTermOptionsTable);
        ClearTable(TheirTermOptionsTable);
        ClearTable(YourSelectedTermsTable);
        ClearTable(TheirSelectedTermsTable);

		// Term categories
		Categories.Clear();

        ISessionService session = _Services.GetService<ISessionService>();
		if( null != session &&
			session.Opened &&
			null != session.LocalPlayer &&
			null != session.LocalPlayer.Empire )
		{
			session.LocalPlayer.Empire.DepartmentOfForeignAffairs.ContractCollectionChanged -= DepartmentOfForeignAffairs_OnContractCollectionChanged;
        }
		CurrentEmpire = null;
        ContactedEmpire = null;
	}

	/// <summary>
	/// Handles replies by subject; the first four subjects are ignored unless they come from the
	/// contacted empire, while AllianceTreatyResponse is accepted from any empire because your
	/// allies send it.
	/// </summary>
	protected virtual void	OnMessage(Mail message)
	{
		Diagnostics.Assert(null != message);

		switch (message.Subject)
		{
			case "Event.ContractAccepted":
			{
                // An acceptance from the contacted empire closes the screen back to the galaxy
                // view.
                if (message.From != ContactedEmpire.Index)
                    return;

                IViewService viewService = _Services.GetService<IViewService>();
                if (viewService != null)
                    viewService.PostViewChangeBack("GalaxyView");
            }
			break;
			
			case "Event.ContractRefusedByAI":
            {
                if (message.From != ContactedEmpire.Index)
                    return;

                // The body is split on "##"; only when exactly two non-empty parts remain is the
                // second decoded, for example "X##DealPriceToLow:" gives "DealPriceToLow:".
                string[] split = message.Body.Split(new string[1] { "##" }, System.StringSplitOptions.RemoveEmptyEntries);
                if (split.Length == 2)
                    DecodeContractRefusedByAIMessage(split[1]);

                // A refusal unlocks the offer so the player can change the deal and offer again.
                offerLocked = false;
                RefreshOfferValidity();
            }
            break;
            case "AllowedTermsList":
            {
                if (message.From != ContactedEmpire.Index)
                    return;

                Diagnostics.Assert(message.To == CurrentEmpire.Index);
                if (message.From == ContactedEmpire.Index)
                    ParseAllowedTermsList(message.Body);
            }
			break;
            case "DealPriceResult":
            {
                if (message.From != ContactedEmpire.Index)
                    return;

                Diagnostics.Assert(message.To == CurrentEmpire.Index);
                if (message.From == ContactedEmpire.Index)
                {
                    float dealPrice = 0f;
                    // The price is shown on the slider multiplied by 100, so a body of "0.35" sets
                    // 35; if parsing fails the price stays 0, which RefreshContactAnswer places in
                    // the MidRight band.
                    if (float.TryParse(message.Body, out dealPrice))
                    {
                        DealSlider.Value = dealPrice * 100;
                    }
                    else
                        Diagnostics.LogWarning("[NegotiationScreen] OnMessage : Failed to parse message " + message.Body);

                    RefreshContactAnswer(dealPrice);
                }   
            }
            break;
            case "AllianceTreatyResponse":
            {
                Diagnostics.Assert(message.To == CurrentEmpire.Index);

                //Get The empire that the human player ask for an alliance response
                Empire empireGivingAnAnswer = CurrentEmpire.Galaxy.Empires[message.From];

                NewAllianceTreatyResponse(empireGivingAnAnswer, message.Body);
            }
            break;
        }
	}

    /// <summary>
    /// Parses a reply of entries separated by ';', each "name:allowed:encoded:reasons" with reasons
    /// separated by ','; "T:False:e:A,B;" yields a disallowed clone of term T decoded from "e" with
    /// reasons A and B. An empty body returns early and keeps the previous verdicts.
    /// </summary>
    private void ParseAllowedTermsList(string body)
    {
        if (body == null || string.Empty == body)
            return;

        termPropositions.Clear();

        IDatatable<Term> termDatatable = _Datatables.GetDatatable<IDatatable<Term>>();
        Diagnostics.Assert(null != termDatatable);

        string[] termResults = body.Split(new char[] { ';' });
        for (int i = 0; i < termResults.Length; i++)
        { 
            // Empty entries, such as the one after a trailing ';', are skipped.
            if(string.Empty == termResults[i])
                continue;
            string[] termResult = termResults[i].Split(new char[] { ':' });
            Diagnostics.Assert(termResult.Length == 4);
            bool allowed = false;

            string termName = termResult[0];
            // Unknown term names are logged and skipped, as are terms whose category has no entry
            // in Categories.
            Term term = termDatatable.GetValue(termName);
            if (term == null)
                Diagnostics.LogWarning("[NegociationScreen] ParseAllowedTermsList : Can't find term " + termName + " in term datatable");
            else
            {
                // The datatable entry is cloned and Decode is applied to the clone, so the stored
                // verdict carries the reply's encoded details.
                Term serializedTerm = term.Clone();
                serializedTerm.Decode(termResult[2]);
                // bool.Parse throws on any text other than a boolean, so the allowed field must be
                // "True" or "False" in any letter case.
                allowed = bool.Parse(termResult[1]);
                if (!Categories.ContainsKey(serializedTerm.Category))
                    Diagnostics.LogWarning("[NegociationScreen] ParseAllowedTermsList : Categories doesn't contains category " + serializedTerm.Category);
                else
                {
                    string[] reasons = termResult[3].Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                    termPropositions.Add(new TermProposition(serializedTerm, allowed, reasons));
                }
            }
        }

        // Both sides are rebuilt because your Treaty options also consult the verdicts.
        RefreshTermOptions(ContactedEmpire, TheirTermCategoriesTable, theirCurrentTermCategory, TheirTermOptionsTable, "OnTheirTermsAddItemCB", true);
        RefreshTermOptions(CurrentEmpire, YourTermCategoriesTable, yourCurrentTermCategory, YourTermOptionsTable, "OnYourTermsAddItemCB", true);
    }
    /// <summary>
    /// Asks each of your allies whether they join the treaty. Nothing is sent for leaving an
    /// alliance, when either empire is missing, or when you are already allied with the contacted
    /// empire.
    /// </summary>
    private void SendAllianceTreatyRequest(DiplomaticStatusTerm askedTerm)
    {
        if (askedTerm is LeaveAllianceTerm)
            return;

        //If the contacted empire and your current empire are already allied you don't need allianceResponses
        if (ContactedEmpire == null || CurrentEmpire == null)
            return;
        DiplomaticStatusDatatableElement statusDatatableElement = CurrentEmpire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(ContactedEmpire);
        if (statusDatatableElement != null && statusDatatableElement.Name == DiplomaticStatusDatatableElement.Alliance)
            return;


        List<Empire> yourAlliees = CurrentEmpire.DepartmentOfForeignAffairs.GetAllied();
        if (yourAlliees.Count > 0)
        {
            // The rejection area is cleared and retitled before any response is written, so
            // responses from a previous request are dropped.
            ResetAllianceTreatyResponses();
            for (int i = 0; i < yourAlliees.Count; i++)
            {
                //If the contacted empire and your ally are already allied with that same status you don't need allianceResponses
                DiplomaticStatusDatatableElement diploStatus = yourAlliees[i].DepartmentOfForeignAffairs.GetDiplomaticStatusFor(ContactedEmpire);
                // An ally already holding the treaty's new status towards the contacted empire
                // gets the shared-status line, passed uncoded.
                if (diploStatus != null && diploStatus.Name == askedTerm.NewStatus)
                    NewAllianceTreatyResponse(yourAlliees[i], "%AllianceTreatyStatusSharedTitle", false);
                else
                {
                    //If one of the ally is an AI we ask for the response
                    if (yourAlliees[i].EmpireAI != null)
                    {
                        // An AI ally is mailed "current,contacted,termName", for example
                        // "0,3,Name"; its reply arrives as AllianceTreatyResponse. An ally without
                        // an AI gets the no-response line at once.
                        string messageDetails = string.Format("{0},{1},{2}", CurrentEmpire.Index, ContactedEmpire.Index, askedTerm.Name);

                        Mail m = new Mail(CurrentEmpire.Index, yourAlliees[i].Index, "AskAllianceTreatyResponse", messageDetails);
                        CurrentEmpire.Player.PlayerController.Mailbox.Send(m);
                    }
                    else
                        NewAllianceTreatyResponse(yourAlliees[i], null);
                }
            }
        }
    }
    /// <summary>
    /// Retitles the rejection area for alliance responses, empties it, scrolls it to the top and
    /// fades it in.
    /// </summary>
    private void ResetAllianceTreatyResponses()
    {
        RejectionTitle.Text = AGEcontrol.Localiser.LocalizeString("%AllianceTreatyResponsesTitle");
        RejectionSW.ResetUp();
        RejectionText.Text = string.Empty;
        RejectionArea.Visible = true;
        RejectionArea.GetComponent<AGEmodifierAlpha>().StartAnimation();
    }

    /// <summary>
    /// Appends one ally's response line; a coded message is "accepted,opinion", an uncoded one is a
    /// localization key, and an empty one gives the no-response title. $Name becomes the ally's
    /// coloured name followed by #REVERT#.
    /// </summary>
    private void NewAllianceTreatyResponse(Empire empire, string message, bool codedMessage = true)
    {
        string empireName;
        AGEutils.ColorToHexaKey(empire.Color, out empireName);
        empireName += GuiHelpers.GetEmpireName(empire.Player, empire.Player.Faction) + "#REVERT#";

        //If there is no message right the ally has accepted to join the treaty
        string responseTitle = string.Empty;
        if (!string.IsNullOrEmpty(message))
        {
            if (codedMessage)
            {
                // Builds the key from its parts: "True,0.4" gives
                // %AllianceTreatyResponseShouldAcceptTitle because |0.4| < 1, and "False,-2" gives
                // %AllianceTreatyResponseRefuseTitle.
                string[] values = message.Split(new char[] { ',' });
                Diagnostics.Assert(values.Length == 2);

                bool accepted = false;
                if (bool.TryParse(values[0], out accepted))
                {
                    float allyOpinion = 0;
                    if (float.TryParse(values[1], out allyOpinion))
                    {     
                        string title = "%AllianceTreatyResponse";
                        if (Mathf.Abs(allyOpinion) < 1)
                            title += "Should";
                        if (accepted)
                            title += "Accept";
                        else
                            title += "Refuse";
                        title += "Title";

                        responseTitle = AGEcontrol.Localiser.LocalizeString(title);
                    }
                    else
                        Diagnostics.LogWarning("[NegotiationScreen] NewAllianceTreatyResponse : Failed to parse message " + message);
                }
                else
                    Diagnostics.LogWarning("[NegotiationScreen] NewAllianceTreatyResponse : Failed to parse message " + message);
            }
            else
                responseTitle = AGEcontrol.Localiser.LocalizeString(message);
        }
        else
            responseTitle = AGEcontrol.Localiser.LocalizeString("%AllianceTreatyNoResponseTitle");
        responseTitle = responseTitle.Replace("$Name", empireName);


        // Each response goes on its own line after the first; if parsing failed the title is empty
        // and an empty line is added.
        if (string.IsNullOrEmpty(RejectionText.Text))
            RejectionText.Text += responseTitle;
        else
            RejectionText.Text += "\n" + responseTitle;

        RejectionText.ForceText(RejectionText.Text);
    }

    /// <summary>
    /// Rewrites the rejection area from an AI refusal: conditions are separated by ';' and each is
    /// "Type:sub1:sub2". Each type gets a heading key "%TypeRefusedTitle", then every non-empty
    /// sub-entry becomes a bullet from "%subConditionInvalidTitle", then a blank line; "Foo:A:B"
    /// gives a heading, two bullets and a blank line.
    /// </summary>
    private void DecodeContractRefusedByAIMessage(string message)
	{
		RejectionTitle.Text = AGEcontrol.Localiser.LocalizeString("%ContractRefusedByAITitle");
        RejectionSW.ResetUp();

        string[] conditions = message.Split(new char[] { ';' });

        // The text height is zeroed before the text is rebuilt.
        RejectionText.Position.height = 0;
        RejectionText.Text = string.Empty;
		for (int i = 0 ; i < conditions.Length ; ++i)
		{
            if(string.Empty == conditions[i])
                continue;

			string[] condition = conditions[i].Split(new char[] { ':' });
			if(condition.Length < 1)
				continue;
			var typeName = condition[0];
			RejectionText.Text += AGEcontrol.Localiser.LocalizeString("%" + typeName + "RefusedTitle") + "\n";

			switch (typeName)
			{

				// A price refusal shows only its heading, with no condition bullets.
				case "DealPriceToLow":
					break;
                default:
                    {
                                // Parsing the results
                                for(int j = 1; j < condition.Length; ++j)
                                {
                                    if(string.Empty == condition[j])
                                        continue;

                                    RejectionText.Text += "  - " + AGEcontrol.Localiser.LocalizeString("%"+condition[j]+"ConditionInvalidTitle") + "\n";
                                }
                    }
					break;
				}
				RejectionText.Text += " \n";
		}
        RejectionText.ForceText(RejectionText.Text);
        RejectionArea.Visible = true;
        RejectionArea.GetComponent<AGEmodifierAlpha>().StartAnimation();
        // The alliance responses that shared this area are now gone, so the next selection change
        // must resend them.
        allianceResponsesNeedToBeRefreshed = true;
    }

    /// <summary>
    /// Destroys a table's children only when it has any; a null table is ignored.
    /// </summary>
    private void ClearTable(AGEcontrol table)
    {
        if (null != table && table.GetChildrenControls().Count > 0)
            table.DestroyAllChildren();
    }

    /// <summary>
    /// Returns a new list of the terms not flagged Copy, leaving the selection list unchanged.
    /// </summary>
    private List<Term> RemoveCopyBeforeOfferContract(List<Term> terms)
    {
        List<Term> termsToSend = new List<Term>();
        foreach(Term t in terms)
        {
            if (t.Copy == false)
                termsToSend.Add(t);
        }
        return termsToSend;
    }

    /// <summary>
    /// Enables the offer button unless both sides are empty or an offer is awaiting an answer; an
    /// empty deal disables it with the tooltip key "General:OfferEmptyDeal".
    /// </summary>
    private void RefreshOfferValidity()
	{
		failure = string.Empty;

		// Check if they are not empty contract:
		if (yourSelectedTerms.Count == 0 && theirSelectedTerms.Count == 0)
			failure = "EmptyDeal";
	
		// Invalid offers display
		if (string.IsNullOrEmpty(failure))
		{
			OfferButton.Enable = true && !offerLocked; // lock flag
			OfferButton.Tooltip = "General:Offer";
		}
		else
		{
			OfferButton.Enable = false;
			OfferButton.Tooltip = "General:Offer" + failure;
		}
	}
    /// <summary>
    /// Picks their answer text by building one localization key: the responding prefix, then the
    /// treaty name or "OtherTerm", then the affinity keyword, then either the attitude trend for
    /// war or alliance exits or a price band. Bands: below -0.5 Left, -0.5 up to 0 MidLeft, 0 up to
    /// 0.5 MidRight, 0.5 and above Right; 0.2 gives MidRight.
    /// </summary>
    private void RefreshContactAnswer(float dealPrice)
    {
        string message = "%DiplomaticAnswersAIResponding";
        // The area is hidden first, so every early return below leaves it hidden.
        TheirAnswerArea.Visible = false;


        //If one of the empire no longer exist : Stop refreshing
        if (CurrentEmpire == null)
            return;

        if (ContactedEmpire == null || ContactedEmpire.EmpireAI == null)
            return;

        if (theirSelectedTerms.Count == 0 && yourSelectedTerms.Count == 0)
            return;

        // look for trearies in offered packet for reaction
        Term treaty = GetInvolvedTreaty(yourSelectedTerms);
        if (treaty == null)
            treaty = GetInvolvedTreaty(theirSelectedTerms);

        if (treaty != null)
            message += treaty.Name;
        else
            message += "OtherTerm";

        //GET AFFINITY KEYWORD
        //REMOVE AFFINITY MAPPING TAG
        string shortPersonalityKeyword = ContactedEmpire.SimulationObject.GetDescriptorNameFromType("AffinityMapping");
        shortPersonalityKeyword = shortPersonalityKeyword.Replace("AffinityMapping", string.Empty);

        message += shortPersonalityKeyword;

        //Get AI Attitude TREND
        if (treaty is DeclareWarTerm || treaty is LeaveAllianceTerm)
        {
            // The trend defaults to stable when there is no AI_Empire or no attitude toward you.
            string attitudeTrend = Attitude.AttitudeTrendStable;
            AI_Empire ai = ContactedEmpire.EmpireAI as AI_Empire;
            if (null != ai)
            {
                Attitude instance = ai.AttitudeLayer.GetEmpireAttitude(CurrentEmpire);
                if (instance != null)
                    attitudeTrend = instance.GetEmpireAttitudeRealTrendState();
            }

            message += attitudeTrend;
        }
        else
        {
            string referenceName = "Left";
            if (dealPrice >= -0.5f)
            {
                if (dealPrice >= 0)
                {
                    if(dealPrice >= 0.5)
                        referenceName = "Right";
                    else
                        referenceName = "MidRight";
                }
                else
                    referenceName = "MidLeft";
            }

            message += referenceName;
        }

        TheirAnswerDescription.Position.height = 0f;
        TheirAnswerDescription.ForceText(AGEcontrol.Localiser.LocalizeString(message));
        TheirAnswerSW.ResetUp();
        TheirAnswerArea.Visible = true;
        // The typewriter runs 0.015 seconds per character, so a 200-character answer types out in
        // 3 seconds.
        TheirAnswerDescription.GetComponent<AGEmodifierTypewriter>().Duration = TheirAnswerDescription.Text.Length * 0.015f;
        TheirAnswerDescription.GetComponent<AGEmodifierTypewriter>().StartAnimation();
    }
    /// <summary>
    /// Returns the first term in the Treaty category, or null when there is none.
    /// </summary>
    private Term GetInvolvedTreaty(List<Term> selectedTerms)
    {
        for (int i = 0; i < selectedTerms.Count; i++)
        {
            Term term = selectedTerms[i];
            if (term.Category == (StaticString)"Treaty")
                return term;
        }
        return null;
    }

    /// <summary>
    /// Formats an empire's amount of one resource for the belongings panels; a resource the empire
    /// lacks counts as 0. An AI shows "offered (tradable)", where offered comes from a ResourceTerm
    /// verdict for that resource, the last matching one winning: tradable 5 with a verdict of 3
    /// gives "3 (5)". The local player sees "tradable/total", with a yellow key before the total
    /// when it was monopolized; other humans see only the tradable amount.
    /// </summary>
    private string FormatResourceTradableSize(Empire empire, Resource resource)
    {
        StringBuilder sb = new StringBuilder();
        Dictionary<Resource, DepartmentOfCommerce.ResourceInfo> resources = empire.DepartmentOfCommerce.CurrentResources;
        float tradableSize = 0;
        float resourceSize = 0;
        bool monopole = false;
        if (resources.ContainsKey(resource))
        {
            tradableSize = resources[resource].TradebleResourceSize;
            resourceSize = resources[resource].ResourceSize;
            monopole = resources[resource].WasMonopolized;
        }

        if (empire.EmpirePlayerType == Empire.PlayerType.AI)
        {
            float updateTradableSize = tradableSize;
            //ADD RESOURCES INVOLVED IN NEGOTIATION
            for (int i = 0; i < termPropositions.Count; i ++ )
            {
                if (termPropositions[i].Term is ResourceTerm)
                {
                    ResourceTerm resourceTerm = termPropositions[i].Term as ResourceTerm;
                    if (resourceTerm.ResourceLended.Name.Equals(resource.Name))
                        updateTradableSize = resourceTerm.ResourceSize;
                }
            }
            sb.Append(updateTradableSize);
            sb.Append(" (");
            sb.Append(tradableSize);
            sb.Append(")");
        }
        else
        {
            ISessionService session = _Services.GetService<ISessionService>();
            Diagnostics.Assert(session != null);
            if (empire.Player == session.LocalPlayer)
            {
                sb.Append(tradableSize);
                sb.Append("/");
                if (monopole)
                    sb.Append("#FFFF00#");
                sb.Append(resourceSize);
            }
            else
            {
                sb.Append(tradableSize);
            }
        }

        return sb.ToString();
    }

    //Refresh dust/resources values for the given empire.
    private void RefreshEmpireBelongings(Empire empire, AGEcontrol dustControl, AGEcontrol strategicTable, AGEcontrol luxuryTable)
    {
        // The treasury text is written straight into the dust control through the out parameter.
        EmpireManagementPanel.FormatTreasury(empire, out dustControl.Text);

        //Disable all text fields, we don't know yet if the damn things are still usefull or not ...
        for (int i = 0; i < strategicTable.GetChildrenControls().Count; i++)
            strategicTable.GetChildrenControls()[i].Visible = false;
        for (int i = 0; i < luxuryTable.GetChildrenControls().Count; i++)
            luxuryTable.GetChildrenControls()[i].Visible = false;

        //Get updated informations about the empire
        Dictionary<Resource, DepartmentOfCommerce.ResourceInfo> resources = empire.DepartmentOfCommerce.CurrentResources;

        //Create/Get to text field and fills it with appropriate infos
        int strategicResourcesIterator = 0;
        int luxuryResourcesIterator = 0;
        foreach (var res in resources)
        {
            AGEcontrol resourceText = null;
            if (res.Key.Type == Resource.StrategicResource)
            {
                // A new row is created only when every existing row is already in use, and it is
                // named after its index.
                if (strategicResourcesIterator >= strategicTable.GetChildrenControls().Count)
                {
                    Transform resource = Instantiate(TradeResourcePrefab) as Transform;
                    resource.parent = strategicTable.transform;
                    resource.name = "Strategic" + strategicResourcesIterator;
                    resource.GetComponent<AGEcontrol>().Init();
                    resourceText = resource.GetComponent<AGEcontrol>();
                }
                else
                {
                    strategicTable.GetChildrenControls()[strategicResourcesIterator].Visible = true;
                    resourceText = strategicTable.GetChildrenControls()[strategicResourcesIterator].GetComponent<AGEcontrol>();
                }
                ++strategicResourcesIterator;
            }
            else
            {
                if (luxuryResourcesIterator >= luxuryTable.GetChildrenControls().Count)
                {
                    Transform resource = Instantiate(TradeResourcePrefab) as Transform;
                    resource.parent = luxuryTable.transform;
                    resource.name = "Luxury" + luxuryResourcesIterator;
                    resource.GetComponent<AGEcontrol>().Init();
                    resourceText = resource.GetComponent<AGEcontrol>();
                }
                else
                {
                    luxuryTable.GetChildrenControls()[luxuryResourcesIterator].Visible = true;
                    resourceText = luxuryTable.GetChildrenControls()[luxuryResourcesIterator].GetComponent<AGEcontrol>();
                }
                ++luxuryResourcesIterator;
            }

            // Each row shows the resource symbol above its formatted amount, and its tooltip gets
            // the empire as client data.
            resourceText.Text = AGEmanager.Instance.FetchSymbol(res.Key.Name) + "\n" + FormatResourceTradableSize(empire, res.Key);
            resourceText.Tooltip = "Resource:" + res.Key.Name;
            resourceText.TooltipClientData = empire;
        }
    }

    /// <summary>
    /// The contacted empire's belongings are shown only when the resource term exists and is
    /// unlocked for the viewing empire.
    /// </summary>
    private void RefreshContactBelongings()
    {
        if (ContactedEmpire == null || CurrentEmpire == null)
            return;

        IDatatable<Term> termDatatable = _Datatables.GetDatatable<IDatatable<Term>>();
        Diagnostics.Assert(null != termDatatable);

        Term resourceTerm = null;
        if (termDatatable.TryGetValue(Term.ResourceTerm, out resourceTerm) && resourceTerm.IsUnlocked(CurrentEmpire))
        {
            TheirBelongingsArea.Visible = true;
            RefreshEmpireBelongings(ContactedEmpire, TheirDustTreasury, TheirStrategicTable, TheirLuxuryTable);
        }
        else
            TheirBelongingsArea.Visible = false;
    }
    /// <summary>
    /// Your own belongings are always shown while a viewing empire is set.
    /// </summary>
    private void RefreshPlayerBelongings()
    {
        if (CurrentEmpire == null)
            return;

        YourBelongingsArea.Visible = true;
        RefreshEmpireBelongings(CurrentEmpire, DustTreasury, StrategicTable, LuxuryTable);
    }

    /// <summary>
    /// Rebuilds one side's option list for the current category. Each possible term is matched
    /// against the verdicts, checked for prerequisites and given a row whose enabled state goes
    /// through several checks: waiting period, verdict, exclusivity, duplicates and an empty
    /// treasury for dust terms. Afterwards any treaty in this side's selection disables Treaty
    /// options in both tables.
    /// </summary>
    private void RefreshTermOptions(Empire empire, AGEcontrol categoriesTable, string currentCategory, AGEcontrol optionsTable, string selectCallback, bool resetScrollView)
	{
		for (int i = 0; i < optionsTable.GetChildrenControls().Count; ++i)
			GameObject.Destroy(optionsTable.GetChildrenControls()[i].gameObject);
        // The children list is emptied at once, since the destroyed rows only disappear at the end
        // of the frame.
        optionsTable.GetChildrenControls().Clear();

        // The table is resized to its parent's height before new rows are added.
        optionsTable.Position.height = optionsTable.GetParentControl().Position.height;
        if (resetScrollView)
            optionsTable.GetParentControl().GetComponent<AGEcontrolScrollView>().ResetUp();
		for (int i = 0; i < categoriesTable.GetChildrenControls().Count; ++i)
        {
			var toggle = categoriesTable.GetChildrenControls()[i].GetComponent<AGEcontrolToggle>();			
			toggle.State = (toggle.OnSwitchData == currentCategory);
        }

        // The side whose options these are must meet the prerequisites, and the other side pays
        // the costs; for the contacted side these are ContactedEmpire and CurrentEmpire.
        Empire prerequisiteEmpire = (empire == CurrentEmpire) ? CurrentEmpire : ContactedEmpire;
        Empire costEmpire = (empire == CurrentEmpire) ? ContactedEmpire : CurrentEmpire;

        // The selection to check against is chosen from the categories table passed in, not from
        // the empire.
        List<Term> selectedTerms = (categoriesTable == YourTermCategoriesTable) ? yourSelectedTerms : theirSelectedTerms;

        ignoreDiplomaticConditionsMode = false;
        // Only your own selection is checked, by comparing the term type's name with the cease
        // fire and peace names.
        for(int i = 0; i < yourSelectedTerms.Count; i ++)
        {
            if(yourSelectedTerms[i].GetType().ToString() == Term.CeaseFireTerm || yourSelectedTerms[i].GetType().ToString() == Term.PeaceTerm)
            {
                ignoreDiplomaticConditionsMode = true;
                break;
            }
        }

        int iterator = 0;
        List<Term> terms;
		if(Categories.TryGetValue(currentCategory, out terms))
		{
            foreach (Term term in terms)
            {
                if (currentCategory == "Treaty" && empire == ContactedEmpire)
                    continue;
                if (currentCategory == "Treaty" && empire == CurrentEmpire && ignoreDiplomaticConditionsMode)
                    continue;

                Term[] possibleTerms = term.BuildPossibleTermsFor(prerequisiteEmpire, costEmpire);
                // Terms with no possible variant are skipped, as are terms marked
                // OnlyOnLocalPlayerSide when listing the contacted side.
                if (possibleTerms == null || possibleTerms.Length == 0 || (empire == ContactedEmpire && term.OnlyOnLocalPlayerSide))
                    continue;
                bool unAvailable = IsUnAvailableTemplate(term, empire);

                foreach (Term possibleTerm in possibleTerms)
                {
                    Term tempPossibleTerm = possibleTerm;
                    TermProposition termResult = null;
                    // On the contacted side, and for your own treaties, a verdict equal to the
                    // possible term replaces it, so the row shows the decoded term and its
                    // verdict.
                    if (empire == ContactedEmpire || (empire == CurrentEmpire && possibleTerm.Category == Term.CategoryNames.Treaty))
                    {
                        for (int j = 0; j < termPropositions.Count; j ++)
                        {
                            if (termPropositions[j].Term.Equals(tempPossibleTerm))
                            {
                                termResult = termPropositions[j];
                                break;
                            }
                        }
                        if (termResult != null)
                            tempPossibleTerm = termResult.Term;
                    }

                    if (tempPossibleTerm.CheckPrerequisites(CurrentEmpire, prerequisiteEmpire, costEmpire, ignoreDiplomaticConditionsMode, selectedTerms.ToArray()))
                    {
                        Transform termOption = Instantiate(TermOptionPrefab) as Transform;
                        termOption.parent = optionsTable.transform;
                        termOption.name = "TermOption" + iterator;

                        // In case we are preparing a contract to offer to the contacted empire
                        tempPossibleTerm.Contractors = new[] { CurrentEmpire, ContactedEmpire }; ;

                        TermOption termOptionComponent = termOption.GetComponent<TermOption>();
                        termOptionComponent.Control.Init();

                        termOptionComponent.SetContent(tempPossibleTerm, gameObject, selectCallback, empire);
                        // Rows start disabled; only the checks below may enable them.
                        termOptionComponent.Control.Enable = false;
                        termOptionComponent.Control.Visible = true;


                        int waitingPeriod = CurrentEmpire.DepartmentOfForeignAffairs.GetDiplomaticStatusWaitingPeriodFor(ContactedEmpire);
                        // A waiting-period-sensitive term stays disabled while a waiting period
                        // runs, with a tooltip giving that reason.
                        if (waitingPeriod > 0 && tempPossibleTerm.WaitingPeriodSensitive)
                        {
                            termOptionComponent.Control.Tooltip = "DealRejection:WaitingPeriod";
                        }
                        else
                        {
                            //Enable button only if it is allowed, this way we can display to user the reason why
                            if (termResult != null)
                            {
                                termOptionComponent.Control.Enable = termResult.Allowed;
                                if (termResult.Allowed == false)
                                {
                                    string reasonToolTip = string.Empty;
                                    // Non-empty reasons are joined with commas: ["A", "", "B"]
                                    // gives the tooltip key "DealRejection:A,B".
                                    for (int i = 0; i < termResult.Reasons.Length; i ++ )
                                    {
                                        if (string.Empty == termResult.Reasons[i])
                                            continue;

                                        if (string.Empty != reasonToolTip)
                                            reasonToolTip += ",";
                                        reasonToolTip += termResult.Reasons[i];
                                    }
                                    termOptionComponent.Control.Tooltip = "DealRejection:" + reasonToolTip;
                                }
                            }
                            else
                                termOptionComponent.Control.Enable = true;

                            //Need to override the status because its updated when sending some request to the contacted empire
                            if (unAvailable)
                                termOptionComponent.Control.Enable = false;
                            else
                            {
                                for (int i = 0; i < selectedTerms.Count; i++)
                                {
                                    // A term with the same type and localized name as one already
                                    // selected on this side is disabled so it cannot be picked
                                    // twice.
                                    if (selectedTerms[i].GetType() == tempPossibleTerm.GetType() && selectedTerms[i].LocalizedName == tempPossibleTerm.LocalizedName)
                                    {
                                        termOptionComponent.Control.Enable = false;
                                        break;
                                    }
                                }
                            }

                            if (termOptionComponent.Control.Enable == true)
                            {
                                if (tempPossibleTerm is DustInstantaneousTerm || tempPossibleTerm is DustPerTurnTerm)
                                {
                                    // Dust terms are disabled when the offering empire's bank
                                    // account is zero or less.
                                    if (empire.DepartmentOfTheTreasury.BankAccount <= 0)
                                        termOptionComponent.Control.Enable = false;
                                }
                            }
                        }
                        ++iterator;
                    }
                }
            }
		}

        // A treaty already chosen on this side disables every Treaty option in both tables, so a
        // deal carries at most one treaty.
        for(int i = 0; i < selectedTerms.Count; i ++)
        {
            if(selectedTerms[i].Category == (StaticString)"Treaty")
            {
                DisableDiplomaticTerms(YourTermOptionsTable);
                DisableDiplomaticTerms(TheirTermOptionsTable);
                break;
            }
        }
	}
    /// <summary>
    /// Disables every row in the table whose term is in the Treaty category; each row's button must
    /// carry a Term.
    /// </summary>
    private void DisableDiplomaticTerms(AGEcontrol otherCategoryTable)
    {
        if (null != otherCategoryTable && otherCategoryTable.GetChildrenControls().Count > 0)
        {
            // Disable all other diplomatic terms terms
            for (int i = 0; i < otherCategoryTable.GetChildrenControls().Count; i++)
            {
                AGEcontrolButton termOption = otherCategoryTable.GetChildrenControls()[i].GetComponent<AGEcontrolButton>();
                Term term = termOption.OnActivateDataObject as Term;
                Diagnostics.Assert(term != null);
                if (term.Category == (StaticString)"Treaty")
                    termOption.Enable = false;
            }
        }
    }
    /// <summary>
    /// True when the template is exclusive and anything is selected, or when either side already
    /// holds an exclusive term; once an exclusive term is in the deal, every option on both sides
    /// is disabled.
    /// </summary>
    private bool IsUnAvailableTemplate(Term template, Empire empire)
    {
        if (template.ExclusiveTerm && (yourSelectedTerms.Count > 0 || theirSelectedTerms.Count > 0)
            || (SelectedTermsContainsExclusiveTerm(yourSelectedTerms) || SelectedTermsContainsExclusiveTerm(theirSelectedTerms)))
            return true;

        return false;
    }
    private bool SelectedTermsContainsExclusiveTerm(List<Term> selectedTerms)
    {
        foreach (Term t in selectedTerms)
        {
            if (t.ExclusiveTerm == true)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Brings a selection table in line with its list by index, reusing rows and creating missing
    /// ones, fills each row, shows a computed quantity for terms that need automatic adjustment,
    /// then refreshes the whole screen. Rows for removed terms are destroyed by the removal
    /// helpers, and later rows are refilled here.
    /// </summary>
    private void RefreshSelectedTerms(List<Term> selectedTerms, AGEcontrol selectionTable, string cancelCallback, Empire empire)
	{
		for (int index = 0; index < selectedTerms.Count; ++index)
		{
			TermSelected termSelectedComponent;
			if (index >= selectionTable.GetChildrenControls().Count)
			{
				Transform termSelected = Instantiate(TermSelectedPrefab) as Transform;
				termSelected.parent = selectionTable.transform;
				termSelected.name = "TermSelected" + index;

				termSelectedComponent = termSelected.GetComponent<TermSelected>();
				termSelectedComponent.Control.Init();
			}
			else
			{
				termSelectedComponent = selectionTable.GetChildrenControls()[index].GetComponent<TermSelected>();
			}

			termSelectedComponent.IncrementsVisible = true;
			termSelectedComponent.SetContent(selectedTerms[index], gameObject, cancelCallback, empire);
            if (selectedTerms[index].NeedAutomaticAdjustment)
                termSelectedComponent.TermQuantity.Text = ComputeAmount(selectedTerms[index], empire).ToString();
            
            termSelectedComponent.Control.Visible = true;
        }

        // This full refresh re-sends the allowed-terms and deal-price requests for the new
        // selection.
        Refresh(false);
    }


    /// <summary>
    /// Computes the automatic amount with the same prerequisite and cost roles as
    /// RefreshTermOptions, passing 0 for both extra arguments.
    /// </summary>
    private float ComputeAmount(Term term, Empire empire)
    {
        Empire prerequisiteEmpire = (empire == CurrentEmpire) ? CurrentEmpire : ContactedEmpire;
        Empire costEmpire = (empire == CurrentEmpire) ? ContactedEmpire : CurrentEmpire;

        return term.ComputeAutomaticAmount(prerequisiteEmpire, costEmpire, 0, 0);
    }

    /// <summary>
    /// Requests a price for the selections as they stand, copies included; the result returns as a
    /// DealPriceResult message.
    /// </summary>
    private void UpdateComputeDealPrice()
    {
        CurrentEmpire.DepartmentOfForeignAffairs.AskComputeDealPrice(yourSelectedTerms, theirSelectedTerms, ContactedEmpire);
    }

    /// <summary>
    /// Creates one category toggle that calls the named method on this screen with the category key
    /// as data; its child named "Image" receives the texture named category + "Category".
    /// </summary>
    private void AddTermCategory(int number, string category, AGEcontrol parentTable, string callback)
	{
		Transform termToggle = Instantiate(TermTogglePrefab) as Transform;
		termToggle.parent = parentTable.transform;
		termToggle.name = "TermToggle" + number;

		termToggle.GetComponent<AGEcontrol>().Init();

		AGEcontrolToggle toggleComponent = termToggle.GetComponent<AGEcontrolToggle>();
		toggleComponent.OnSwitchMethod = callback;
		toggleComponent.OnSwitchObject = this.gameObject;
		toggleComponent.OnSwitchData = category;

		toggleComponent.Tooltip = "General:DiplomacyTermCategory" + category;

		AGEcontrol[] imageComponents = toggleComponent.GetComponentsInChildren<AGEcontrol>();
		for (int i = 0; i < imageComponents.Length; ++i)
		{
			if (imageComponents[i].name == "Image")
			{
				imageComponents[i].Image = AGEmanager.Instance.FindDynamicTexture(category + "Category", false);
			}
		}
	}
    #region mail callbacks
    /// <summary>
    /// Only added mails are passed to OnMessage; removals and refreshes are ignored.
    /// </summary>
    private void Mailbox_InboxCollectionChange(object sender, System.ComponentModel.CollectionChangeEventArgs e)
	{
		switch (e.Action)
		{
			case CollectionChangeAction.Add:
				{
					if (e.Element is Mail)
						OnMessage(e.Element as Mail);
				}
				break;
			case CollectionChangeAction.Remove:
			case CollectionChangeAction.Refresh:
				break;
		}
	}
    #endregion
    
    /// <summary>
    /// Removing any DiplomaticStatusTerm clears dealtTreaty. In ignore mode, removing a cease fire
    /// or peace term wipes both selections and tables. A non-symmetric term leaves only the given
    /// list, while a symmetric one leaves whichever list holds it and the first term of the same
    /// type is removed from the other list.
    /// </summary>
    private void OnTermsRemoveItemCB(Term term, List<Term> selectedTerms, AGEcontrol selectedTermsTable)
    {
        if (term is DiplomaticStatusTerm)
            dealtTreaty = null;

        if (ignoreDiplomaticConditionsMode)
        {
            if (term is CeaseFireTerm || term is PeaceTerm)
            {
                ClearTable(YourSelectedTermsTable);
                ClearTable(TheirSelectedTermsTable);

                yourSelectedTerms.Clear();
                theirSelectedTerms.Clear();
                return;
            }
        }

        if (!term.Symetric)
        {
            if (selectedTerms.Contains(term))
                RemoveTerm(term, selectedTerms, selectedTermsTable);
        }
        else
        {
            if (yourSelectedTerms.Contains(term))
            {
                RemoveTerm(term, yourSelectedTerms, YourSelectedTermsTable);

                if (term.Symetric)
                    RemoveSymetricTerm(term, theirSelectedTerms, TheirSelectedTermsTable);
            }

            if (theirSelectedTerms.Contains(term))
            {
                RemoveTerm(term, theirSelectedTerms, TheirSelectedTermsTable);
                if (term.Symetric)
                    RemoveSymetricTerm(term, yourSelectedTerms, YourSelectedTermsTable);
            }
        }
    }

    /// <summary>
    /// Removes the term by equality, then destroys every row whose term has the same type, so
    /// another selected term of that type loses its row too until RefreshSelectedTerms creates it
    /// again.
    /// </summary>
    private void RemoveTerm(Term term, List<Term> selectedTerms, AGEcontrol selectedTermsTable)
    {
        selectedTerms.Remove(term);
        for (int index = 0; index < selectedTermsTable.GetChildrenControls().Count; ++index)
        {
            TermSelected selectedTermRow = selectedTermsTable.GetChildrenControls()[index].GetComponent<TermSelected>();
            if (null != selectedTermRow && selectedTermRow.Term.GetType() == term.GetType())
                GameObject.DestroyImmediate(selectedTermsTable.GetChildrenControls()[index].gameObject);
        }
    }

    /// <summary>
    /// Removes only the first term of the same type from the list, since the mirrored entry is a
    /// clone, then destroys the rows of that type.
    /// </summary>
    private void RemoveSymetricTerm(Term term, List<Term> selectedTerms, AGEcontrol selectedTermsTable)
    {
        int index = -1;
        for(int i = 0; i < selectedTerms.Count; i ++)
        {
            if (selectedTerms[i].GetType() == term.GetType())
            {
                index = i;
                break;
            }
        }
        if(index >= 0)
        {
            selectedTerms.RemoveAt(index);
            for (int j = 0; j < selectedTermsTable.GetChildrenControls().Count; ++j)
            {
                TermSelected selectedTermRow = selectedTermsTable.GetChildrenControls()[j].GetComponent<TermSelected>();
                if (null != selectedTermRow && selectedTermRow.Term.GetType() == term.GetType())
                    GameObject.DestroyImmediate(selectedTermsTable.GetChildrenControls()[j].gameObject);
            }
        }
    }

    /// <summary>
    /// Updates both deal titles: more than one deal with the contacted empire picks the plural
    /// format, and $Empire and $Quantity are replaced; the all-deals title receives the total
    /// count.
    /// </summary>
    private void RefreshDealsButton()
    {
        if (CurrentEmpire == null || ContactedEmpire == null)
            return;

        int dealsNumber = CurrentEmpire.DepartmentOfForeignAffairs.GetDealsNumberWithEmpire(ContactedEmpire);
        if (dealsNumber > 1)
            AGEcontrol.Localiser.LocalizeString("%CurrentDealsPluralTitle", out CurrentDealsTitle.Text);
        else
            AGEcontrol.Localiser.LocalizeString("%CurrentDealsSingleTitle", out CurrentDealsTitle.Text);
        AGEutils.ColorToHexaKey(ContactedEmpire.Color, out empireColor);
        CurrentDealsTitle.Text = CurrentDealsTitle.Text.Replace("$Empire", GuiHelpers.GetFactionName(ContactedEmpire.Player.Faction, true));
        CurrentDealsTitle.Text = CurrentDealsTitle.Text.Replace("$Quantity", dealsNumber.ToString());

        int allDealsNumber = CurrentEmpire.DepartmentOfForeignAffairs.GetTotalDealsNumber();
        AGEcontrol.Localiser.LocalizeString("%AllDealsTitle", out AllDealsTitle.Text);
        AllDealsTitle.Text = AllDealsTitle.Text.Replace("$Quantity", allDealsNumber.ToString());
    }

    /// <summary>
    /// Any contract change refreshes the deal counts and both belongings panels, since a contract
    /// can move resources.
    /// </summary>
    private void DepartmentOfForeignAffairs_OnContractCollectionChanged(object sender, CollectionChangeEventArgs e)
    {
        if (e.Element is DepartmentOfForeignAffairs.Contract)
        {
            RefreshDealsButton();
            RefreshPlayerBelongings();
            RefreshContactBelongings();
        }
    }
    #endregion
};
