using System;

/// <summary>
/// A message from one empire to another (or to itself): a subject that says what it is about and a
/// body of comma-separated parameters. Threaded mails of one subject gather into one.
/// </summary>
public class Mail
{
	#region Constants

	/// <summary>
	/// Separates the bodies of the mails gathered into one thread.
	/// </summary>
	public const char ThreadSeparator = '|';

	#endregion

	#region Constructors

	public Mail(int from, int to, string subject, string body)
		: this(from, to, subject, body, Mail.Flags.None)
	{
	}

	public Mail(int from, int to, string subject, string body, Mail.Flags flags)
	{
		this.From = from;
		this.To = to;
		this.Subject = subject;
		this.Body = body ?? string.Empty;
		this.MailFlags = flags;
		INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
		this.Time = (networkManagementService != null) ? networkManagementService.Time : 0.0;
	}

	#endregion

	#region Properties

	/// <summary>
	/// The index of the sending empire.
	/// </summary>
	public int From { get; set; }

	/// <summary>
	/// The index of the receiving empire.
	/// </summary>
	public int To { get; set; }

	public string Subject { get; set; }

	public string Body { get; set; }

	public Mail.Flags MailFlags { get; private set; }

	/// <summary>
	/// The network time at which the mail was written.
	/// </summary>
	public double Time { get; set; }

	public PlayerController Sender { get; set; }

	#endregion

	#region Nested types

	[System.Flags]
	public enum Flags
	{
		None = 0,
		Thread = 1,
	}

	#endregion
}
