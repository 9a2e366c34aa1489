using System;
using System.Globalization;
using System.Xml.Serialization;
using UnityEngine;

/// <summary>
/// A battle formation: the slots of the ships by ship size, in the fleet's frame (x to the side,
/// y up, z along the flight path), stretched per axis by AxisRatio.
/// </summary>
[Serializable]
[XmlType("Formation")]
public class Formation : IDatatableElement
{
	public Formation()
	{
		this.AxisRatio = Vector3.one;
		this.Nodes = new Formation.Node[0];
	}

	#region Properties

	[XmlIgnore]
	public Vector3 AxisRatio { get; set; }

	[XmlIgnore]
	public StaticString Name { get; set; }

	[XmlElement("Node")]
	public Formation.Node[] Nodes { get; set; }

	[XmlAttribute("AxisRatio")]
	public string XmlSerializableAxisRatio
	{
		get { return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", this.AxisRatio.x, this.AxisRatio.y, this.AxisRatio.z); }
		set
		{
			string[] values = value.Split(new char[] { ',', ';' });
			this.AxisRatio = new Vector3(float.Parse(values[0], CultureInfo.InvariantCulture), float.Parse(values[1], CultureInfo.InvariantCulture), float.Parse(values[2], CultureInfo.InvariantCulture));
		}
	}

	[XmlAttribute("Name")]
	public string XmlSerializableName
	{
		get { return this.Name; }
		set { this.Name = value; }
	}

	#endregion

	[Serializable]
	public class Node
	{
		[XmlIgnore]
		public Vector3 Position
		{
			get { return new Vector3(this.X, this.Y, this.Z); }
		}

		[XmlAttribute("ShipSize")]
		public string ShipSize { get; set; }

		[XmlAttribute("X")]
		public float X { get; set; }

		[XmlAttribute("Y")]
		public float Y { get; set; }

		[XmlAttribute("Z")]
		public float Z { get; set; }
	}
}
