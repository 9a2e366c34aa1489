using System;
using System.Xml.Serialization;

/// <summary>
/// What a save file says about itself (title, date, session mode, game version, the session's
/// players) and the compressed game it holds. The file is the XML serialization of this descriptor.
/// </summary>
[Serializable, XmlRoot("GameSaveDescriptor")]
public class GameSaveDescriptor
{
	#region Constructors

	public GameSaveDescriptor()
	{
		this.DateTime = DateTime.Now;
		this.SessionMode = SessionMode.Single;
		ISessionManagementService sessionManagementService = _Services.GetService<ISessionManagementService>();
		if (sessionManagementService != null && sessionManagementService.Session != null)
		{
			this.SessionMode = sessionManagementService.Session.SessionMode;
		}
	}

	#endregion

	#region Properties

	public string Title { get; set; }

	public DateTime DateTime { get; set; }

	public SessionMode SessionMode { get; set; }

	public Version Version { get; set; }

	/// <summary>
	/// The session's players, read back by the lobby to fill the player slots.
	/// </summary>
	public Session Session { get; set; }

	public byte[] Binary { get; set; }

	/// <summary>
	/// The file the descriptor was read from or written to; not saved in it.
	/// </summary>
	[XmlIgnore]
	public string FileName { get; set; }

	#endregion
}
