/*
 * Links a modifier descriptor to the SimulationObject and SimulationObjectDescriptor it comes
 * from, plus an index. Modifiers read their source object, descriptor and settings through this
 * link.
 */
using System;

[Serializable]
public class SimulationObjectPropertyModifierProvider
{
    public SimulationObjectPropertyModifierProvider(int index, SimulationObject source, SimulationObjectPropertyModifierDescriptor propertyModifierDescriptor, SimulationObjectDescriptor descriptorSource)
    {
        Index = index;
        Source = source;
        PropertyModifierDescriptor = propertyModifierDescriptor;
        DescriptorSource = descriptorSource;
    }

    public int Index { get; set; }
    public SimulationObjectPropertyModifierDescriptor PropertyModifierDescriptor { get; set; }
    public SimulationObjectDescriptor DescriptorSource { get; set; }
    /// <summary>
    /// Forwards to the descriptor on every read, so it follows any later change to the descriptor's
    /// Path.
    /// </summary>
    public SimulationObjectPropertyPath Path
    {
        get
        {
            return PropertyModifierDescriptor.Path;
        }
    }
    public SimulationObject Source { get; set; }
}
