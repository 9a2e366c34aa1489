/*
 * Runs a timed event built from effects that each act on target empires. InitialiazeAchievement
 * prepares the effects while Status is Reset. ActivateAchievement sets InProgress and starts each
 * effect. Execute runs the effects with the current ElapsedTime and ends the event once no effect
 * is still in progress, and EndTurnUpdate advances ElapsedTime by one. On the first Execute, while
 * ElapsedTime is 0, each other empire targeted by an effect receives one mail. Loading restores
 * effect state by position into the Effects already defined, and activation contexts are saved as
 * type-and-id references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;


public class AchievementDatatableElement_Event : AchievementDatatableElement, IEquatable<AchievementDatatableElement_Event>
{

    /// <summary>
    /// Type values written to, and matched from, the Type attribute of each saved Context element.
    /// </summary>
    public static string ContextType_StarSystem = "StarSystem";
    public static string ContextType_Fleet = "Fleet";
    public static string ContextType_Hero = "Hero";

    #region Constructors

    public AchievementDatatableElement_Event()
	{
		ElapsedTime = 0;
		Category = "Event";
		Status = EventStatus.Reset;
	}
	#endregion

	#region Enums
	/// <summary>
	/// The constructor starts Status at Reset; Execute sets Ended when it finds no effect still in
	/// progress.
	/// </summary>
	public enum EventStatus
	{
		Ended = 0,
		InProgress,
		Reset,
		Pending,
	}
	#endregion

	#region Non-Serializable members
	/// <summary>
	/// Longest duration among the effects, or -1 when there are none. For effects lasting 3 and 5
	/// turns the result is 5.
	/// </summary>
	[XmlIgnore] public int Duration
	{
		get
		{
			int duration = -1;

			if (null != Effects)
			{

				for (int i = 0; i < Effects.Count; i++)
				{
					if (Effects[i].Duration > duration)
					{
						duration = Effects[i].Duration;
					}
				}
			}

			return duration;
		}
	}
	#endregion

	#region Serializable members
	/// <summary>
	/// Turns since activation. Only EndTurnUpdate increments it, and Execute passes it to each
	/// effect.
	/// </summary>
	[XmlIgnore]
	public int ElapsedTime
	{
		get;
		set;
	}
	/// <summary>
	/// Resolved on every read from EmpireIndex against the galaxy's empire array. An index outside
	/// that array, such as -1, yields null.
	/// </summary>
	[XmlIgnore]
	public Empire Empire
	{
		get
		{
			IGameService gameService = _Services.GetService<IGameService>();
			if (0 <= EmpireIndex && EmpireIndex < gameService.Game.Galaxy.Empires.Length)
			{
				return gameService.Game.Galaxy.Empires[EmpireIndex];
			}
			else
			{
				return null;
			}
		}
	}
	[XmlIgnore]
	public int EmpireIndex
	{
		get;
		set;
	}

	/// <summary>
	/// Only subclasses can set it; EventOption uses this to move to Pending.
	/// </summary>
	[XmlIgnore]
	public EventStatus Status
	{
		get;
		protected set;
	}

	/// <summary>
	/// The XML element name decides which AchievementEffect subclass is created for each entry.
	/// </summary>
	[XmlElement(Type = typeof(AchievementEffect_SpawnNewShip), ElementName = "AchievementEffect_SpawnNewShip")]
	[XmlElement(Type = typeof(AchievementEffect_SpawnGalaxyFX), ElementName = "AchievementEffect_SpawnGalaxyFX")]
	[XmlElement(Type = typeof(AchievementEffect_SpawnPirateFleet), ElementName = "AchievementEffect_SpawnPirateFleet")]
	[XmlElement(Type = typeof(AchievementEffect_ModifyPeacePoints), ElementName = "AchievementEffect_ModifyPeacePoints")]
	[XmlElement(Type = typeof(AchievementEffect_ModifyHeroAbilityPoints), ElementName = "AchievementEffect_ModifyHeroAbilityPoints")]
	[XmlElement(Type = typeof(AchievementEffect_ModifyBankAccount), ElementName = "AchievementEffect_ModifyBankAccount")]
	[XmlElement(Type = typeof(AchievementEffect_ModifyShipXP), ElementName = "AchievementEffect_ModifyShipXP")]
	[XmlElement(Type = typeof(AchievementEffect_ModifyHeroXP), ElementName = "AchievementEffect_ModifyHeroXP")]
	[XmlElement(Type = typeof(AchievementEffect_ModifyShipSabotage), ElementName = "AchievementEffect_ModifyShipSabotage")]
	[XmlElement(Type = typeof(AchievementEffect_ScienceDiscovery), ElementName = "AchievementEffect_ScienceDiscovery")]
	[XmlElement(Type = typeof(AchievementEffect_AddAnomaly), ElementName = "AchievementEffect_AddAnomaly")]
	[XmlElement(Type = typeof(AchievementEffect_ActivateEvent), ElementName = "AchievementEffect_ActivateEvent")]
    [XmlElement(Type = typeof(AchievementEffect), ElementName = "AchievementEffect")]
	[XmlElement(Type = typeof(AchievementEffect_ScienceBonus), ElementName = "AchievementEffect_ScienceBonus")]
	[XmlElement(Type = typeof(AchievementEffect_RefreshAcademy), ElementName = "AchievementEffect_RefreshAcademy")]
	[XmlElement(Type = typeof(AchievementEffect_UnveilSystems), ElementName = "AchievementEffect_UnveilSystems")]
	[XmlElement(Type = typeof(AchievementEffect_ModifyPopulation), ElementName = "AchievementEffect_ModifyPopulation")]
	[XmlElement(Type = typeof(AchievementEffect_ModifyHeroExpel), ElementName = "AchievementEffect_ModifyHeroExpel")]
	public List<AchievementEffect>											Effects
	{
		get;
		set;
	}

	/// <summary>
	/// Objects the event acts on. Clone copies the list but shares the objects, and saving stores
	/// them as references, not full data.
	/// </summary>
	[XmlIgnore]
	public List<SimulationObjectWrapper>			ActivationContexts
	{
		get;
		set;
	}
	#endregion
	#region Methods

	/// <summary>
	/// Events match when they are the same instance, or when they share both Name and EmpireIndex.
	/// Copies of one definition owned by different empires are therefore not equal.
	/// </summary>
	public bool Equals(AchievementDatatableElement_Event other)
	{
		if (other == null)
			return false;

		return (this == other || (this.Name == other.Name && this.EmpireIndex == other.EmpireIndex));
	}

	/// <summary>
	/// Hands the same ActivationContexts list to every effect.
	/// </summary>
	public void InitEffectsContext()
	{
		if (null != Effects)
		{
			for (int i = 0; i < Effects.Count; i++)
			{
				Effects[i].InitActivationContext(ActivationContexts);
			}
		}
	}
	
	/// <summary>
	/// Status becomes InProgress before the effects start. The Empire lookup is done once and
	/// shared by all effects.
	/// </summary>
	public override void ActivateAchievement()
	{
		base.ActivateAchievement();

		Status = EventStatus.InProgress;
		if (null != Effects)
		{
			Empire empire = Empire;
			for (int i = 0; i < Effects.Count; i++)
			{
                Effects[i].ActivateEffect(empire, ActivationContexts);
			}
		}
	}

	/// <summary>
	/// Keeps the effects whose Targets include target, in Effects order. With onlyEffectsInProgress
	/// set, effects in any other state are dropped.
	/// </summary>
	public virtual List<AchievementEffect> GetEffectsThatAreAppliedTo(Empire target, bool onlyEffectsInProgress = false)
	{
		List<AchievementEffect> effectsFilter = new List<AchievementEffect>();

		for (int i = 0; i < Effects.Count; i++)
		{
			if (Effects[i].Targets.Contains(target))
			{
				if (onlyEffectsInProgress)
				{
					if (Effects[i].Status == AchievementEffect.EffectStatus.InProgress)
					{
						effectsFilter.Add(Effects[i]);
					}
				}
				else
				{
					effectsFilter.Add(Effects[i]);
				}
			}
		}

		return effectsFilter;
	}

	/// <summary>
	/// Collects each distinct target empire across all effects, skipping the owner, and mails it
	/// once. A second effect with the same target adds no second mail.
	/// </summary>
	public void ComputeEventExternalTargets()
	{
		List<Empire> empires = new List<Empire>();

		for (int i = 0; i < Effects.Count; i++)
		{
			AchievementEffect effect = Effects[i];
			List<Empire> targets = effect.Targets;

			for (int j = 0; j < targets.Count; j++)
			{
				if (targets[j].Index == this.EmpireIndex)
				{
					continue;
				}

				// Add received empires
				if (false == empires.Contains(targets[j]))
				{
					empires.Add(targets[j]);

					SendActivationNotificationToExternalTarget(targets[j]);
				}
			}
		}
	}

	/// <summary>
	/// Effects get a new list of per-effect clones. ActivationContexts get a new list holding the
	/// same objects. Every other member, Conditions included, is shared through MemberwiseClone.
	/// </summary>
	public override object Clone()
	{
		AchievementDatatableElement_Event Clone = (AchievementDatatableElement_Event)this.MemberwiseClone();
		if (null != Effects)
		{
			Clone.Effects = new List<AchievementEffect>();
			for (int i = 0; i < Effects.Count; i++)
			{
				Clone.Effects.Add(Effects[i].Clone() as AchievementEffect);
			}
		}
		else
		{
			Clone.Effects = null;
		}

		if (null != ActivationContexts)
		{
			Clone.ActivationContexts = new List<SimulationObjectWrapper>();
			for (int i = 0; i < ActivationContexts.Count; i++)
			{
				Clone.ActivationContexts.Add(ActivationContexts[i]);
			}
		}
		else
		{
			Clone.ActivationContexts = null;
		}

		return Clone;
	}

	/// <summary>
	/// Effects are initialized only while the event is still in Reset. A second call after
	/// activation leaves the running effects untouched.
	/// </summary>
	public override void InitialiazeAchievement()
	{
		if (Status == EventStatus.Reset && null != Effects)
		{
			for (int i = 0; i < Effects.Count; i++)
			{
				Effects[i].InitialiazeEffect();
			}
		}
	}

	/// <summary>
	/// Every effect executes first, and then the effects still InProgress are counted. Returns true
	/// while at least one remains. When none remain, including when Effects is null, it sets Ended
	/// and returns false.
	/// </summary>
	public override bool Execute()
	{
		int nbEffectsRemaining = 0;

		if (null != Effects)
		{
			for (int i = 0; i < Effects.Count; i++)
			{
				Effects[i].Execute(ElapsedTime);

				if (Effects[i].Status == AchievementEffect.EffectStatus.InProgress)
				{
					nbEffectsRemaining++;
				}
			}
		}

		// First turn, we want to compute event external by removing the already processed targets
		// Note that these targets just received the notification.
		if (ElapsedTime == 0)
		{
			OnEventActivation();
		}

		if (nbEffectsRemaining == 0)
		{
			Status = EventStatus.Ended;

			return false;
		}

		return true;
	}

	/// <summary>
	/// Effects are reset with the contexts only for an event that is running and has passed at
	/// least one turn end. Events in Reset or Ended, or still on their activation turn, are left
	/// alone.
	/// </summary>
	public override void Reset()
	{
		if (Status == EventStatus.InProgress && ElapsedTime > 0)
		{
			for (int i = 0; i < Effects.Count; i++)
			{
				Effects[i].Reset(ActivationContexts);
			}
		}
	}

	/// <summary>
	/// ElapsedTime drives effect timing and the first-turn notification in Execute.
	/// </summary>
	public override void EndTurnUpdate()
	{
		ElapsedTime++;
	}

	/// <summary>
	/// Routes base-type comparisons to the typed Equals. An argument that is not an event becomes
	/// null and compares false.
	/// </summary>
	public override bool Equals(AchievementDatatableElement other)
	{
		return this.Equals(other as AchievementDatatableElement_Event);
	}

	/// <summary>
	/// Saves runtime state as attributes. Effect state is omitted while Status is Reset. Each
	/// effect and each context is wrapped in its own element, so ReadInnerXml can walk them in
	/// order.
	/// </summary>
	public override void WriteXml(XmlWriter writer)
	{
		writer.WriteAttributeString("UID", UID.ToString());
		writer.WriteAttributeString("Name", Name);
		writer.WriteAttributeString("EmpireIndex", EmpireIndex.ToString());
		writer.WriteAttributeString("Status", Status.ToString());
		writer.WriteAttributeString("ElapsedTime", ElapsedTime.ToString());

		if (Status != EventStatus.Reset && null != Effects)
		{
			writer.WriteStartElement("AchievementEffects");
			for (int i = 0; i < Effects.Count; i++)
			{
				writer.WriteStartElement("Effect");
				Effects[i].WriteXml(writer);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		if (null != ActivationContexts)
		{
			writer.WriteStartElement("ActivationContexts");
			for (int i = 0; i < ActivationContexts.Count; i++)
			{
				writer.WriteStartElement("Context");
				WriteXmlContext(writer, ActivationContexts[i]);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}
	}

	/// <summary>
	/// Expects Effects to be populated already, because loaded data is applied to it by position
	/// and no effects are created here. A missing UID takes the current
	/// AchievementManager.NextAchievementUID, which then advances. EmpireIndex, Status and
	/// ElapsedTime must be present, or parsing throws.
	/// </summary>
	public override void ReadXml(XmlReader reader)
	{
		string uid = reader.GetAttribute("UID");
		if (false == string.IsNullOrEmpty(uid))
		{
			UID = int.Parse(uid);
		}
		else
		{
			UID = AchievementManager.NextAchievementUID++;
		}
		Name = reader.GetAttribute("Name");
		EmpireIndex = int.Parse(reader.GetAttribute("EmpireIndex"));
		Status = (EventStatus)Enum.Parse(typeof(EventStatus), reader.GetAttribute("Status"));
		ElapsedTime = int.Parse(reader.GetAttribute("ElapsedTime"));

		// When a Duration attribute is present, effects without a positive duration take it. Each
		// effect is then repaired against the owner and the elapsed time, and the element's
		// children are skipped, not read.
		string eventDuration = reader.GetAttribute("Duration");
		if (false == string.IsNullOrEmpty(eventDuration))
		{
			if (null != Effects)
			{
				for (int i = 0; i < Effects.Count; i++)
				{
					if (Effects[i].Duration <= 0)
					{
						Effects[i].Duration = int.Parse(eventDuration);
					}

					// repair target references
					Effects[i].Repair(this.Empire, this.ElapsedTime);
				}
			}
			reader.Skip();
		}
		else if (false == reader.IsEmptyElement)
		{
			reader.ReadStartElement();
			reader.MoveToContent();
			ReadInnerXml(reader);
			reader.ReadEndElement();
		}
		else
		{
			// Skip blank element
			reader.Skip();
		}
	}

	/// <summary>
	/// Hook called on the first Execute; EventOption overrides it so that no mail is sent.
	/// </summary>
	protected virtual void OnEventActivation()
	{
		ComputeEventExternalTargets();
	}

	/// <summary>
	/// Effect elements are matched to Effects by position: the first saved Effect fills Effects[0],
	/// the next fills Effects[1], and surplus elements are skipped. Both sections are optional, but
	/// they are read in the order AchievementEffects, then ActivationContexts.
	/// </summary>
	protected override void ReadInnerXml(XmlReader reader)
	{
		if (false == reader.IsEmptyElement)
		{
			if (reader.IsStartElement("AchievementEffects"))
			{
				reader.ReadStartElement("AchievementEffects");
				reader.MoveToContent();

				int i = 0;
				while (reader.NodeType == XmlNodeType.Element && reader.Name == "Effect")
				{
					if (i >= Effects.Count)
					{
						reader.ReadToNextSibling("Effect");
						continue;
					}
					Effects[i++].ReadXml(reader);

					reader.ReadToNextSibling("Effect");
				}
				reader.ReadEndElement();
			}
		}
		else
		{
			reader.Skip();
		}


		// A fresh ActivationContexts list replaces any existing one. Contexts that cannot be
		// resolved are added as null entries.
		if (false == reader.IsEmptyElement)
		{
			if (reader.IsStartElement("ActivationContexts"))
			{
				reader.ReadStartElement("ActivationContexts");

				ActivationContexts = new List<SimulationObjectWrapper>();

				reader.MoveToContent();
				while (reader.NodeType == XmlNodeType.Element && reader.Name == "Context")
				{
					SimulationObjectWrapper context = ReadXmlContext(reader);

					ActivationContexts.Add(context);

					// Read next context
					reader.ReadToNextSibling("Context");
				}

				reader.ReadEndElement();
			}
		}
		else
		{
			reader.Skip();
		}
	}




	#endregion

	#region Virtual Functions

	protected virtual void ApplyEffect()
	{
	}

	protected virtual void StopEffect()
	{
	}

	#endregion

	#region Private Functions

	/// <summary>
	/// Nothing is sent while the event has no owner, as with an EventOption after
	/// InitialiazeAchievement. The mail carries this event's UID as text.
	/// </summary>
	protected virtual void SendActivationNotificationToExternalTarget(Empire target)
	{
		if (EmpireIndex == -1)
		{
			return;
		}
		Mail mail = new Mail(EmpireIndex, target.Index,   "Event.ExternalEventSummary", UID.ToString());
		target.Player.PlayerController.Mailbox.Send(mail);
	}

	/// <summary>
	/// Writes only a type and an id, so loading has to find the same objects by index or ID. A
	/// fleet also records its owner's index, or -1 when it has no empire. Any other context type
	/// produces an empty Context element.
	/// </summary>
	private void WriteXmlContext(XmlWriter writer, SimulationObjectWrapper context)
	{
		// Check StarSystem
		if (context is StarSystem)
		{
			writer.WriteAttributeString("Type", ContextType_StarSystem);
			writer.WriteAttributeString("Id", ((StarSystem)context).Index.ToString());
		}
		// Check Fleet
		else if (context is Fleet)
		{
			Fleet fleet = context as Fleet;
			writer.WriteAttributeString("Type", ContextType_Fleet);
			if (fleet.Empire != null)
				writer.WriteAttributeString("Empire", fleet.Empire.Index.ToString());
			else
				// if it's a pirate fleet.
				writer.WriteAttributeString("Empire", "-1");
			writer.WriteAttributeString("Id", fleet.Index.ToString());
		}
		// Check Hero
		else if (context is Hero)
		{
			writer.WriteAttributeString("Type", ContextType_Hero);
			writer.WriteAttributeString("Id", ((Hero)context).ID.ToString());
		}
	}

	/// <summary>
	/// Looks the saved reference up in the current galaxy. Returns null for an unknown type or an
	/// index out of range, so a fleet saved with Empire -1 reads back as null. Heroes are searched
	/// in the owner's department, or in the unassigned pool when the event has no owner.
	/// </summary>
	private SimulationObjectWrapper ReadXmlContext(XmlReader reader)
	{
		string contextType = reader.GetAttribute("Type");
		SimulationObjectWrapper context = null;

		IGameService gameService = _Services.GetService<IGameService>();
		Diagnostics.Assert(gameService != null);

		// Check if it is a StarSystem.
		if (contextType == ContextType_StarSystem)
		{
			int planetId = int.Parse(reader.GetAttribute("Id"));

			if (0 <= planetId && planetId < gameService.Game.Galaxy.StarSystems.Length)
			{
				context = gameService.Game.Galaxy.StarSystems[planetId];
			}
		}
		// Check if it is a Fleet.
		else if (contextType == ContextType_Fleet)
		{
			int empireID = int.Parse(reader.GetAttribute("Empire"));
			if (0 <= empireID && empireID < gameService.Game.Galaxy.Empires.Length)
			{
				Empire empire = gameService.Game.Galaxy.Empires[empireID];

				int fleetID = int.Parse(reader.GetAttribute("Id"));
				if (0 <= fleetID && fleetID < empire.DepartmentOfDefense.Fleets.Count)
				{
					context = empire.DepartmentOfDefense.Fleets[fleetID];
				}
			}
		}
		// Check if it is an Hero
		else if (contextType == ContextType_Hero)
		{
			int heroId = int.Parse(reader.GetAttribute("Id"));

			Empire heroOwner = this.Empire;
			if (null != heroOwner)
			{
				context = heroOwner.DepartmentOfEducation.FindHeroByID(heroId);
			}
			else
			{
				// Search in the pool unassigned heroes.
				List<Hero> heroList = DepartmentOfEducation.Pool;
				for (int i = 0; i < heroList.Count; i++)
				{
					if (heroList[i].ID == heroId)
					{
						context = heroList[i];
						break;
					}
				}
			}
		}

		// Context not found or not readable.
		return context;
	}

	#endregion
}
