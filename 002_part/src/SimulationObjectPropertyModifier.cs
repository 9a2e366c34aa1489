/*
 * Applies one modifier step to a running value held in a SimulationObjectContext. All settings
 * (priority, operation, flags, operand text) are read live from the descriptor reached through the
 * provider. The constructor evaluates the descriptor's Value text once into either a float
 * constant or a bound SimulationObjectProperty, and GetValue reads that result again on every
 * Process call. CompareTo gives a total order by priority, operation type and descriptor UID, so
 * sorting modifiers yields a fixed processing order. Process then changes the context's
 * CurrentValue and PercentBaseValue and records this step's share in IntermediateResult.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Each instance is created through a descriptor's CreatePropertyModifier and is evaluated against
/// a context by Process.
/// </summary>
[Serializable]
public class SimulationObjectPropertyModifier : IComparable<SimulationObjectPropertyModifier>
{
    public SimulationObjectPropertyModifier(SimulationObject owner, SimulationObjectPropertyModifierProvider provider)
    {
        BindedProperties = new List<SimulationObjectProperty>();
        PropertyModifierProvider = provider;
        Owner = owner;

        // With no provider, Value stays null, and GetValueFromObject turns null into 0.
        if (provider != null)
        {
            Value = Eval(provider.PropertyModifierDescriptor.Value);
        }
    }

    public SimulationObjectPropertyModifierProvider PropertyModifierProvider { get; private set; }

    public SimulationObjectPropertyModifierDescriptor PropertyModifierDescriptor
    {
        get
        {
            return PropertyModifierProvider.PropertyModifierDescriptor;
        }
    }

    public List<SimulationObjectProperty> BindedProperties { get; private set; }

    public bool TooltipVisibility
    {
        get
        {
            return PropertyModifierProvider.PropertyModifierDescriptor.TooltipVisibility;
        }
    }

    public bool BindOnSource
    {
        get
        {
            return PropertyModifierProvider.PropertyModifierDescriptor.BindOnSource;
        }
    }

    public SimulationObject Source
    {
        get
        {
            return PropertyModifierProvider.Source;
        }
    }

    public SimulationObject Owner { get; set; }

    public SimulationObjectDescriptor DescriptorSource
    {
        get
        {
            return PropertyModifierProvider.DescriptorSource;
        }
    }

    /// <summary>
    /// Process sets LastComputedValue to the operand used and IntermediateResult to the amount this
    /// step added to the running value.
    /// </summary>
    public float LastComputedValue { get; set; }
    public float IntermediateResult { get; private set; }

    /// <summary>
    /// This getter and the ones around it go through the provider each time, so later changes to
    /// the descriptor apply without rebuilding the modifier.
    /// </summary>
    public float Priority 
    { 
        get 
        {
            return PropertyModifierProvider.PropertyModifierDescriptor.Priority;
        }
    }

    protected uint Flags
    { 
        get
        {
            return PropertyModifierProvider.PropertyModifierDescriptor.Flags;
        }
    }

    protected object Value { get; private set; }

    protected SimulationObjectPropertyModifierDescriptor.OperationTypes OperationType
    {
        get
        {
            return PropertyModifierProvider.PropertyModifierDescriptor.OperationType;
        }
    }

    /// <summary>
    /// Orders by Priority first, then by OperationType, then by descriptor UID.
    /// </summary>
    public int CompareTo(SimulationObjectPropertyModifier other)
    {
        if (other == null)
        {
            // A null other sorts before any modifier.
            return 1;
        }

        int comparison = Priority.CompareTo(other.Priority);

        if (comparison == 0)
        {
            // The numeric enum order applies: at equal priority, Addition (0) comes before
            // Soustraction, Multiplication, Division and Percent (4).
            comparison = OperationType.CompareTo(other.OperationType);

            if (comparison == 0)
            {
                // UIDs come from descriptor construction order, so the earlier-created descriptor
                // wins a remaining tie.
                comparison = PropertyModifierProvider.PropertyModifierDescriptor.UID.CompareTo(other.PropertyModifierProvider.PropertyModifierDescriptor.UID);
            }
        }

        return comparison;
    }

    /// <summary>
    /// Drops the owner and binding list references. BindedProperties is null afterwards.
    /// </summary>
    public void Dispose()
    {
        BindedProperties = null;
        Owner = null;
    }

    /// <summary>
    /// Return true if the flag is set
    /// </summary>
	public bool HasFlag (SimulationObjectPropertyModifierDescriptor.SimulationObjectPropertyModifierDescriptorFlags flag)
    {
        // For a flag value made of several bits, every one of those bits must be present in the
        // descriptor's Flags.
        return (Flags & (uint)flag) == (uint)flag;
    }

    /// <summary>
    /// Apply this modifier's operation to the context value
    /// </summary>
    public virtual void Process(SimulationObjectContext context)
    {
        if (context == null)
        {
            return;
        }

        float finalModifierValue = 0f;
        float currentPropertyModifierValue = GetValue();
        // The operand is recorded before the positivity check, so it is kept even when the step is
        // skipped.
        LastComputedValue = currentPropertyModifierValue;        

        // When the descriptor demands a positive value and the running value is negative, the
        // context is left unchanged and the step counts as 0.
        if (PropertyModifierDescriptor.ValueMustBePositive && context.CurrentValue < 0)
        {
            IntermediateResult = 0f;
            return;
        }

        // Unknown has no case, so the context and IntermediateResult stay as they were.
        switch (OperationType)
        {
            case SimulationObjectPropertyModifierDescriptor.OperationTypes.Addition:
                // Example: CurrentValue 10 plus operand 5 gives 15, which becomes both the running
                // value and the new percent base; IntermediateResult is 5.
                finalModifierValue = context.CurrentValue + currentPropertyModifierValue;
                context.PercentBaseValue = finalModifierValue;
                context.CurrentValue = finalModifierValue;
                IntermediateResult = currentPropertyModifierValue;
                break;

            case SimulationObjectPropertyModifierDescriptor.OperationTypes.Soustraction:
                finalModifierValue = context.CurrentValue - currentPropertyModifierValue;
                context.PercentBaseValue = finalModifierValue;
                context.CurrentValue = finalModifierValue;
                IntermediateResult = currentPropertyModifierValue;
                break;

            case SimulationObjectPropertyModifierDescriptor.OperationTypes.Multiplication:
                // Example: 15 × 2 = 30, so IntermediateResult is 30 − 15 = 15, and the percent
                // base moves to 30.
                finalModifierValue = context.CurrentValue * currentPropertyModifierValue;
                IntermediateResult = finalModifierValue - context.CurrentValue;
                context.PercentBaseValue = finalModifierValue;
                context.CurrentValue = finalModifierValue;
                break;

            case SimulationObjectPropertyModifierDescriptor.OperationTypes.Division:
                // A zero divisor changes nothing, and IntermediateResult keeps its value from the
                // previous call.
                if (currentPropertyModifierValue != 0f)
                {
                    finalModifierValue = context.CurrentValue / currentPropertyModifierValue;
                    IntermediateResult = finalModifierValue - context.CurrentValue;
                    context.PercentBaseValue = finalModifierValue;
                    context.CurrentValue = finalModifierValue;
                }
                break;

            case SimulationObjectPropertyModifierDescriptor.OperationTypes.Percent:
                // Percent scales the base left by the last non-percent step and does not update
                // it. For example, with base 30, two steps of 0.1 each add 3, for 36, rather than
                // compounding to 36.3.
                finalModifierValue = context.PercentBaseValue * currentPropertyModifierValue;
                context.CurrentValue += finalModifierValue;
                IntermediateResult = finalModifierValue;
                break;
        }
    }

    /// <summary>
    /// Turns operand text into a bound property, a boxed float, or the leftover string. The
    /// trimmed, non-empty text is tried as a "$(Name)" binding first, then as a number.
    /// </summary>
    protected virtual object Eval(string binding)
    {
        if (!string.IsNullOrEmpty(binding))
        {
            binding = binding.Trim();

            if (binding.StartsWith("$"))
            {
                // For "$(Food)", ")" is found at index 6, so Substring(2, 4) yields "Food".
                // Without a ")", the end is taken as the last index.
                int endindex = binding.IndexOf(")", 2);

                if (endindex == -1)
                {
                    endindex = binding.Length - 1;
                }

                binding = binding.Substring(2, endindex - 2);
                SimulationObject property = Source;

                // BindOnSource selects the provider's Source; otherwise the lookup uses the
                // modifier's Owner.
                if (!BindOnSource)
                {
                    property = Owner;
                }

                foreach (SimulationObjectProperty prop in property.Properties)
                {
                    if (prop.Name == binding)
                    {
                        // The property object itself is returned, not its value, so
                        // GetValueFromObject reads its current Value on every Process.
                        BindedProperties.Add(prop);

                        return prop;
                    }
                }
            }

            float number = 0.0f;
            // Accepts invariant-culture numbers such as "0.25" or "1,000".
            if (float.TryParse(binding, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out number))
            {
                return number;
            }
        }

        // Null, empty, unmatched names and non-numeric text come back as a string, which
        // GetValueFromObject maps to 0.
        return binding;
    }

    protected virtual float GetValue()
    {
        return GetValueFromObject(Value);
    }

    /// <summary>
    /// A bound property yields its current Value and a float yields itself; anything else, null
    /// included, gives 0.
    /// </summary>
    protected virtual float GetValueFromObject(object value)
    {
        if (value is SimulationObjectProperty)
        {
            return (value as SimulationObjectProperty).Value;
        }
        else if (value is float)
        {
            return (float)value;
        }

        return 0f;
    }
}
