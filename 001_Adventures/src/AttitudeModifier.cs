using System;
using System.Globalization;
using System.Xml;
using UnityEngine;

/// <summary>
/// One reason an AI empire feels the way it does toward another: a value added to the attitude
/// score and a trend that moves the value every turn. A simple modifier takes its value and trend
/// from its datatable element (the trend plus the TrendModifier the AI sets each turn) and ends
/// once its trend has brought a nonzero value back to zero.
/// </summary>
public class AttitudeModifier
{
	#region Fields

	private float trendModifier;
	private float lastValue;
	private float valueMin = Attitude.ScoreMin;
	private float valueMax = Attitude.ScoreMax;

	#endregion

	#region Constructors

	/// <summary>
	/// For a modifier read back from a save.
	/// </summary>
	public AttitudeModifier(Empire empire)
	{
		this.Empire = empire;
		this.Index = -1;
	}

	/// <summary>
	/// A simple modifier starts at the start value when one is given, else at its element's value.
	/// </summary>
	public AttitudeModifier(Empire empire, AttitudeModifierDatatableElement modifier, int index, float startValue)
	{
		Diagnostics.Assert(modifier != null);
		this.Empire = empire;
		this.Type = modifier.Name;
		this.Index = index;
		this.Value = startValue;
		this.valueMin = modifier.LimitMin;
		this.valueMax = modifier.LimitMax;
		SimpleAttitudeModifierDatatableElement simple = modifier as SimpleAttitudeModifierDatatableElement;
		if (simple != null)
		{
			if (startValue == 0f)
			{
				this.Value = simple.Value;
			}

			this.Trend = simple.Trend;
		}

		this.ComputeFinalTrend();
	}

	#endregion

	#region Properties

	/// <summary>
	/// The empire that holds the attitude.
	/// </summary>
	public Empire Empire { get; private set; }

	/// <summary>
	/// The name of the modifier's datatable element.
	/// </summary>
	public StaticString Type { get; private set; }

	/// <summary>
	/// What the modifier is about (a system, a link, a contract, an empire), or -1.
	/// </summary>
	public int Index { get; private set; }

	public float Value { get; set; }

	public float Trend { get; set; }

	/// <summary>
	/// Added to the trend; the AI sets it each turn from the state of the galaxy.
	/// </summary>
	public float TrendModifier
	{
		get
		{
			return this.trendModifier;
		}

		set
		{
			this.trendModifier = value;
			this.ComputeFinalTrend();
		}
	}

	/// <summary>
	/// The change applied to the value at the end of the turn.
	/// </summary>
	public float FinalTrend { get; private set; }

	/// <summary>
	/// A trend never moves a value by more than the whole span of the attitude score in one turn.
	/// </summary>
	public float TrendMin
	{
		get { return -Attitude.ScoreSpan; }
	}

	public float TrendMax
	{
		get { return Attitude.ScoreSpan; }
	}

	#endregion

	#region Methods

	public virtual void ComputeFinalTrend()
	{
		this.FinalTrend = Mathf.Clamp(this.Trend + this.trendModifier, this.TrendMin, this.TrendMax);
	}

	/// <summary>
	/// Moves the value by the final trend, within the limits of the modifier's kind. The total
	/// trend is that of the whole attitude.
	/// </summary>
	public virtual void EndTurn(float totalTrend)
	{
		this.lastValue = this.Value;
		this.Value = Mathf.Clamp(this.Value + this.FinalTrend, this.valueMin, this.valueMax);
	}

	/// <summary>
	/// True once the last turn brought a nonzero value to zero or past it.
	/// </summary>
	public virtual bool IsTerminate()
	{
		if (this.lastValue == 0f)
		{
			return false;
		}

		return (this.lastValue > 0f) ? (this.Value <= 0f) : (this.Value >= 0f);
	}

	/// <summary>
	/// Reads the attributes of the current element and leaves the reader on it. The limits, and
	/// the trend of a simple modifier, come back from its datatable element.
	/// </summary>
	public virtual void ReadXml(XmlReader reader)
	{
		this.Type = reader.GetAttribute("Type");
		this.Index = int.Parse(reader.GetAttribute("Index"));
		this.Value = float.Parse(reader.GetAttribute("Value"), CultureInfo.InvariantCulture);
		this.trendModifier = float.Parse(reader.GetAttribute("TrendModifier"), CultureInfo.InvariantCulture);
		IDatatable<AttitudeModifierDatatableElement> datatable = _Datatables.GetDatatable<IDatatable<AttitudeModifierDatatableElement>>();
		AttitudeModifierDatatableElement element = (datatable != null) ? datatable.GetValue(this.Type) : null;
		if (element != null)
		{
			this.valueMin = element.LimitMin;
			this.valueMax = element.LimitMax;
		}

		SimpleAttitudeModifierDatatableElement simple = element as SimpleAttitudeModifierDatatableElement;
		if (simple != null)
		{
			this.Trend = simple.Trend;
		}

		this.ComputeFinalTrend();
	}

	public virtual void WriteOuterXml(XmlWriter writer, string elementName = null)
	{
		Diagnostics.Assert(writer != null);
		writer.WriteStartElement(string.IsNullOrEmpty(elementName) ? "AttitudeModifier" : elementName);
		this.WriteXml(writer);
		writer.WriteEndElement();
	}

	public virtual void WriteXml(XmlWriter writer)
	{
		writer.WriteAttributeString("Type", this.Type);
		writer.WriteAttributeString("Index", this.Index.ToString());
		writer.WriteAttributeString("Value", this.Value.ToString(CultureInfo.InvariantCulture));
		writer.WriteAttributeString("TrendModifier", this.trendModifier.ToString(CultureInfo.InvariantCulture));
	}

	#endregion
}
