using System.Xml.Serialization;

/// <summary>
/// Subtitles of a cutscene movie, read from "&lt;Affinity&gt;_Subtitles_&lt;language&gt;.xml":
/// a Subtitles root holding Subtitle elements with StartTime and EndTime (seconds) attributes and
/// the text as content.
/// </summary>
[XmlRoot("Subtitles")]
public class VideoSubtitlesDeserializer
{
	#region Fields

	[XmlElement("Subtitle")]
	public SubtitleData[] Subtitles = new SubtitleData[0];

	#endregion

	#region Nested types

	public class SubtitleData
	{
		[XmlAttribute("StartTime")]
		public float StartTime;

		[XmlAttribute("EndTime")]
		public float EndTime;

		[XmlText]
		public string Text = string.Empty;
	}

	#endregion
}
