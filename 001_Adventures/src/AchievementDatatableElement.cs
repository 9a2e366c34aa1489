/*
 * Describes one achievement entry loaded from XML: a list of conditions plus semicolon-separated
 * tags. Its progress is the average progress of the conditions that are not excluded from
 * progression. CheckCondition requires every condition to pass at the chosen trigger level. The
 * remaining virtual methods are empty or constant defaults, which event subclasses override to
 * drive activation, per-turn execution, saving and loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

public class AchievementDatatableElement : BaseElement, ICloneable, IEquatable<AchievementDatatableElement>
{
    #region Constructor

    public AchievementDatatableElement()
    {
		Category = "Unknown";
	}

    #endregion

    #region Constants

    public static string Tag_WithPiratesOnly = "Pirates";
	public static string Tag_ExcludeFromRandomGeneration = "NotRandom";
    #endregion

    #region Serializable members

    /// <summary>
    /// The XML element name picks the concrete Condition subclass that is created for each entry.
    /// </summary>
    [XmlElement(Type = typeof(EmpireSimCondition), ElementName = "EmpireSimCondition")]
    [XmlElement(Type = typeof(CustomCondition), ElementName = "CustomCondition")]
    public List<Condition> Conditions { get; set; }
    #endregion

    #region Non-Serializable members
    [XmlIgnore] public Tags Tags { get; private set; }

	#endregion

	#region Serializable members

	[XmlIgnore]
	public bool ActivationPending
	{
		get;
		set;
	}


	[XmlIgnore]
	public int UID
	{
		get;
		set;
	}

	/// <summary>
	/// Bridges Tags to XML: the setter splits the text on ';' into a new Tags, and the getter
	/// writes it back through Tags.ToString.
	/// </summary>
	[XmlElement("Tags")]
	public string XmlSerializableTags
	{
		get
		{
			return Tags.ToString();
		}
		set
		{
			Tags = new Tags(value, ';');
		}
	}
	#endregion
	#region Public Methods

	/// <summary>
	/// Returns false when no tag text was ever deserialized, because Tags stays null until
	/// XmlSerializableTags is set.
	/// </summary>
	public bool HasTag(string tag)
	{
		if (null != Tags)
			return Tags.Contains(tag);

		return false;
	}

	/// <summary>
	/// Averages over included conditions only. With three included conditions scoring 1, 0.5 and 0,
	/// the result is 1.5 / 3 = 0.5, clamped to 0..1. Excluded conditions are logged and skipped,
	/// and the assert expects at least one included condition.
	/// </summary>
	public float GetProgression(Empire empire)
	{
		float result = 0f;

		int conditionCount = this.Conditions.FindAll(delegate(Condition c)
		{
			return c.ExcludeFromProgression == false;
		}).Count;
		Diagnostics.Assert(0 != conditionCount);

        for (int i = 0; i < this.Conditions.Count; i++)
        {
			if (this.Conditions[i].ExcludeFromProgression == false)
			{
                result += this.Conditions[i].GetProgression(empire);
			}
			else
			{
				Diagnostics.LogWarning("Ignoring condition " + this.Conditions[i].Name);
			}
        }

		Diagnostics.Log("Progression=" + Mathf.Clamp01((float)result / (float)conditionCount));
		return Mathf.Clamp01((float)result / (float)conditionCount);
	}

	[Obsolete("Signature evolved. Use CheckCondition(Empire, Condition.CheckTriggerType)' Instead.")]
	public bool CheckCondition(Empire empire, bool checkDiplayTrigger)
	{
		return CheckCondition(empire, checkDiplayTrigger ? Condition.CheckTriggerType.Display : Condition.CheckTriggerType.None);
	}

	/// <summary>
	/// The &amp;= operator does not short-circuit, so every condition is still evaluated after one
	/// fails. An empty Conditions list yields true.
	/// </summary>
	public bool CheckCondition(Empire empire, Condition.CheckTriggerType checkTriggerType)
	{
        bool AND_Result = true;
        for (int i = 0; i < this.Conditions.Count; i++)
        {
			AND_Result &= this.Conditions[i].CheckCondition(empire, checkTriggerType);
        }

        return AND_Result;
	}

	
	/// <summary>
	/// MemberwiseClone is shallow, so the copy shares the Conditions list and Tags with the
	/// original.
	/// </summary>
	public virtual object Clone()
	{
		return this.MemberwiseClone();
	}

	public virtual void ActivateAchievement() { }

	public virtual void SendActivationNotification() { }

	public virtual void InitialiazeAchievement() { }

	public virtual bool CheckConditions()
	{
		return true;
	}

    public virtual bool Execute() { return true; }

	public virtual void Reset() { }

    public virtual void EndTurnUpdate() {}

	public virtual bool Equals(AchievementDatatableElement other)
	{
		return (this == other || (null != other && this.Name == other.Name));
	}

	public virtual void WriteXml(XmlWriter writer)
	{
	}

	public virtual void ReadXml(XmlReader reader)
	{
	}

	
	protected virtual void ReadInnerXml(XmlReader reader)
	{
	}
	#endregion
}
