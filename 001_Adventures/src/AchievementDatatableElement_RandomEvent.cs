/*
 * Base for random events. It adds an event type, a start turn and a random weight. CheckConditions
 * passes when BeginAtTurn is negative or equals the current turn. ReadXml and WriteXml handle
 * BeginAtTurn by hand before delegating to the base. Activation and end-of-event mails go to the
 * empire at EmpireIndex.
 */
using System;
using UnityEngine;
using System.Xml;
using System.Xml.Serialization;

public class AchievementDatatableElement_RandomEvent : AchievementDatatableElement_Event, IEquatable<AchievementDatatableElement_RandomEvent>
{
   #region Embedded Enums
    public enum RandomEventTypes
    {
        GlobalEvent,
        PositiveFactionEvent,
        NegativeFactionEvent,
        GalaxyFxEvent,
        ExplorationEvent
    }
 #endregion
    #region Constructors
        public AchievementDatatableElement_RandomEvent()
            : base()
        {
            Category = "RandomEvent";
        }
   #endregion

    #region Xmlserialisable fields

        [XmlIgnore]
        public RandomEventTypes RandomEventType { get; protected set; }
        /// <summary>
        /// Has no XmlAttribute marking; ReadXml and WriteXml move it by hand under the name
        /// BeginAtTurn. A negative value means any turn.
        /// </summary>
        public int BeginAtTurn { get; set; }

	/// <summary>
	/// Enum.Parse is case-sensitive and throws on an unknown name, so the attribute must match a
	/// RandomEventTypes member exactly.
	/// </summary>
	[XmlAttribute("RandomEventType")]
    public string XmlSerializableRandomEventType
    {
       get
       {
          return RandomEventType.ToString();
       }
        set
       {
        RandomEventType = (RandomEventTypes)Enum.Parse(typeof(RandomEventTypes), value);
       }
    }
        [XmlAttribute("RandWeight")]
        public int RandWeight { get; set; }

    #endregion
    #region IEquatable<RandomEvent> interface

    /// <summary>
    /// The same named event held by two different empires compares unequal.
    /// </summary>
    public bool Equals(AchievementDatatableElement_RandomEvent other)
    {
        if (other == null)
            // We don't care about other's properties,  
            // If it's null, it can't be equal.
            return false;

        // If they're the same object, they must be equal.
        if (ReferenceEquals(this, other))
            return true;

        // If the Names and the empireIndex are the same we consider the events are the same
        return Name == other.Name &&
                EmpireIndex == other.EmpireIndex;
    }

    #endregion

    #region IAchievementElementDatatable interface

    /// <summary>
    /// Determines whether this instance is equal to another AchievementElementDatatable.
    /// </summary>
    /// <param name="other">The AchievementElementDatatable that will be compared to this instance.</param>
    public override bool Equals(AchievementDatatableElement other)
    {
        return Equals(other as AchievementDatatableElement_RandomEvent);
    }

    #endregion
    #region IAchievement interface

    public override bool CheckConditions()
    {
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(gameService != null);
        // For example, BeginAtTurn -1 passes on every turn, and BeginAtTurn 12 passes only while
        // Turn is 12.
        if (BeginAtTurn < 0 || gameService.GameInfo.Turn == BeginAtTurn)
            return true;
        return false;
    }
    #region IXmlSerializable
    public override void ReadXml(System.Xml.XmlReader reader)
    {
        // int.Parse throws if the attribute is missing or not a number. The attribute is read
        // before base.ReadXml is called.
        BeginAtTurn = int.Parse(reader.GetAttribute("BeginAtTurn"));
        base.ReadXml(reader);
    }

    /// <summary>
    /// Written before base.WriteXml, because XmlWriter accepts attributes only before any child
    /// content of the element.
    /// </summary>
    public override void WriteXml(System.Xml.XmlWriter writer)
    {
        writer.WriteAttributeString("BeginAtTurn", BeginAtTurn.ToString());
        base.WriteXml(writer);
    }

   #endregion

	#region ActivateRandomEvent

    public override void ActivateAchievement()
    {
        base.ActivateAchievement();
    }

    #endregion

    #region Execute

        public override bool Execute()
        {
            bool status = base.Execute();
            return status;
        }
    
    #endregion
    #region ProcessEvent
    
    #region SendNotification

    public override void SendActivationNotification()
    {
        IGameService gameService = _Services.GetService<IGameService>();
        // EmpireIndex is used directly as an index into the galaxy's empire list, so it must be
        // valid when this runs.
        Empire empire = gameService.Game.Galaxy.Empires[EmpireIndex];
        Diagnostics.Assert(empire != null);
     
        Mail mail = new Mail(empire.Index, empire.Index, "Event.RandomEvent", UID.ToString());
        empire.Player.PlayerController.Mailbox.Send(mail);
        
    }

    #endregion
    #endregion
    #endregion
    #region Protected methods

    // Just for override
    protected override void ApplyEffect()
    {}

    // Just for override
    protected override void StopEffect()
    {}

    // Send a mail to the empire that an event is finished
    protected virtual void SendDeactivationNotification()
    {
        IGameService gameService = _Services.GetService<IGameService>();
        Empire empire = gameService.Game.Galaxy.Empires[EmpireIndex];
        Diagnostics.Assert(empire != null);
     
        // Sender and recipient are the same empire, and the body is the event UID as text.
        Mail mail = new Mail(empire.Index, empire.Index, "Event.EventFinished", UID.ToString());
        empire.Player.PlayerController.Mailbox.Send(mail);
    }

    #endregion
}
