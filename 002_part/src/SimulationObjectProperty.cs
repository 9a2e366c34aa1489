using System;
using System.Collections.Generic;

/// <summary>
/// The runtime value of one property of a SimulationObject, created from its descriptor. BaseValue
/// is where each computation starts; Value is the result after the modifiers, kept within
/// MinValue..MaxValue. Bindings lists the properties whose modifiers read this one, so they are
/// computed after it.
/// </summary>
[Serializable]
public class SimulationObjectProperty : IDisposable
{
	#region Fields

	private float baseValue;
	private float value;

	#endregion

	#region Constructors

	public SimulationObjectProperty(SimulationObjectPropertyDescriptor descriptor)
	{
		this.PropertyModifiers = new List<SimulationObjectPropertyModifier>();
		this.Bindings = new List<SimulationObjectProperty>();
		this.Name = descriptor.Name;
		this.Flags = descriptor.Flags;
		this.MinValue = descriptor.MinValue;
		this.MaxValue = descriptor.MaxValue;
		this.TooltipOperationType = descriptor.TooltipOperationType;
		this.baseValue = descriptor.Value;
		this.Value = descriptor.Value;
	}

	#endregion

	#region Properties

	public StaticString Name { get; private set; }

	public SimulationObjectPropertyDescriptor.SimulationObjectPropertyBitField Flags { get; private set; }

	public float MinValue { get; private set; }

	public float MaxValue { get; private set; }

	public SimulationObjectPropertyModifierDescriptor.OperationTypes TooltipOperationType { get; private set; }

	public List<SimulationObjectPropertyModifier> PropertyModifiers { get; private set; }

	public List<SimulationObjectProperty> Bindings { get; private set; }

	/// <summary>
	/// Changing the base value marks the property Modified, so that it is saved.
	/// </summary>
	public float BaseValue
	{
		get
		{
			return this.baseValue;
		}

		set
		{
			if (this.baseValue != value)
			{
				this.baseValue = value;
				this.Flags |= SimulationObjectPropertyDescriptor.SimulationObjectPropertyBitField.Modified;
			}
		}
	}

	public float Value
	{
		get
		{
			return this.value;
		}

		set
		{
			this.value = Math.Min(this.MaxValue, Math.Max(this.MinValue, value));
		}
	}

	#endregion

	#region Methods

	public bool HasAllFlags(SimulationObjectPropertyDescriptor.SimulationObjectPropertyBitField flags)
	{
		return (this.Flags & flags) == flags;
	}

	public bool HasAnyFlag(SimulationObjectPropertyDescriptor.SimulationObjectPropertyBitField flags)
	{
		return (this.Flags & flags) != 0;
	}

	public void Dispose()
	{
		if (this.PropertyModifiers != null)
		{
			for (int index = 0; index < this.PropertyModifiers.Count; index++)
			{
				this.PropertyModifiers[index].Dispose();
			}

			this.PropertyModifiers.Clear();
		}

		if (this.Bindings != null)
		{
			this.Bindings.Clear();
		}
	}

	#endregion
}
