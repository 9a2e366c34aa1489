using System;
using UnityEngine;

/// <summary>
/// Makes a simulation property of the property it marks: named after it unless PropertyName is
/// set, valued from it unless Value is set (NaN means unset).
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
public class DescriptorPropertyAttribute : Attribute
{
	#region Constructors
	public DescriptorPropertyAttribute()
	{
		this.Value = float.NaN;
		this.Range = new Range(float.MinValue, float.MaxValue);
		this.TooltipOperationType = SimulationObjectPropertyModifierDescriptor.OperationTypes.Unknown;
	}
	#endregion

	#region Properties
	public bool IsCompound { get; set; }

	public bool IsPermanent { get; set; }

	public string PropertyName { get; set; }

	public Range Range { get; set; }

	public SimulationObjectPropertyModifierDescriptor.OperationTypes TooltipOperationType { get; set; }

	public float Value { get; set; }
	#endregion
}
