/*
 * A selectable option of an interactive event, typed from XML as Good, Evil or Neutral. It reuses
 * the event lifecycle, but it clears its owner at initialization and parks itself in Pending after
 * activation. It sends no external-target mails on its first Execute.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

public class AchievementDatatableElement_EventOption : AchievementDatatableElement_Event, IEquatable<AchievementDatatableElement_EventOption>
{
	// constructors
	public AchievementDatatableElement_EventOption()
	{
		Category = "InteractiveEventOption";
	}
	
    public enum OptionType
    {
        Undefined = 0,

        Good,
        Evil,
        Neutral,
    }

    [XmlIgnore]
    public OptionType Type
    {
        get;
        private set;
    }

    /// <summary>
    /// An unrecognized Type attribute is logged and stored as Undefined, and the load does not
    /// fail.
    /// </summary>
    [XmlAttribute("Type")]
    public String XmlSerializableType
    {
        get
        {
            return Type.ToString();
        }
        set
        {
            try
            {
                Type = (OptionType)Enum.Parse(typeof(OptionType), value);
            }
            catch
            {
                Type = OptionType.Undefined;
                Diagnostics.LogError("[InteractiveEventOption] Incorrect Type");
            }
        }
    }

	/// <summary>
	/// Options compare by Name only and ignore EmpireIndex.
	/// </summary>
	public bool Equals(AchievementDatatableElement_EventOption other)
	{
		if (other == null)
			return false;

		return (this == other || this.Name == other.Name);
	}

	public void Awake()
	{
		Status = EventStatus.InProgress;
	}

	// methods
	public override bool Equals(AchievementDatatableElement other)
	{
		return this.Equals(other as AchievementDatatableElement_EventOption);
	}

	public override void InitialiazeAchievement()
	{
		base.InitialiazeAchievement();
		// With EmpireIndex at -1, Empire resolves to null, so activation notifications are not
		// sent.
		EmpireIndex = -1;
	}

	public override void ActivateAchievement()
	{
		base.ActivateAchievement();

		// Replaces the InProgress status that the base set once the effects had started.
		Status = EventStatus.Pending;
	}

	protected override void OnEventActivation()
	{
	}
}
