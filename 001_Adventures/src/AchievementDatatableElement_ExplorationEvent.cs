using System;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;



/// <summary>
/// Exploration event tied to one star system: mail arguments carry both the event UID and the
/// system index, and equality uses the name plus that index.
/// </summary>
public class AchievementDatatableElement_ExplorationEvent : AchievementDatatableElement_InteractiveEvent, IEquatable<AchievementDatatableElement_ExplorationEvent>
{
   
    #region Constructors
		public AchievementDatatableElement_ExplorationEvent()
    {
        Category = "ExplorationEvent";
        RandomEventType = AchievementDatatableElement_RandomEvent.RandomEventTypes.ExplorationEvent;
        // EmpireIndex of -1 means no owning empire; external-target notifications are skipped
        // while it stays -1.
        EmpireIndex = -1;
    }
   #endregion
    #region Serialized fields

    #endregion
    #region xml serialisible elements

    /// <summary>
    /// Saved by hand as the "StarSystem" attribute in WriteXml, so the serializer must not emit it
    /// a second time.
    /// </summary>
    [XmlIgnore]
   	public  int StarSystemIndex  {
  		get;
        set;
  	}
    #endregion
    #region IEquatable<RandomEvent> interface

    /// <summary>
    /// Two exploration events with the same name but different star systems are distinct;
    /// EmpireIndex is not compared here.
    /// </summary>
    public new bool Equals(AchievementDatatableElement_ExplorationEvent other)
    {
        if (other == null)
            // We don't care about other's properties,  
            // If it's null, it can't be equal.
            return false;

        // If they're the same object, they must be equal.
        if (ReferenceEquals(this, other))
            return true;

        // If the Names and the starSystemIndex are the same we consider the events are the same
        return Name == other.Name &&
               StarSystemIndex == other.StarSystemIndex;
    }

    #endregion
    #region IAchievementElementDatatable interface

    /// <summary>
    /// Determines whether this instance is equal to another AchievementElementDatatable.
    /// </summary>
    /// <param name="other">The AchievementElementDatatable that will be compared to this instance.</param>
    public override bool Equals(AchievementDatatableElement other)
    {
        // A non-exploration element casts to null and so compares unequal.
        return Equals(other as AchievementDatatableElement_ExplorationEvent);
    }

    #endregion

    #region IAchievement interface

    #region InitialiazeAchievement

    public override void InitialiazeAchievement()
    {
        base.InitialiazeAchievement();
    }

    #endregion

    #region IXmlSerializable

    public override void ReadXml(XmlReader reader)
    {
        // Read before base.ReadXml because attributes must be taken while the reader is still on
        // the start element. int.Parse throws if the attribute is missing.
        StarSystemIndex = int.Parse(reader.GetAttribute("StarSystem"));
        base.ReadXml(reader);
    }

    public override void WriteXml(XmlWriter writer)
    {
        // Attributes must be written before the base class writes any child element, so this comes
        // first.
        writer.WriteAttributeString("StarSystem", StarSystemIndex.ToString());
        base.WriteXml(writer);
    }

    #endregion

    #endregion

    #region Protected methods

    /// <summary>
    /// Only empires with a player controller get mail; the argument is "UID;StarSystemIndex", for
    /// example "42;7".
    /// </summary>
    protected override void SendActivationNotificationToEmpire(Empire empire)
    {
        if (empire.Player != null && empire.Player.PlayerController != null)
        {

            string myarg = string.Format("{0};{1}", UID, StarSystemIndex);
            Mail mail = new Mail(empire.Index, empire.Index, "Event.ExplorationEvent", myarg);
            empire.Player.PlayerController.Mailbox.Send(mail);
        }
    }

    /// <summary>
    /// Targets without a player or player controller are skipped, as in the self-notification
    /// path.
    /// </summary>
    protected override void SendActivationNotificationToExternalTarget(Empire target)
    {
        if (EmpireIndex == -1 || target.Player == null || target.Player.PlayerController == null)
            return;

        string myarg = string.Format("{0};{1}", UID, StarSystemIndex);
        Mail mail = new Mail(EmpireIndex, target.Index, "Event.ExternalExplorationEventSummary", myarg);
        target.Player.PlayerController.Mailbox.Send(mail);
    }

    /// <summary>
    /// Same "UID;StarSystemIndex" argument as activation, under the summary mail key, sent once per
    /// target that has a player.
    /// </summary>
    protected override void SendSummaryNotification()
    {
        ISessionManagementService sessionManagementService = _Services.GetService<ISessionManagementService>();
        Diagnostics.Assert(null != sessionManagementService);

        for (int i = 0; i < Targets.Count; i++)
        {
            if (Targets[i].Player != null && Targets[i].Player.PlayerController != null)
            {
                string myarg = string.Format("{0};{1}", UID, StarSystemIndex);
                Mail mail = new Mail(Targets[i].Index, Targets[i].Index, "Event.ExplorationEventSummary", myarg);
                Targets[i].Player.PlayerController.Mailbox.Send(mail);
            }
        }
    }

    #endregion
}
