using System.Xml.Serialization;

/// <summary>
/// A layered music: the theme events played one after another, ThemeLaunchingInterval seconds
/// apart give or take ThemeLaunchingGranularity (a negative interval plays one theme only), and
/// the layers that move parameters of the playing theme.
/// </summary>
[XmlType("LayeredMusic")]
public class LayeredMusicDatatableElement : IDatatableElement
{
	#region Properties
	[XmlElement("Event")]
	public string[] Events { get; set; }

	[XmlElement("MusicLayer")]
	public MusicLayerInfo[] MusicLayers { get; set; }

	[XmlIgnore]
	public StaticString Name { get; set; }

	[XmlAttribute]
	public float ThemeLaunchingGranularity { get; set; }

	[XmlAttribute]
	public float ThemeLaunchingInterval { get; set; }

	[XmlAttribute("Name")]
	public string XmlSerializableName
	{
		get { return (null != this.Name) ? this.Name.ToString() : string.Empty; }
		set { this.Name = new StaticString(value); }
	}
	#endregion

	#region Nested types
	public class MusicLayerInfo
	{
		[XmlAttribute]
		public float ActivateParameterValue { get; set; }

		[XmlAttribute]
		public float DeactivateParameterValue { get; set; }

		[XmlAttribute]
		public float FadeDuration { get; set; }

		[XmlIgnore]
		public StaticString Name { get; set; }

		[XmlAttribute]
		public string ParameterName { get; set; }

		[XmlAttribute("Name")]
		public string XmlSerializableName
		{
			get { return (null != this.Name) ? this.Name.ToString() : string.Empty; }
			set { this.Name = new StaticString(value); }
		}
	}
	#endregion
}
