using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

/// <summary>
/// An effect of an event: it applies to the empires of its scope, every few turns for its duration,
/// and its descriptors stay on them until it ends. Subclasses add what else they do.
/// </summary>
[Serializable, XmlType("AchievementEffect")]
public class AchievementEffect : ICloneable
{
	#region Constructors

	public AchievementEffect()
	{
		this.Targets = new List<Empire>();
		this.Status = AchievementEffect.EffectStatus.Reset;
		this.Duration = 1;
	}

	#endregion

	#region Properties

	/// <summary>
	/// Turns the effect lasts.
	/// </summary>
	[XmlAttribute("Duration")]
	public int Duration { get; set; }

	/// <summary>
	/// 0 applies the effect once; otherwise it applies again every that many turns.
	/// </summary>
	[XmlAttribute("TurnsBetweenExecutions")]
	public int TurnsBetweenExecutions { get; set; }

	[XmlAttribute("Scope")]
	public AchievementEffect.EffectScope Scope { get; set; }

	[XmlIgnore]
	public string[] Descriptors { get; set; }

	[XmlAttribute("Descriptors")]
	public string XmlSerializableDescriptors
	{
		get
		{
			return (this.Descriptors != null) ? string.Join(",", this.Descriptors) : string.Empty;
		}

		set
		{
			this.Descriptors = string.IsNullOrEmpty(value) ? null : value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
		}
	}

	[XmlIgnore]
	public List<Empire> Targets { get; private set; }

	[XmlIgnore]
	public AchievementEffect.EffectStatus Status { get; protected set; }

	/// <summary>
	/// What triggered the event (a hero, a system...), for the effects that act on it.
	/// </summary>
	[XmlIgnore]
	public List<SimulationObjectWrapper> ActivationContexts { get; protected set; }

	#endregion

	#region Methods

	public virtual object Clone()
	{
		AchievementEffect clone = (AchievementEffect)this.MemberwiseClone();
		clone.Targets = new List<Empire>();
		clone.Status = AchievementEffect.EffectStatus.Reset;
		clone.ActivationContexts = null;
		return clone;
	}

	public virtual void InitialiazeEffect()
	{
		this.Status = AchievementEffect.EffectStatus.Reset;
		this.Targets.Clear();
	}

	public void InitActivationContext(List<SimulationObjectWrapper> activationContexts)
	{
		this.ActivationContexts = activationContexts;
	}

	/// <summary>
	/// Picks the targets in the scope of the event's empire; the effect then runs from the next
	/// Execute.
	/// </summary>
	public void ActivateEffect(Empire empire, List<SimulationObjectWrapper> activationContexts)
	{
		this.ActivationContexts = activationContexts;
		this.Targets.Clear();
		this.Targets.AddRange(this.ComputeTargets(empire));
		this.Status = AchievementEffect.EffectStatus.InProgress;
	}

	/// <summary>
	/// Applies the effect on its first turn and then every TurnsBetweenExecutions turns, and ends
	/// it once its duration is over.
	/// </summary>
	public void Execute(int elapsedTime)
	{
		if (this.Status != AchievementEffect.EffectStatus.InProgress)
		{
			return;
		}

		if (elapsedTime == 0 || (this.TurnsBetweenExecutions > 0 && elapsedTime % this.TurnsBetweenExecutions == 0))
		{
			for (int index = 0; index < this.Targets.Count; index++)
			{
				this.DoApplyEffect(this.Targets[index]);
			}
		}

		if (elapsedTime + 1 >= this.Duration)
		{
			this.Reset(this.ActivationContexts);
			this.Status = AchievementEffect.EffectStatus.Ended;
		}
	}

	/// <summary>
	/// Takes the effect's descriptors back from its targets.
	/// </summary>
	public virtual void Reset(List<SimulationObjectWrapper> activationContexts)
	{
		if (this.Descriptors == null)
		{
			return;
		}

		IDatatable<SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
		for (int index = 0; index < this.Targets.Count; index++)
		{
			for (int descriptorIndex = 0; descriptorIndex < this.Descriptors.Length; descriptorIndex++)
			{
				SimulationObjectDescriptor descriptor;
				if (descriptorDatatable.TryGetValue(this.Descriptors[descriptorIndex], out descriptor))
				{
					this.Targets[index].RemoveDescriptor(descriptor);
				}
			}

			this.Targets[index].RefreshProperties(false);
		}
	}

