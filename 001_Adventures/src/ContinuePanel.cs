
/*
 * Shows the end-of-game window for the local player. Request picks the winning empire from the
 * latest statistics snapshot, then sets the title, message, faction image and music from the type
 * of the descriptor passed in, and opens the panel. The two button callbacks forward the player's
 * choice to the requesting GameObject by SendMessage and close the panel. The back action counts
 * as continuing.
 */
using System;

using UnityEngine;

/// <summary>
/// Panel displayed at the end of the game, offering to continue playing or to quit.
/// </summary>
public class ContinuePanel : _ModalPanel
{
    #region Fields

    /// <summary>
    /// The _STATIC_ instance of the panel.
    /// </summary>
    public static ContinuePanel Instance;

    /// <summary>
    /// The image pointing the character that won the mission.
    /// </summary>
    public AGEcontrol ContinueImage;

    /// <summary>
    /// The title of the panel.
    /// </summary>
    public AGEcontrol ContinueTitle;

    /// <summary>
    /// The message (Description of the conditions of victory) of the panel.
    /// </summary>
    public AGEcontrol ContinueMessage;

    /// <summary>
    /// The button to continue playing.
    /// </summary>
    public AGEcontrolButton ContinueButton;

    /// <summary>
    /// The button to stop playing.
    /// </summary>
    public AGEcontrolButton QuitGameButton;

    /// <summary>
    /// GameObject that asked for the panel. It receives the chosen callback name through
    /// SendMessage.
    /// </summary>
    private GameObject client;

    /// <summary>
    /// Prefix for the faction image. Request appends the affinity name, then either the victory
    /// name or Defeat.
    /// </summary>
    public static string ContinueImagesFolder = "Gui/DynamicBitmaps/Factions/";

    private static readonly StaticString VictoryMusic = "MusicWin";

    private static readonly StaticString DefeatMusic = "MusicLose";

    private static readonly StaticString GalaxyMusic = "GalaxyMusic";
    #endregion

    #region Scriptable object implementation

    public override void Hide(bool instant)
    {
        base.Hide(instant);
    }

    public override void Load()
    {
        base.Load();
        ContinuePanel.Instance = this;
        // Closing on back is turned off. HandleBackRequest below treats back as continuing.
        this.CanCloseWhenBacking = false;
    }
    #endregion

    #region Request methods
    public void Request(string message, GameObject client, SimulationObjectDescriptor descriptor)
    {
        this.client = client;
        IStatisticsService statisticsService = _Services.GetService<IStatisticsService>();
        Diagnostics.Assert(null != statisticsService);
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);
        ISessionService sessionService = _Services.GetService<ISessionService>();
        Diagnostics.Assert(null != sessionService);

        // Requires at least one game snapshot, because the last one holds the victory descriptors
        // and final scores read below.
        StatisticsManager.GameSnapshot lastSnapshot = statisticsService.GameSnapshots[statisticsService.GameSnapshots.Count - 1];

        StatisticsManager.PlayerSnapshot winningPlayerSnapshot = null;
        Empire winningEmpire = null;
        // Starts at -1, so the first score-only empire with any score above -1 takes the lead.
        float victoryScore = -1;
        string victoryName = string.Empty;

        for (int index = 0; index < statisticsService.PlayersSnapshot.Length; index++)
        {
            StatisticsManager.PlayerSnapshot player = statisticsService.PlayersSnapshot[index];

            // Filter out NPC factions
            if (player.PlayerType == Empire.PlayerType.Pirates || player.PlayerType == Empire.PlayerType.Natives)
            {
                continue;
            }

            // Get highest score empire in case of tie -- make sure to actually get the exact victory descriptor first
            int empireId = player.EmpireId;
            // A later empire with a victory descriptor overrides an earlier one; a score-only
            // leader never overrides the victory winner.
            if (null != lastSnapshot.Empires[empireId].VictoryDescriptor && VictoryController.Victory == lastSnapshot.Empires[empireId].VictoryDescriptor.Type)
            {
                winningPlayerSnapshot = player;
                victoryScore = lastSnapshot.Empires[winningPlayerSnapshot.EmpireId].Score.GetScore(Scoring.ScoreNames.FinalScore);
                victoryName = (string)lastSnapshot.Empires[empireId].VictoryDescriptor.Name;
            }
            else if (null == lastSnapshot.Empires[empireId].VictoryDescriptor && (null == winningPlayerSnapshot || null == lastSnapshot.Empires[winningPlayerSnapshot.EmpireId].VictoryDescriptor))
            {
                float empireScore = lastSnapshot.Empires[empireId].Score.GetScore(Scoring.ScoreNames.FinalScore);
                if (empireScore > victoryScore)
                {
                    winningPlayerSnapshot = player;
                    victoryScore = empireScore;
                }
            }
        }

