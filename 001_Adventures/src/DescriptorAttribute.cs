using System;

/// <summary>
/// On a class, names the simulation descriptor that its objects carry; on a property, makes a
/// descriptor of the given type (the property's name by default) from each value the property holds.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = true)]
public class DescriptorAttribute : Attribute
{
	public string DescriptorName { get; set; }

	public string DescriptorType { get; set; }
}
