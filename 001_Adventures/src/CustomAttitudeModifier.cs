/*
 * Drives a diplomatic attitude modifier through an ordered list of steps taken from a
 * CustomAttitudeModifierDatatableElement, each with a start value, an end value and a minimum
 * duration. ComputeFinalTrend sets the per-turn trend from the current step. EndTurn counts the
 * turns spent in that step, pins the value once the step's end value is reached, and moves to the
 * next step once the minimum duration has passed. IsTerminate reports true once the index has
 * passed the last step. Only the step index and the turn count are saved; the steps are looked up
 * again from the datatable by Type on load.
 */
using Cyrotor;
using System;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
public class CustomAttitudeModifier : AttitudeModifier
{
    /// <summary>
    /// This constructor is used before ReadXml restores the state, so the steps array stays null
    /// until then, and ComputeFinalTrend and IsTerminate treat the modifier as finished.
    /// </summary>
    public CustomAttitudeModifier(Empire empire) : base(empire)
    {
        this.currentStepId = 0;
        this.currentStepDuration = 0;
    }
    public CustomAttitudeModifier(Empire empire, CustomAttitudeModifierDatatableElement modifier, int index) : base(empire, modifier, index, 0f)
    {
        Diagnostics.Assert(modifier != null);
        CustomAttitudeModifierDatatableElement customAttitudeModifierDatatableElement = modifier as CustomAttitudeModifierDatatableElement;
        if (customAttitudeModifierDatatableElement == null)
        {
            Diagnostics.LogError("[CustomAttitudeModifier] CustomAttitudeModifier : modifier is not a custom modifier " + modifier.Name);
        }
        this.modifierSteps = customAttitudeModifierDatatableElement.ModifierSteps;
        this.currentStepId = 0;
        this.currentStepDuration = 0;
        // With an empty steps array the value keeps what the base constructor set, and the
        // modifier counts as terminated at once.
        if (this.modifierSteps.Length > 0)
        {
            this.Value = this.modifierSteps[this.currentStepId].StartValue;
        }
        this.ComputeFinalTrend();
    }
    public override void ComputeFinalTrend()
    {
        Diagnostics.Assert(this.currentStepId >= 0);
        if (this.modifierSteps == null || this.currentStepId >= this.modifierSteps.Length)
        {
            this.Trend = 0f;
        }
        else
        {
            CustomAttitudeModifierDatatableElement.ModifierStep modifierStep = this.modifierSteps[this.currentStepId];
            // A step's raw trend is infinite when MinDuration is zero, so clamping to TrendMin and
            // TrendMax keeps the per-turn change finite before the base call uses it.
            this.Trend = Mathf.Clamp(modifierStep.Trend, this.TrendMin, this.TrendMax);
        }
        base.ComputeFinalTrend();
    }
    public override void EndTurn(float totalTrend)
    {
        base.EndTurn(totalTrend);
        // Counts every turn in the current step, including turns before the end value is reached,
        // so the minimum duration is measured from the step's start.
        this.currentStepDuration++;
        if (this.modifierSteps == null || this.currentStepId >= this.modifierSteps.Length)
        {
            this.Trend = 0f;
        }
        else
        {
            CustomAttitudeModifierDatatableElement.ModifierStep modifierStep = this.modifierSteps[this.currentStepId];
            // A negative MinDuration makes the threshold infinite, so that step is never left and
            // its Trend is 0.
            float b = (modifierStep.MinDuration >= 0f) ? modifierStep.MinDuration : float.PositiveInfinity;
            // Example: StartValue 0, EndValue 10 and MinDuration 5 give a trend of 2. Once Value
            // reaches or passes 10 it is set to exactly 10, and the step advances only after 5
            // counted turns. Until the end value is reached, no branch applies and the step is
            // kept whatever its duration.
            if (modifierStep.EndValue > modifierStep.StartValue && this.Value >= modifierStep.EndValue)
            {
                this.Value = modifierStep.EndValue;
                if ((float)this.currentStepDuration >= b)
                {
                    this.currentStepId++;
                    this.currentStepDuration = 0;
                }
            }
            else if (modifierStep.EndValue < modifierStep.StartValue && this.Value <= modifierStep.EndValue)
            {
                this.Value = modifierStep.EndValue;
                if ((float)this.currentStepDuration >= b)
                {
                    this.currentStepId++;
                    this.currentStepDuration = 0;
                }
            }
            else if (modifierStep.EndValue == modifierStep.StartValue)
            {
                this.Value = modifierStep.EndValue;
                if ((float)this.currentStepDuration >= b)
                {
                    this.currentStepId++;
                    this.currentStepDuration = 0;
                }
            }
        }
    }
    public override bool IsTerminate()
    {
        return this.modifierSteps == null || this.currentStepId >= this.modifierSteps.Length;
    }
    public override void ReadXml(XmlReader reader)
    {
        // The base call runs first because it restores Type, which the datatable lookup below
        // needs.
        base.ReadXml(reader);
        this.currentStepId = int.Parse(reader.GetAttribute("CurrentStepId"));
        this.currentStepDuration = int.Parse(reader.GetAttribute("CurrentStepDuration"));
        // If the entry named by Type is not a custom modifier, an error is logged and the steps
        // keep their previous value.
        IDatatable<AttitudeModifierDatatableElement> datatable = _Datatables.GetDatatable<IDatatable<AttitudeModifierDatatableElement>>();
        Diagnostics.Assert(datatable != null);
        AttitudeModifierDatatableElement value = datatable.GetValue(this.Type);
        CustomAttitudeModifierDatatableElement customAttitudeModifierDatatableElement = value as CustomAttitudeModifierDatatableElement;
        if (customAttitudeModifierDatatableElement != null)
        {
            this.modifierSteps = customAttitudeModifierDatatableElement.ModifierSteps;
        }
        else
        {
            Diagnostics.LogError("[CustomAttitudeModifier] ReadXml : Can't find custom modifier " + this.Type);
        }
        // Trend depends on the restored step index, so it is recomputed after loading.
        this.ComputeFinalTrend();
    }
    public override void WriteOuterXml(XmlWriter writer, string elementName = null)
    {
        Diagnostics.Assert(writer != null);
        if (string.IsNullOrEmpty(elementName))
        {
            elementName = "CustomAttitudeModifier";
        }
        writer.WriteStartElement(elementName);
        this.WriteXml(writer);
        writer.WriteEndElement();
    }
    public override void WriteXml(XmlWriter writer)
    {
        Diagnostics.Assert(writer != null);
        base.WriteXml(writer);
        writer.WriteAttributeString("CurrentStepId", this.currentStepId.ToString());
        writer.WriteAttributeString("CurrentStepDuration", this.currentStepDuration.ToString());
    }
    private int currentStepId;
    private int currentStepDuration;
    private CustomAttitudeModifierDatatableElement.ModifierStep[] modifierSteps;
}
