/*
 * Describes one GUI datatable entry (title, text, icon, tooltip, tags) that can be read from XML.
 * Name is a StaticString, which XmlSerializer does not handle directly. It is therefore ignored
 * there and carried through the XmlSerializableName string attribute instead.
 */
using System;
using System.Xml.Serialization;

[Serializable, XmlRoot(ElementName = "_GuiDatatableElement"), XmlType(TypeName = "_GuiDatatableElement")]
public class _GuiDatatableElement : IDatatableElement, ICloneable
{
	#region Constructors

	/// <summary>
	/// Only this constructor creates an empty Icon. The named constructor leaves Icon null.
	/// </summary>
	public _GuiDatatableElement()
	{
		this.Icon = new _GuiDatatableElement._Icon();
	}

	public _GuiDatatableElement(StaticString name)
	{
		this.Name = name;
	}

	#endregion

	#region Properties

	public string Description { get; set; }

	[XmlElement(ElementName = "Icon")]
	public _GuiDatatableElement._Icon Icon { get; set; }

	[XmlIgnore]
	public StaticString Name { get; set; }

	public string Text { get; set; }

	public string Title { get; set; }

	public _GuiDatatableElement._Tooltip Tooltip { get; set; }

	public Tags Tags { get; set; }

	#endregion

	#region Methods

	public object Clone()
	{
		// MemberwiseClone makes a shallow copy, so Icon, Tooltip and Tags objects are shared with
		// the clone.
		return this.MemberwiseClone();
	}

	#endregion

	#region Serialization

	[XmlAttribute(AttributeName="Name")]
	public string XmlSerializableName
	{
		get
		{
			// A missing Name is written out as an empty attribute.
			if (null != this.Name)
				return this.Name.ToString();

			return string.Empty;
		}

		set
		{
			this.Name = new StaticString(value);
		}
	}

	public int CharCode { get; set; }
	public string ColorCode { get; set; }


	#endregion

	#region Nested Types

	[XmlType(TypeName="Icon")]
	public class _Icon
	{
		[XmlAttribute]
		public string Wide { get; set; }

		[XmlAttribute]
		public string Large { get; set; }

		[XmlAttribute]
		public string Small { get; set; }
	}

	public class _Tooltip
	{
		public string Title { get; set; }

		public string Condition { get; set; }

		/// <summary>
		/// Each repeated Description element becomes one entry in this array.
		/// </summary>
		[XmlElement(ElementName = "Description")]
		public string[] Descriptions { get; set; }
	}

	#endregion
}
