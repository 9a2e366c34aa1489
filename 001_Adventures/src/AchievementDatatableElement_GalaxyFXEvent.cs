using System;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
/// <summary>
/// Represent galaxy events like big adaptations of the celestial body (star, planet , nebula...) that are not linked to the galaxy generator.
/// These events can either be temporary, in which case we need to be informed of their beginning and ending times, or permanent (like a reusable
/// seed for example. The present class abstracts the kind of event.
/// </summary>
public class AchievementDatatableElement_GalaxyFXEvent : AchievementDatatableElement_RandomEvent, IEquatable<AchievementDatatableElement_GalaxyFXEvent>
{
   #region Embedded Enums
    /// <summary>
    /// PermanentEvent has no end; TemporaryEvent has a begin and end.
    /// </summary>
    public enum GalaxyFXEventTypes
    {
            PermanentEvent ,
            TemporaryEvent 
    }
 #endregion
    #region Constructors
    public AchievementDatatableElement_GalaxyFXEvent()
        : base()
    {
            Category = "GalaxyFXEvent";
    }
   #endregion
    #region Serialized fields

    #endregion
	#region Xml serialisable fields

        /// <summary>
        /// The enum itself is skipped by the serializer and stored through the string attribute
        /// below.
        /// </summary>
        [XmlIgnore]
        public GalaxyFXEventTypes GalaxyFXEventType { get; private set; }

        [XmlAttribute("GalaxyFXEventType")]
        public string XmlSerializableGalaxyFXEventType
        {
            get
            {
                return GalaxyFXEventType.ToString();
            }

            set
            {
                  // Enum.Parse is case-sensitive here and throws on an unknown name.
                  GalaxyFXEventType = (GalaxyFXEventTypes)Enum.Parse(typeof(GalaxyFXEventTypes), value);
            }
        }
	#endregion
    #region IEquatable<GalaxyFXEvent> interface

    /// <summary>
    /// Only the name is compared, so one GalaxyFX event per name counts as unique regardless of
    /// empire.
    /// </summary>
    public new bool Equals(AchievementDatatableElement_GalaxyFXEvent other)
    {
        if (other == null)
            // We don't care about other's properties,  
            // If it's null, it can't be equal.
            return false;

        // If they're the same object, they must be equal.
        if (ReferenceEquals(this, other))
            return true;

        // If the Names are the same we consider the events are the same
        return Name == other.Name;
    }

    #endregion
    #region IAchievementElementDatatable interface

    /// <summary>
    /// Determines whether this instance is equal to another AchievementElementDatatable.
    /// </summary>
    /// <param name="other">The AchievementElementDatatable that will be compared to this instance.</param>
    public override bool Equals(AchievementDatatableElement other)
    {
        return Equals(other as AchievementDatatableElement_GalaxyFXEvent);
    }

 #endregion

    #region IAchievement interface
    /// <summary>
    /// Galaxy FX events send no mail; this overrides the base version, which would mail
    /// EmpireIndex.
    /// </summary>
    public override void SendActivationNotification()
    {
        // Nothing to do for now.
    }

    /// <summary>
    /// Overridden to a no-op so the base "Event.EventFinished" mail is not sent.
    /// </summary>
    protected override void SendDeactivationNotification()
    {
       // Nothing to do for now.
    }
    #endregion
}
