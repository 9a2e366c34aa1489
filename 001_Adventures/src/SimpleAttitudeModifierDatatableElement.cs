using Cyrotor;
using System;
using System.Xml.Serialization;
/// <summary>
/// Datatable definition of a constant-trend attitude modifier; all values come straight from XML
/// attributes.
/// </summary>
[Serializable]
[XmlRoot("SimpleDiplomaticAttitudeModifier")]
[XmlType("SimpleDiplomaticAttitudeModifier")]
public class SimpleAttitudeModifierDatatableElement : AttitudeModifierDatatableElement
{
    public SimpleAttitudeModifierDatatableElement()
    {
    }
    [XmlAttribute("Value")]
    public float Value { get; private set; }
    [XmlAttribute("ValueWeightingCoef")]
    public float ValueWeightingCoef { get; private set; }
    [XmlAttribute("Trend")]
    public float Trend { get; private set; }
    [XmlAttribute("TrendWeightingCoef")]
    public float TrendWeightingCoef { get; private set; }
}