	/// <summary>
	/// Rebuilds the targets of an effect read from an older save, which did not keep them.
	/// </summary>
	public void Repair(Empire empire, int elapsedTime)
	{
		this.Targets.Clear();
		this.Targets.AddRange(this.ComputeTargets(empire));
		this.Status = (elapsedTime < this.Duration) ? AchievementEffect.EffectStatus.InProgress : AchievementEffect.EffectStatus.Ended;
	}

	/// <summary>
	/// Writes the effect's state as attributes of the current element.
	/// </summary>
	public virtual void WriteXml(XmlWriter writer)
	{
		writer.WriteAttributeString("Status", this.Status.ToString());
		writer.WriteAttributeString("Duration", this.Duration.ToString());
		string[] targets = new string[this.Targets.Count];
		for (int index = 0; index < targets.Length; index++)
		{
			targets[index] = this.Targets[index].Index.ToString();
		}

		writer.WriteAttributeString("Targets", string.Join(",", targets));
	}

	/// <summary>
	/// Reads the attributes that WriteXml wrote, staying on the element.
	/// </summary>
	public virtual void ReadXml(XmlReader reader)
	{
		string status = reader.GetAttribute("Status");
		if (!string.IsNullOrEmpty(status))
		{
			this.Status = (AchievementEffect.EffectStatus)Enum.Parse(typeof(AchievementEffect.EffectStatus), status);
		}

		string duration = reader.GetAttribute("Duration");
		if (!string.IsNullOrEmpty(duration))
		{
			this.Duration = int.Parse(duration);
		}

		this.Targets.Clear();
		string targets = reader.GetAttribute("Targets");
		if (!string.IsNullOrEmpty(targets))
		{
			Empire[] empires = _Services.GetService<IGameService>().Game.Galaxy.Empires;
			foreach (string target in targets.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				this.Targets.Add(empires[int.Parse(target)]);
			}
		}
	}

	public virtual string BuildEffectDescription()
	{
		return string.Empty;
	}

	public virtual string BuildEffectDurationDescription()
	{
		string description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectDurationFormat");
		return description.Replace("$Value", this.Duration.ToString());
	}

	public string BuildEffectFrequencyDescription()
	{
		if (this.TurnsBetweenExecutions <= 0)
		{
			return string.Empty;
		}

		string description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectFrequencyFormat");
		return description.Replace("$Value", this.TurnsBetweenExecutions.ToString());
	}

	public string BuildEffectScopeDescription()
	{
		return AGEcontrol.Localiser.LocalizeString("%AchievementEffectScope" + this.Scope.ToString());
	}

	/// <summary>
	/// Gives the effect's descriptors to the target.
	/// </summary>
	protected virtual void DoApplyEffect(Empire target)
	{
		if (this.Descriptors == null || target.IsEliminated)
		{
			return;
		}

		IDatatable<SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
		for (int index = 0; index < this.Descriptors.Length; index++)
		{
			SimulationObjectDescriptor descriptor;
			if (descriptorDatatable.TryGetValue(this.Descriptors[index], out descriptor))
			{
				target.SwapDescriptor(descriptor, false);
			}
			else
			{
				Diagnostics.LogWarning("[AchievementEffect] DoApplyEffect: unknown descriptor '" + this.Descriptors[index] + "'.");
			}
		}

		target.RefreshProperties(false);
	}

	private List<Empire> ComputeTargets(Empire empire)
	{
		List<Empire> targets = new List<Empire>();
		Empire[] empires = _Services.GetService<IGameService>().Game.Galaxy.Empires;
		switch (this.Scope)
		{
			case AchievementEffect.EffectScope.Self:
				targets.Add(empire);
				break;
			case AchievementEffect.EffectScope.All:
				targets.AddRange(Array.FindAll(empires, other => !other.IsEliminated));
				break;
			case AchievementEffect.EffectScope.Others:
				targets.AddRange(Array.FindAll(empires, other => other != empire && !other.IsEliminated));
				break;
		}

		return targets;
	}

	#endregion

	#region Nested types

	public enum EffectStatus
	{
		Reset,
		InProgress,
		Ended,
	}

	public enum EffectScope
	{
		Self,
		All,
		Others,
	}

	#endregion
}
