using System;

/// <summary>
/// HumanPlayerController is the player controller of the human player (that is
/// the local human, obviously : all remote, human or not, player are represented
/// by the RemoteplayerController).
/// </summary>
public class HumanPlayerController : LocalPlayerController
{
    #region Constructors
    public HumanPlayerController(Player player)
        : base(player)
    {
        Diagnostics.Assert(player.IsLocal, "[HumanPlayerController] HumanPlayerController: human player controllers should be assigned to local players.");
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Creates an AI_System
    /// </summary>
    /// <param name="starSystem">The faction of this AI</param>
    /// <returns>Returns the new AI</returns>
    protected override AI_System CreateAISystem(StarSystem starSystem)
    {
        AI_System starAI = base.CreateAISystem(starSystem);

        // Production stays with the human while population is still automated.
        starAI.ProductionLayer.Enable = false;
        starAI.PopulationLayer    .Enable = true;

        return starAI;
    }

    /// <summary>
    /// Is executed each time the player receives a new mail
    /// </summary>
    protected override void Mailbox_InboxCollectionChange(object sender, System.ComponentModel.CollectionChangeEventArgs e)
    {
        //Must be managed by all player type
        switch (e.Action)
        {
            case System.ComponentModel.CollectionChangeAction.Add:
                {
                    if (e.Element is Mail)
                    {
                        Mail mail = e.Element as Mail;

                        Diagnostics.Assert(null != this.Player);
                        Diagnostics.Assert(null != this.Player.Empire);
                        Diagnostics.Assert(mail.To == this.Player.Empire.Index);

                        //Process the mail
                        switch (mail.Subject)
                        {
                            case "AskAllowedTerms":
                                {
                                    IGameService gameService = _Services.GetService<IGameService>();
                                    Diagnostics.Assert(null != gameService);
                                    Empire emp = gameService.Game.Galaxy.Empires[mail.From];
                                    string msgContent = DiplomacyMinister.GetAllowedTermsForExchangeAsHuman(this.Player.Empire, emp);
                                    Mail response = new Mail(mail.To, mail.From, "AllowedTermsList", msgContent);
                                    this.Mailbox.Send(response);
                                    break;
                                }
                            case "AskComputeDealPrice":
                                {
                                    // Deal prices are computed only by AI players; here the
                                    // message is logged and gets no reply.
                                    Diagnostics.LogWarning("[HumanPlayerController] Mailbox_InboxCollectionChange : Human player must not receive AskComputeDealPrice message");
                                    break;
                                }
                            default:
                                break;
                        }
                    }
                    break;
                }
            default:
                break;
        }
        // Calls its base event
        base.Mailbox_InboxCollectionChange(sender, e);
    }
    #endregion

}
