/*
 * Defines a custom attitude modifier for the XML datatable as an ordered list of ModifierStep
 * elements, each read from StartValue, EndValue and MinDuration attributes, with a derived Trend
 * that is not serialized.
 */
using Cyrotor;
using System;
using System.Xml.Serialization;
[Serializable]
[XmlRoot("CustomDiplomaticAttitudeModifier")]
[XmlType("CustomDiplomaticAttitudeModifier")]
public class CustomAttitudeModifierDatatableElement : AttitudeModifierDatatableElement
{
    public CustomAttitudeModifierDatatableElement()
    {
    }
    [XmlElement("ModifierStep")]
    public CustomAttitudeModifierDatatableElement.ModifierStep[] ModifierSteps { get; set; }
    public class ModifierStep
    {
        public ModifierStep()
        {
        }
        [XmlAttribute("StartValue")]
        public float StartValue { get; set; }
        [XmlAttribute("EndValue")]
        public float EndValue { get; set; }
        [XmlAttribute("MinDuration")]
        public float MinDuration { get; set; }
        [XmlIgnore]
        public float Trend
        {
            get
            {
                // Trend is the change per turn. For StartValue 0, EndValue 10 and MinDuration 5 it
                // is (10 - 0) / 5 = 2. A negative duration gives 0, and a duration of zero gives
                // positive infinity.
                if (this.MinDuration < 0f)
                {
                    return 0f;
                }
                if (this.MinDuration == 0f)
                {
                    return float.PositiveInfinity;
                }
                return (this.EndValue - this.StartValue) / this.MinDuration;
            }
        }
    }
}