        Diagnostics.Assert(null != winningPlayerSnapshot, "[ContinuePanel] Refresh: the winning faction is null");
        winningEmpire = gameService.Game.Galaxy.Empires[winningPlayerSnapshot.EmpireId];
        Diagnostics.Assert(null != winningEmpire, "[ContinuePanel] Refresh: the winner has no valid empire");

        AGEcontrol.Localiser.LocalizeString(message, out this.ContinueMessage.Text);

        string affinityReferenceName = string.Empty;
        // The image uses the local player's affinity. Without an AffinityMapping descriptor,
        // Request returns before showing the panel, after the message text has already been set.
        SimulationObjectDescriptor affinityDescriptor = sessionService.LocalPlayer.Empire.SimulationObject.GetDescriptorFromType("AffinityMapping");
        if (affinityDescriptor == null)
        {
            Diagnostics.LogWarning("[ContinuePanel] Refresh: local player's empire has no affinity");
            return;
        }

        affinityReferenceName = (string)affinityDescriptor.Name;
        // Example: a descriptor named AffinityMappingAlpha yields Alpha, so the image name becomes
        // Gui/DynamicBitmaps/Factions/Alpha followed by the victory name or Defeat.
        affinityReferenceName = affinityReferenceName.Replace("AffinityMapping", string.Empty);

        string textureName = ContinuePanel.ContinueImagesFolder + affinityReferenceName;
        IMusicService musicService = _Services.GetService<IMusicService>();
        Diagnostics.Assert(null != musicService);

        // The descriptor passed in chooses the branch, not the winner found above. The winner only
        // supplies the victory image suffix and the $Winner and $VictoryName text.
        if (descriptor.Type == VictoryController.Victory)
        {
            // Victory and continue to play
            AGEcontrol.Localiser.LocalizeString("%EndGameVictoryTitle", out this.ContinueTitle.Text);
            textureName += victoryName;
            musicService.PlayLayeredMusic(ContinuePanel.VictoryMusic);
        }
        else if (descriptor.Type == VictoryController.Elimination)
        {
            AGEcontrol.Localiser.LocalizeString("%EndGameEliminationTypeTitle", out this.ContinueTitle.Text);
            AGEcontrol.Localiser.LocalizeString("%EndGameEliminationDescription", out this.ContinueMessage.Text);
            this.ContinueMessage.Text += " " + AGEcontrol.Localiser.LocalizeString("%EndShallContinueTitle");
            textureName += "Defeat";
            musicService.PlayLayeredMusic(ContinuePanel.DefeatMusic);
        }
        else
        {
            AGEcontrol.Localiser.LocalizeString("%EndGameDefeatTitle", out this.ContinueTitle.Text);
            string hexaCode = string.Empty;
            AGEutils.ColorToHexaKey(winningEmpire.Player.Color, out hexaCode);
            // The winner's name is prefixed with the hexa key of the player's colour and closed
            // with #REVERT#.
            this.ContinueMessage.Text = this.ContinueMessage.Text.Replace("$Winner", hexaCode + GuiHelpers.GetEmpireName(winningEmpire.Player, winningPlayerSnapshot.Faction) + "#REVERT#");
            textureName += "Defeat";
            musicService.PlayLayeredMusic(ContinuePanel.DefeatMusic);
        }

        // Placeholders are replaced after the branch, so the elimination text that overwrote the
        // message is searched too. ForceText then pushes the final string to the control.
        this.ContinueMessage.Text = this.ContinueMessage.Text.Replace("$VictoryName", AGEcontrol.Localiser.LocalizeString("%" + victoryName + "Title"));
        this.ContinueMessage.ForceText(this.ContinueMessage.Text);
        this.ContinueImage.Image = AGEmanager.Instance.FindDynamicTexture(textureName);
        this.Show();
    }

    public void OnVictoryContinuePlayingCB(GameObject obj)
    {
        IMusicService musicService = _Services.GetService<IMusicService>();
        Diagnostics.Assert(musicService != null);

        musicService.PlayLayeredMusic(ContinuePanel.GalaxyMusic);

        if (this.client != null)
        {
            // With RequireReceiver, Unity logs an error if the client has no method of that name.
            this.client.SendMessage("OnVictoryContinuePlayingCB", SendMessageOptions.RequireReceiver);
        }
        this.Hide(false);
    }

    public void OnVictoryStopPlayingCB(GameObject obj)
    {
        if (this.client != null)
        {
            this.client.SendMessage("OnVictoryStopPlayingCB", SendMessageOptions.RequireReceiver);
        }
        this.Hide(false);
    }

    /// <summary>
    /// Back behaves like the continue button: it restores the galaxy music, notifies the client and
    /// hides the panel.
    /// </summary>
    public override void HandleBackRequest()
    {
        this.OnVictoryContinuePlayingCB(this.ContinueButton.gameObject);
    }
    #endregion
}
