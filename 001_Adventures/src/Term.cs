/*
 * Base class for a diplomatic clause between two empires, held in Contractors at indices Local (0)
 * and Remote (1). Pricing, prerequisites and flags are copied from a term datatable entry keyed by
 * Name, and the constructors set Name to the runtime type name. Execute drives the lifecycle: a
 * Reset term re-runs OnBegin, then OnExecute runs once per call and elapsed turns are counted
 * until Duration is reached. Stop then runs OnEnd and, once the contract reports no progress,
 * removes the contract from both empires. Saves go through WriteXml and ReadXml, which delegate
 * parameters to Encode and Decode.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
using Object = System.Object;



/// <summary>
/// La classe représentant un terme, c'est à dire une clause d'un contrat.
/// </summary>
public abstract class Term:BaseElement,IEquatable<Term>
{
	#region constant & Enum & Struct

	/// <summary>
	/// These are indices into Contractors, used by ComputePrice to tell the reference empire from
	/// its counterpart.
	/// </summary>
	public const int Local = 0;
	public const int Remote = 1;

	public static class CategoryNames
	{
		public static StaticString Treaty    = "Treaty";
		public static StaticString Dust      = "Dust";
		public static StaticString Tech      = "Tech";
		public static StaticString System    = "System";
		public static StaticString Resource  = "Resource";

		/// <summary>
		/// Lists the five category names in declaration order, reusing the same StaticString
		/// instances.
		/// </summary>
		public static StaticString[] Categories = new StaticString[] { Treaty,Dust,Tech,System,Resource };
	}

	public enum TermAdjustment
	{
		Less = -1,
		More = +1,
		Reset = 0,
	}

	/// <summary>
	/// Execute acts only on InProgress and Reset. Stop acts on Canceled, InProgress and Reset.
	/// Ended is terminal for both.
	/// </summary>
	public enum TermStatus
	{
		Canceled = 0,
		Ended,
		InProgress,
		Reset
	}
	#endregion

	/// <summary>
	/// Set only when Execute actually processes the term. Cancel uses it to decide whether the
	/// whole contract must be cancelled.
	/// </summary>
	protected bool isExecuted;

	#region static term names
	public static StaticString CeaseFireTerm = "CeaseFireTerm";
	public static StaticString CreateAllianceTerm = "CreateAllianceTerm";
	public static StaticString CooperationAgreementTerm = "CooperationAgreementTerm";
	public static StaticString DeclareWarTerm = "DeclareWarTerm";
	public static StaticString InviteToAllianceTerm = "InviteToAllianceTerm";
	public static StaticString OpenBordersTerm = "OpenBordersTerm";
	public static StaticString PeaceTerm = "PeaceTerm";
	public static StaticString LeaveAllianceTerm = "LeaveAllianceTerm";
	public static StaticString DustInstantaneousTerm = "DustInstantaneousTerm";
	public static StaticString DustPerTurnTerm = "DustPerTurnTerm";
	public static StaticString TechnologyTerm = "TechnologyTerm";
	public static StaticString StarSystemTerm = "StarSystemTerm";
	public static StaticString ResourceTerm = "ResourceTerm";
	public static StaticString CooperationAgreementBonus = "CooperationAgreementBonus";
	#endregion

	#region Constructor & Destructor
	public Term()
	{
        // GetType returns the runtime type even through base, so Name is the concrete term's type
        // name, and that name is the datatable key.
        this.Name = base.GetType().ToString();

		Status = TermStatus.InProgress;
		Duration = 0;
		ElapsedTime = 0;
		Symetric = false;
		Copy = false;
		ShallBeAcceptedByPeer = true;
		OnlyOnLocalPlayerSide = false;
		NeedAutomaticAdjustment = false;
		ExclusiveTerm = false;
		CanBeReseted = true;
        IsCancelable = true;
		IsValid = true;

		// Neither the template nor the contractors are loaded here: both array slots stay null.
		// Clone relies on this constructor and copies template values afterwards.
		Contractors = new Empire[2];
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="Term"/> class.
	/// </summary>
	/// <param name='local'>
	/// The local <see cref="Empire"/> contractor.
	/// </param>
	/// <param name='remote'>
	/// The remote <see cref="Empire"/> contractor.
	/// </param>
	public Term(Empire local, Empire remote)
	{
		Name = base.GetType().ToString();

		Status = TermStatus.InProgress;
		Duration = 0;
		ElapsedTime = 0;
		Symetric = false;
		Copy = false;
		ShallBeAcceptedByPeer = true;
		OnlyOnLocalPlayerSide = false;
		NeedAutomaticAdjustment = false;
		ExclusiveTerm = false;
		CanBeReseted = true;
		IsCancelable = true;
		IsValid = true;

		// The template lookup needs Name, which is why it runs after Name is set above.
		InitializeValuesFromTemplate();
		Contractors = new Empire[] { local, remote };
	}
	#endregion

	#region Methods
	/// <summary>
	/// Adjust a term price / value
	/// </summary>
	/// <param name="empire">contractor concerned by the adjustment</param>
	/// <param name="adjustment">amount of the adjustment
	/// value should be abour 0.01f</param>
	/// <param name="amount"></param>
	public virtual void AdjustTermFor(Empire empire, TermAdjustment adjustment)
	{

	}

	public virtual void AdjustTermFor(Empire empire, float value)
	{

	}

	public virtual Term[] BuildPossibleTermsFor(Empire termOwner, Empire other)
	{
		// The base class offers no candidate terms, so callers receive null rather than an empty
		// array.
		return null;
	}

	public virtual void Cancel(DepartmentOfForeignAffairs.Contract contract)
	{
		Status = TermStatus.Canceled;
		// The contract is cancelled on behalf of Contractors[0], and only if this term has run and
		// no annulation is already pending.
		if (this.isExecuted && !(contract.PendingAnnulation))
		{
			contract.Cancel(Contractors[0]);
		}
	}

	public virtual bool CheckPrerequisites(Empire instigator, Empire debtor, Empire creditor, bool ignoreDiplomaticConditions = false, Term[] selection = null)
	{
		// The result starts false. Only the DiplomaticConditions branch can raise it, through |=
		// or the ignore flag. Every other branch combines with &= and can only lower it. So null
		// Prerequisites, or no DiplomaticConditions entry, always fails, and any entry evaluated
		// before the DiplomaticConditions one has no effect on the result.
		bool checked_ = false;

		DiplomaticStatusDatatableElement diplomaticStatus = debtor.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(creditor);
		// With no diplomatic status between debtor and creditor, the check fails before any
		// prerequisite is read.
		if (diplomaticStatus == null)
		{
			return false;
		}

		// Then for every prerequisite of the declared type.
		if (this.Prerequisites != null)
		{
			foreach (Prerequisite prerequisite in this.Prerequisites)
			{
                if (prerequisite.Name == "DiplomaticConditions")
                {
                    if (ignoreDiplomaticConditions)
                    {
                        checked_ = true;
                    }
                    else
                    {
                        foreach (string argument in prerequisite.Conditions)
                        {
                            // Any listed name that equals the current status passes. For example,
                            // Conditions {A, B} passes when the status name is B.
                            checked_ |= argument == diplomaticStatus.Name;
                        }
                    }
                }
                else if (prerequisite.Name == "UnlockConditions")
                {
                    bool check = false;
                    foreach (string argument in prerequisite.Conditions)
                    {
                        // Conditions are OR-ed, so one available element is enough. Availability
                        // is checked against the instigator's science, not the debtor's.
                        check |= instigator.DepartmentOfScience.IsElementAvailable(argument);
                    }

                    checked_ &= check;
                }
                else if (prerequisite.Name == "Path" || prerequisite.Name == "TargetPath")
                {
                    // Path tests the debtor's simulation object and TargetPath tests the
                    // creditor's. Every path must hold, and a leading "!" inverts that path's
                    // validity.
                    Empire actor = prerequisite.Name == "Path" ? debtor : creditor;
                    foreach (string arg in prerequisite.Conditions)
                    {
                        bool check = false;
                        SimulationObjectPropertyPath path = null;
                        if (arg.StartsWith("!"))
                        {
                            path = new SimulationObjectPropertyPath(arg.Substring(1));
                            check = !path.CheckValidity(actor.SimulationObject);
                        }
                        else
                        {
                            path = new SimulationObjectPropertyPath(arg);
                            check = path.CheckValidity(actor.SimulationObject);
                        }

                        checked_ &= check;
                    }
                }
                else if (prerequisite.Name == "GameSettings")
                {
                    IGameService gameService = _Services.GetService<IGameService>();
                    Diagnostics.Assert(null != gameService, "[Term] CheckPrerequisites: GameService is null.");

                    var gameSettings = gameService.GameInfo.GameSettings;
                    try
                    {
                        foreach (string arg in prerequisite.Conditions)
                        {
                            // Each condition names a public property of the game settings object,
                            // which is read through reflection.
                            var propertyInfo = gameSettings.GetType().GetProperty(arg);
                            if (propertyInfo == null)
                            {
                                Diagnostics.LogError("[Term] CheckPrerequisites: Game setting property '" + arg + "' not found.");
                                // A missing or non-boolean property ends the whole prerequisite
                                // check with false, not just this entry.
                                return false;
                            }

                            if (propertyInfo.PropertyType != typeof(bool))
                            {
                                Diagnostics.LogError("[Term] CheckPrerequisites: Game setting property '" + arg + "' must be boolean instead of " + propertyInfo.PropertyType);
                                return false;
                            }

                            checked_ &= (bool)propertyInfo.GetValue(gameSettings, null);
                            // The break means only the first listed setting is ever evaluated.
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception is logged and checked_ keeps its current value; evaluation
                        // then moves on to the next prerequisite.
                        Diagnostics.LogError("[Term] CheckPrerequisites: GameSetting prerequisite failed. " + e.Message, e.StackTrace);
                    }
                }
			}
		}

		return checked_;
	}

	public virtual bool IsStillValid(Empire instigator, Empire debtor, Empire creditor)
	{
		// Reuses the full check with diplomatic conditions enforced and no selection.
		return this.CheckPrerequisites(instigator, debtor, creditor);
	}

	/// <summary>
	/// Clone this instance.
	/// </summary>
	public Term Clone()
	{
		// Requires a parameterless constructor on the concrete type. Only template values are
		// copied from this term; status, elapsed time, contractors and the other flags come from
		// the fresh instance.
		Term term = Activator.CreateInstance(base.GetType()) as Term;

		term.InitializeValuesFromTemplate(this);

		return term;
	}

	/// <summary>
	/// Computes the automatic price for a term given the negociation context
	/// </summary>
	/// <returns>The automatic price amount</returns>
	/// <param name="instigator">Instigator.</param>
	/// <param name="other">Other.</param>
	/// <param name="instigatorTermsPoints">Instigator terms points.</param>
	/// <param name="otherTermsPoints">Other terms points.</param>
	public virtual float ComputeAutomaticAmount(Empire instigator, Empire other, float instigatorTermsPoints, float otherTermsPoints)
	{
		return 0.0f;
	}

	/// <summary>
	/// Decode the terms from the specified parameters.
	/// </summary>
	/// <param name="parameters">Parameters.</param>
	public virtual void Decode(string parameters)
	{
		IDatatable<Term> termDatatable = _Datatables.GetDatatable<IDatatable<Term>>();
		Diagnostics.Assert(termDatatable != null);

		// The parameters are ignored here; only the four price fields are reloaded from the
		// datatable entry matching Name.
		Term template = termDatatable.GetValue(this.Name);
		this.PriceCoef = template.PriceCoef;
		this.PriceOffset = template.PriceOffset;
		this.PriceMin = template.PriceMin;
		this.PriceMax = template.PriceMax;
	}

	/// <summary>
	/// Decode the terms from the specified parameters.
	/// </summary>
	/// <param name="parameters">Parameters.</param>
	public virtual void Decode(params Object[] parameters)
	{
	}

	/// <summary>
	/// Encode this instance.
	/// </summary>
	public virtual string Encode()
	{
		return string.Empty;
	}

	public virtual bool Equals(Term other)
	{
		// Equality compares only Name, so two terms of the same type are equal whatever their
		// values or contractors.
		bool result = this.Name.Equals(other.Name);
		return result;
	}

	/// <summary>
	/// Execute this instance.
	/// </summary>
	/// <returns><c>true</c> if the term was executed.</returns>
	public bool Execute(DepartmentOfForeignAffairs.Contract contract, bool updateElapsedTime = true)
	{
		switch (Status)
		{
			// Statuses outside the enum fall here and leave isExecuted unchanged.
			default: return false;

			case TermStatus.Canceled:
			case TermStatus.Ended: return false;

			case TermStatus.InProgress:
			case TermStatus.Reset:
				{
					Diagnostics.Assert(null != Contractors);
					// A term put into Reset restarts its clock at the current turn and runs
					// OnBegin again before returning to InProgress.
					if (Status == TermStatus.Reset)
					{
						IGameService gameService = _Services.GetService<IGameService>();
						Diagnostics.Assert(null != gameService);
						Diagnostics.Assert(true == gameService.Ready);
						StartTime = gameService.GameInfo.Turn;
						OnBegin(contract);
						Status = TermStatus.InProgress;
					}
					OnExecute(contract);
					// Passing false runs the effect without consuming a turn of Duration.
					if (updateElapsedTime) ElapsedTime++;
					// A Duration of 0 never ends automatically. With Duration 3, the third counted
					// call brings RemainingTime to 0 and stops the term in the same call.
					if (0 < Duration && RemainingTime <= 0)
					{
						Stop(contract);
					}
				} break;
		}

		isExecuted = true;
		return true;
	}

	public virtual float GetPriceFor(Empire referenceEmpire)
	{
		return 0.0f;
	}

	/// <summary>
	/// Get a collection of term effects.
	/// </summary>
	/// <returns>
	/// Term Effects.
	/// </returns>
	public virtual string[] GetTermEffectDescriptors()
	{
		return null;
	}

	public virtual bool IsUnlocked(Empire empire)
	{
		// Unlike CheckPrerequisites, a term without prerequisites counts as unlocked.
		Diagnostics.Assert(empire != null);
		if (Prerequisites == null)
		{
			return true;
		}
		foreach(Prerequisite prerequisite in Prerequisites)
		{
			if (prerequisite.Name == "UnlockConditions")
			{
				bool isPrerequisiteSatisfied = false;
				foreach (string condition in prerequisite.Conditions)
				{
					isPrerequisiteSatisfied |= empire.DepartmentOfScience.IsElementAvailable(condition);
				}
				// Returns at the first UnlockConditions entry, so later entries of that name are
				// never read; any one available element unlocks the term.
				return isPrerequisiteSatisfied;
			}
		}
		return true;
	}

	public virtual void ReadXml(XmlReader reader, Type type = null)
	{
		if (null != type)
		{
			IDatatable<Term> termDatatable = _Datatables.GetDatatable<IDatatable<Term>>();
			Diagnostics.Assert(null != termDatatable, "[Term] ReadXml: term datatable is null.");
			var template = termDatatable.GetValue(type.ToString());
			if (template != null)
			{
				// The template is applied before the attributes, so the saved status and elapsed
				// time override it. The lookup key is type.ToString(), the same form the
				// constructors give Name.
				this.InitializeValuesFromTemplate(template);
			}
		}

		// Finalize this term properties by deserializing its attributes...
		this.Canceled = Boolean.Parse(reader.GetAttribute("Canceled"));
		// The Canceled, Status and ElapsedTime attributes are parsed unconditionally, and Parse
		// throws when one is absent or malformed. StartTime and Duration are not restored here.
		this.Status = (TermStatus)Enum.Parse(typeof(TermStatus), reader.GetAttribute("Status"));
		this.ElapsedTime = Int32.Parse(reader.GetAttribute("ElapsedTime"));

		// Finalize this term properties by encoding its parameters into a more friendly set of data...
		string parameters = reader.GetAttribute("Parameters");
		if (false == string.IsNullOrEmpty(parameters))
		{
			// Decode runs last. The base version reloads the price fields from the datatable entry
			// for Name, and derived versions read their own values from the string.
			this.Decode(parameters);
		}
	}

	/// <summary>
	/// Reset this instance.
	/// </summary>
	public virtual void Reset(Empire[] contractors)
	{
		this.Contractors = contractors;
		if (this.Status == TermStatus.InProgress)
		{
			// Only a running term moves to Reset, which makes the next Execute run OnBegin again.
			// Ended and Canceled terms keep their status.
			this.Status = TermStatus.Reset;
		}
	}
	/// <summary>
	/// Stop this instance.
	/// </summary>
	/// <param name="canceled">If set to <c>true</c> canceled.</param>
	public void Stop(DepartmentOfForeignAffairs.Contract contract, bool canceled = false)
	{
		switch (Status)
		{
			default: return;

			case TermStatus.Canceled:
			case TermStatus.InProgress:
			case TermStatus.Reset:
				{
					Diagnostics.Assert(null != Contractors);
					// OnEnd runs before the status changes. Cancel is called only when cancelling
					// a term that is not already Canceled, and Cancel itself sets that status.
					this.OnEnd(contract);
					this.Canceled = canceled;
					if (this.Canceled && Status != TermStatus.Canceled)
					{
						this.Cancel(contract);
					}
					// Calling this on a Canceled term with canceled false sets Ended.
					this.Status = canceled ? TermStatus.Canceled : TermStatus.Ended;

					// Remove this contract from DepartmentOfForeignAffairs.
					bool stillValid = contract.CheckProgress();
					// The contract is dropped from both empires and both are notified, but only
					// when it no longer progresses and CancelAll is not set.
					if (!stillValid && !contract.CancelAll)
					{
						contract.InstigatorEmpire.DepartmentOfForeignAffairs.RemoveContract(contract, contract.OtherEmpire);
						contract.OtherEmpire.DepartmentOfForeignAffairs.RemoveContract(contract, contract.InstigatorEmpire);
						contract.InstigatorEmpire.DepartmentOfForeignAffairs.OnContractCollectionChanged(contract, System.ComponentModel.CollectionChangeAction.Remove);
						contract.OtherEmpire.DepartmentOfForeignAffairs.OnContractCollectionChanged(contract, System.ComponentModel.CollectionChangeAction.Remove);
					}
				} break;
		}
	}

	public virtual void WriteXml(XmlWriter writer)
	{
		// Initialize this term properties through its attributes...
		writer.WriteAttributeString("Type", this.GetType().ToString());
		writer.WriteAttributeString("Canceled", this.Canceled.ToString());
		writer.WriteAttributeString("Status", this.Status.ToString());
		writer.WriteAttributeString("ElapsedTime", this.ElapsedTime.ToString());

		// Serialize this term properties by encoding them into a more friendly set of data...
		string parameters = this.Encode();
		// The base Encode returns an empty string, so plain terms write no Parameters attribute.
		if (false == string.IsNullOrEmpty(parameters))
		{
			writer.WriteAttributeString("Parameters", parameters);
		}
	}


	/// <summary>
	/// initializes the term info from the datatable
	/// </summary>
	public void InitializeValuesFromTemplate()
	{
		IDatatable<Term> termDatatable = _Datatables.GetDatatable<IDatatable<Term>>();
		if (termDatatable == null)
		{
			// Without the datatable, the constructor defaults stay in place and no template values
			// are copied.
			Diagnostics.LogWarning("[Term] InitializeValuesFromTemplate: term datatable is null");
			return;
		}

		Term term = termDatatable.GetValue(this.Name);
		InitializeValuesFromTemplate(term);
	}



	/// <summary>
	/// Compute the price for a term
	/// </summary>
	/// <returns>The computed price</returns>
	/// <param name="price">Price.</param>
	protected virtual float ComputePrice(float price, Empire referenceEmpire)
	{
		float attitudeMalus = 0;

		//Compute Attitude Malus
		AI_Empire AI = referenceEmpire.EmpireAI as AI_Empire;

		// The attitude malus applies only when the reference empire's EmpireAI is an AI_Empire and
		// HyperbolaCoef is positive; otherwise it stays 0.
		if (AI != null && this.HyperbolaCoef > 0)
		{
			// Picks the contractor that is not the reference empire, comparing references. If the
			// reference is neither contractor, Local is picked.
			Empire remoteEmpire = (referenceEmpire == Contractors[Term.Local]) ? Contractors[Term.Remote] : Contractors[Term.Local];

			float baseAttitudeScore = 0.0f;
			AI_Master AI_m = referenceEmpire.AI as AI_Master;
			if (AI_m != null && AI_m.Amas != null)
			{
				// NegociationBalance is scaled onto the same 200-point range as the attitude
				// score.
				float easyness = AI_m.Amas.NegociationBalance;

				// The best score is +200
                baseAttitudeScore = 200.0f * easyness;
			}
			else
			{
				baseAttitudeScore = AI.AttitudeLayer.GetEmpireAttitudeScore(remoteEmpire);
			}

			float attitudeTrend = AI.AttitudeLayer.GetEmpireAttitudeTrend(remoteEmpire);

            // Worked example with a clamped score of 0, AttitudeMalusOffset 0, HyperbolaCoef 100
            // and AttitudeMalusCoef 30: the denominator is 300, the quotient about 0.333, and the
            // malus 10. A score of -200 gives a denominator of just HyperbolaCoef and the largest
            // malus.
            float clampedValue = Mathf.Clamp(baseAttitudeScore + this.AttitudeTrendCoef * attitudeTrend, -200.0f, +200.0f);
			float denominator = clampedValue + 200.0f + this.AttitudeMalusOffset + this.HyperbolaCoef;
			// A non-positive denominator gives infinity, which the clamp below turns into PriceMax
			// when AttitudeMalusCoef is positive.
			float division = (denominator <= 0.0f) ? float.PositiveInfinity : (this.HyperbolaCoef / denominator);

			attitudeMalus = Mathf.Clamp(division * this.AttitudeMalusCoef, this.PriceMin, this.PriceMax);
		}


		// Compute the price...
		float priceResult = this.PriceOffset + (price * this.PriceCoef);
		// A symmetric term always subtracts the malus. A reference empire matching neither
		// contractor's Index gets no malus.
		if (this.Symetric)
		{
			priceResult -= attitudeMalus;
		}
		else if (referenceEmpire.Index == Contractors[Local].Index)
		{
			priceResult +=  attitudeMalus;
		}
		else if (referenceEmpire.Index == Contractors[Remote].Index)
		{
			priceResult -= attitudeMalus;
		}

		return Mathf.Clamp(priceResult, this.PriceMin, this.PriceMax);
	}

	/// <summary>
	/// called when Term Begin to be executed
	/// call Term.OnBegin();
	/// </summary>
	protected virtual void OnBegin(DepartmentOfForeignAffairs.Contract contract)
	{
	}

	/// <summary>
	/// called when Term ends
	/// call Term.OnEnd();
	/// </summary>
	protected virtual void OnEnd(DepartmentOfForeignAffairs.Contract contract)
	{
	}

	/// <summary>
	/// called when Term is executed
	/// call Term.OnExecute();
	/// </summary>
	protected virtual void OnExecute(DepartmentOfForeignAffairs.Contract contract)
	{
	}


	protected virtual void InitializeValuesFromTemplate(Term template)
	{
		// Every field is assigned directly, so the Prerequisites array and GUI element are shared
		// with the template rather than duplicated. Name, status, timing, contractors, Symetric
		// and Copy are not copied.
		this.OnlyOnLocalPlayerSide	= template.OnlyOnLocalPlayerSide;
		this._GuiDatatableElement	= template._GuiDatatableElement;
		this.Category				= template.Category;
		this.Prerequisites			= template.Prerequisites;
		this.PriceCoef				= template.PriceCoef;
		this.AttitudeTrendCoef		= template.AttitudeTrendCoef;
		this.AttitudeMalusCoef		= template.AttitudeMalusCoef;
		this.AttitudeMalusOffset	= template.AttitudeMalusOffset;
		this.HyperbolaCoef			= template.HyperbolaCoef;
		this.PriceOffset			= template.PriceOffset;
		this.PriceMin				= template.PriceMin;
		this.PriceMax				= template.PriceMax;
		this.AssessmentTrend		= template.AssessmentTrend;
        this.WaitingPeriodSensitive = template.WaitingPeriodSensitive;
		this.IsValid				= template.IsValid;
	}
	#endregion

	#region Properties

	[XmlIgnore]
	public bool CanBeReseted { get; protected set; }

	[XmlIgnore]
	public bool Adjustable { get; protected set; }

	/// <summary>
	/// Index 0 (Local) is the local contractor and index 1 (Remote) the remote one.
	/// </summary>
	[XmlIgnore]
	public Empire[] Contractors { get; set; }

	[XmlIgnore]
	public bool Copy { get; set; }

	[XmlIgnore]
	public bool IsCancelable { get; protected set; }

	/// <summary>
	/// Zero or less means the term never stops by itself in Execute.
	/// </summary>
	[XmlIgnore]
	public virtual int Duration { get; set; }

	[XmlIgnore]
	public bool Canceled { get; set; }

	[XmlIgnore]
	public int ElapsedTime { get; set; }

	[XmlIgnore]
	public virtual string LocalizedName
	{
		get
		{
			ILocalizationDatatable localizationDatatable = _Datatables.GetDatatable<ILocalizationDatatable>();
			// Falls back to Name when there is no localization table or no GUI element.
			if (localizationDatatable == null || this._GuiDatatableElement == null)
			{
				return Name;
			}

			return localizationDatatable.GetValue(this._GuiDatatableElement.Title);
		}
	}

	[XmlIgnore]
	public bool NeedAutomaticAdjustment { get; set; }

	[XmlIgnore]
	public bool ExclusiveTerm { get; set; }

	[XmlAttribute("OnlyOnLocalPlayerSide")]
	public bool OnlyOnLocalPlayerSide { get; set; }

	[XmlIgnore]
	public int RemainingTime
	{
		get
		{
			// Can be negative: with Duration 0 and two elapsed turns it returns -2, which is why
			// Execute also checks Duration.
			int result = Duration - ElapsedTime;
			return result;
		}
	}

	[XmlIgnore]
	public bool ShallBeAcceptedByPeer { get; set; }

	[XmlIgnore]
	public bool Symetric { get; set; }

	[XmlIgnore]
	public int StartTime { get; set; }

	/// <summary>
	/// Changed by Execute, Stop, Cancel, Reset, ReadXml and the constructors.
	/// </summary>
	[XmlIgnore]
	public TermStatus Status { get; protected set; }

	[XmlIgnore]
	public bool IsValid { get; set; }

	[XmlAttribute(AttributeName = "PriceOffset")]
	public float PriceOffset { get; set; }

	[XmlAttribute(AttributeName = "PriceCoef")]
	public float PriceCoef { get; set; }

	[XmlAttribute(AttributeName = "PriceMin")]
	public float PriceMin { get; set; }

	[XmlAttribute(AttributeName = "PriceMax")]
	public float PriceMax { get; set; }

	[XmlAttribute(AttributeName = "HyperbolaCoef")]
	public float HyperbolaCoef { get; set; }

	[XmlAttribute(AttributeName = "AttitudeMalusCoef")]
	public float AttitudeMalusCoef { get; set; }

	[XmlAttribute(AttributeName = "AttitudeTrendCoef")]
	public float AttitudeTrendCoef { get; set; }

	[XmlAttribute(AttributeName = "AttitudeMalusOffset")]
	public float AttitudeMalusOffset { get; set; }

	[XmlAttribute(AttributeName = "AssessmentTrend")]
	public float AssessmentTrend { get; set; }

    [XmlAttribute(AttributeName = "WaitingPeriodSensitive")]
    public bool WaitingPeriodSensitive { get; set; }

	/// <summary>
	/// Read by both CheckPrerequisites and IsUnlocked, each with its own combining rules.
	/// </summary>
	[XmlElement(Type=typeof(Prerequisite),ElementName = "Prerequisite")]
	public Prerequisite[] Prerequisites { get; set; }

	[XmlIgnore]
	public virtual string Text { get; set; }

	[XmlAttribute("Category")]
	public string XmlSerializableCategory
	{
		// Exposes the inherited Category as the Category XML attribute.
		get { return this.Category;  }
		set { this.Category = value; }
	}

	#endregion

    #region Prerequisite

    [Serializable]
	[XmlRoot("Prerequisite")]
	[XmlType("Prerequisite")]
    public class Prerequisite
	{
		[XmlAttribute("Name")]
		public string Name { get; set; }

		[XmlIgnore]
		public string[] Conditions { get; set; }

		[XmlAttribute("Conditions")]
		public string XmlSerializableArguments
		{
			get
			{
				// Null Conditions serialize as an empty string, and an empty string read back
				// yields a single empty condition.
				if (Conditions != null)
				{
					System.Text.StringBuilder builder = new System.Text.StringBuilder();
					for (int i = 0; i < Conditions.Length; i++)
					{
						builder.Append(Conditions[i]);
						// The getter joins with the first entry of String.Separators while the
						// setter splits on ';', so a round trip keeps the items apart only when
						// that separator is ';'.
						if (i < Conditions.Length - 1) builder.Append(String.Separators[0]);
					}
					return builder.ToString();
				}
				else
				{
					return string.Empty;
				}
			}
			set
			{
				string[] names = value.Split(';');
				Conditions = new string[names.Length];
				for (int i = 0; i < Conditions.Length; i++)
				{
					Conditions[i] = names[i];
				}
			}
		}
    }
    #endregion

}
