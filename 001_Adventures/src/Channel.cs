using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// One animated value of a shot (camera position, rotation, field of view...): keys set it at
/// given times and interpolators blend it from one key to another. Before the first key and after
/// the last, the value holds.
/// </summary>
[Serializable]
public class Channel
{
	#region Fields

	private List<ShotInterpolator> shotInterpolators = new List<ShotInterpolator>();

	#endregion

	public Channel()
	{
		this.Keys = new List<Key>();
		this.Interpolators = new List<XmlShotInterpolator>();
	}

	#region Properties

	/// <summary>
	/// "Vector", "Quaternion" or "Float".
	/// </summary>
	[XmlAttribute("Type")]
	public string ChannelType { get; set; }

	[XmlElement("Interpolator")]
	public List<XmlShotInterpolator> Interpolators { get; set; }

	[XmlElement("Key")]
	public List<Key> Keys { get; set; }

	[XmlAttribute]
	public string Name { get; set; }

	[XmlIgnore]
	public object Value { get; private set; }

	#endregion

	#region Methods

	public void Load(IShot shot)
	{
		// The fallback in Update stops at the first key later than the time, which relies on this
		// order.
		this.Keys.Sort();
		for (int index = 0; index < this.Keys.Count; index++)
		{
			this.Keys[index].Load(shot);
		}

		IDatatable<ShotInterpolatorCurve> curves = _Datatables.GetDatatable<IDatatable<ShotInterpolatorCurve>>();
		ShotInterpolatorFactory factory = new ShotInterpolatorFactory();
		// Clearing first keeps a repeated Load from doubling the interpolators.
		this.shotInterpolators.Clear();
		for (int index = 0; index < this.Interpolators.Count; index++)
		{
			XmlShotInterpolator xmlShotInterpolator = this.Interpolators[index];
			// Key names are matched with Find, so when a name repeats the first key wins.
			Key from = this.Keys.Find(key => key.Name == xmlShotInterpolator.From);
			Key to = this.Keys.Find(key => key.Name == xmlShotInterpolator.To);
			ShotInterpolator shotInterpolator = factory.GetInterpolatorInstance(xmlShotInterpolator.Type);
			// An interpolator with an unknown key or type is logged and skipped, and the rest of
			// the channel still loads.
			if (null == from || null == to || null == shotInterpolator)
			{
				Diagnostics.LogError("[Channel] Load: invalid interpolator from '" + xmlShotInterpolator.From + "' to '" + xmlShotInterpolator.To + "' in channel " + this.Name + ".");
				continue;
			}

			shotInterpolator.From = from;
			shotInterpolator.To = to;
			shotInterpolator.FromTime = from.Time;
			shotInterpolator.EndTime = to.Time;
			// An unknown curve name is ignored, and the interpolator keeps its default curve.
			if (!string.IsNullOrEmpty(xmlShotInterpolator.Curve) && null != curves)
			{
				ShotInterpolatorCurve curve;
				if (curves.TryGetValue(xmlShotInterpolator.Curve, out curve))
				{
					shotInterpolator.InterpolationCurve = curve;
				}
			}
			shotInterpolator.Load(this);
			this.shotInterpolators.Add(shotInterpolator);
		}
		// When interpolators overlap, Update uses the first one in this order that covers the
		// time.
		this.shotInterpolators.Sort();

		// This sets Value as soon as the channel is loaded.
		this.Update(0f);
	}

	public void Update(float time)
	{
		// With no keys, Value keeps its last value, which is null on a fresh channel.
		if (0 == this.Keys.Count)
		{
			return;
		}

		for (int index = 0; index < this.Keys.Count; index++)
		{
			if (null != this.Keys[index].Operation)
			{
				this.Keys[index].Update();
			}
		}

		for (int index = 0; index < this.shotInterpolators.Count; index++)
		{
			ShotInterpolator shotInterpolator = this.shotInterpolators[index];
			// The span is half-open, so at exactly EndTime the key fallback below sets the value.
			if (shotInterpolator.FromTime <= time && time < shotInterpolator.EndTime)
			{
				this.Value = shotInterpolator.GetValue(time);
				return;
			}
		}

		// Out of every interpolation, the last key reached sets the value.
		Key current = this.Keys[0];
		for (int index = 1; index < this.Keys.Count && this.Keys[index].Time <= time; index++)
		{
			current = this.Keys[index];
		}
		// A key without an operation leaves Value unchanged.
		if (null != current.Operation)
		{
			this.Value = current.Operation.GetCurrentValue();
		}
	}

	#endregion
}
