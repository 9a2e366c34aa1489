/// <summary>
/// Subjects of the mails that the event panels show.
/// </summary>
public static class MessageDatatableElement
{
	#region Fields

	public const string MessageTypeEventNewAllianceTreatyRequested = "Event.NewAllianceTreatyRequested";

	public const string MessageTypeEventAllianceRequestedTreatyResponse = "Event.AllianceRequestedTreatyResponse";

	public const string MessageTypeEventAttitudeChange = "Event.AttitudeChange";

	#endregion
}
