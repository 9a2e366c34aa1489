using System;
using System.Xml.Serialization;

/// <summary>
/// A modifier whose value is made of two operands, each a number or a property binding, joined by
/// BinaryOperationType; the result then modifies the target property by OperationType.
/// </summary>
[Serializable]
public class SimulationObjectPropertyBinaryModifierDescriptor : SimulationObjectPropertyModifierDescriptor
{
	[XmlAttribute]
	public SimulationObjectPropertyModifierDescriptor.OperationTypes BinaryOperationType { get; set; }

	[XmlAttribute]
	public string Left { get; set; }

	[XmlAttribute]
	public string Right { get; set; }
}
