using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

/// <summary>
/// A player controller's mailbox. Sending delivers the mail to the recipient empire's mailbox, on
/// this machine or through the network; received mails wait in the inbox until it is cleared.
/// </summary>
public class Mailbox
{
	#region Fields

	private readonly List<Mail> inbox = new List<Mail>();

	#endregion

	#region Constructors

	public Mailbox(PlayerController owner)
	{
		this.Owner = owner;
		this.Inbox = new ReadOnlyCollection<Mail>(this.inbox);
	}

	#endregion

	#region Events

	public event CollectionChangeEventHandler InboxCollectionChange;

	#endregion

	#region Properties

	public PlayerController Owner { get; private set; }

	public ReadOnlyCollection<Mail> Inbox { get; private set; }

	#endregion

	#region Methods

	public void Clear()
	{
		this.inbox.Clear();
		if (this.InboxCollectionChange != null)
		{
			this.InboxCollectionChange(this, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, null));
		}
	}

	/// <summary>
	/// A threaded mail joins the inbox's mail of the same subject, its body added after the
	/// ThreadSeparator.
	/// </summary>
	public void Receive(Mail mail)
	{
		Diagnostics.Assert(mail != null);
		if ((mail.MailFlags & Mail.Flags.Thread) != 0)
		{
			for (int index = 0; index < this.inbox.Count; index++)
			{
				Mail thread = this.inbox[index];
				if ((thread.MailFlags & Mail.Flags.Thread) != 0 && thread.Subject == mail.Subject && thread.From == mail.From)
				{
					thread.Body += Mail.ThreadSeparator + mail.Body;
					if (this.InboxCollectionChange != null)
					{
						this.InboxCollectionChange(this, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, thread));
					}

					return;
				}
			}
		}

		this.inbox.Add(mail);
		if (this.InboxCollectionChange != null)
		{
			this.InboxCollectionChange(this, new CollectionChangeEventArgs(CollectionChangeAction.Add, mail));
		}
	}

	/// <summary>
	/// Delivers the mail to the mailbox of the empire it is addressed to. A player of another
	/// machine gets it through the network.
	/// </summary>
	public void Send(Mail mail)
	{
		Diagnostics.Assert(mail != null);
		mail.Sender = this.Owner;
		IGameService gameService = _Services.GetService<IGameService>();
		Diagnostics.Assert(gameService != null && gameService.Game != null);
		Empire[] empires = gameService.Game.Galaxy.Empires;
		if (mail.To < 0 || mail.To >= empires.Length || empires[mail.To].Player == null)
		{
			Diagnostics.LogError("[Mailbox] Send: there is no player for empire #" + mail.To + ".");
			return;
		}

		Player recipient = empires[mail.To].Player;
		if (recipient.IsLocal || recipient.NetworkConnection == null)
		{
			recipient.PlayerController.Mailbox.Receive(mail);
			return;
		}

		INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
		NetworkMessage.MailMessage message = new NetworkMessage.MailMessage(mail);
		ISessionManagementService sessionManagementService = _Services.GetService<ISessionManagementService>();
		if (sessionManagementService.Session.Hosting)
		{
			networkManagementService.SendP2PMessage(recipient.NetworkConnection.SteamID, message);
		}
		else
		{
			networkManagementService.SendP2PMessageToServer(message);
		}
	}

	#endregion
}
