/*
 * Queues tutorial achievements as they fire and shows them one at a time in a modal panel.
 * LoadGame subscribes to the achievement event and UnloadGame unsubscribes, so the queue only
 * fills while a game is loaded. Update pops the oldest entry whenever the panel is hidden, off the
 * modal stack and no cutscene is showing. Show lays out the first frame's text items and matching
 * image markers; the Next button then reveals one item per press and, after the last, closes the
 * panel. Two tutorials pause timer 1, which Hide resumes.
 */
using System.Collections.Generic;
using UnityEngine;

public class TutorialPanel : _ModalPanel
{
    /// <summary>
    /// Set by Load to the most recently loaded instance.
    /// </summary>
    public static TutorialPanel Instance = null;

    public const float ItemSpacing = 4;

    #region Controls
    public AGEcontrol NextButton = null;
    public AGEcontrol TutorialTitle = null;
    public AGEcontrol TutorialImage = null;
    public AGEcontrolScrollView TutorialItemsSW = null;
    public AGEcontrol TutorialItemsArea = null;
    public Transform TutorialLocationPrefab = null;
    public Transform TutorialItemPrefab = null;
    #endregion

    /// <summary>
    /// Static, so it is shared by all instances; Update shows nothing until LoadGame sets it.
    /// </summary>
    private static bool initialized = false;

    private List<AchievementDatatableElement_Tutorial> tutorialList;

    private string imageName;

    private AchievementDatatableElement_Tutorial.Frame currentFrame;
    /// <summary>
    /// Index of the last revealed item: -1 before the first reveal, and equal to Items.Length once
    /// DisplayAllItems has run.
    /// </summary>
    private int currentItem;

    string title = string.Empty;


	public override void Load()
	{
        base.Load();

        Instance = this;
	}

    public override void LoadGame()
    {
        base.LoadGame();
        initialized = true;

        tutorialList = new List<AchievementDatatableElement_Tutorial>();

        AchievementManager.TutorialAchievementTriggered += new AchievementManager.TutorialAchievementHandler(OnTutorialEvent);
    }

    public override void UnloadGame()
    {
        AchievementManager.TutorialAchievementTriggered -= new AchievementManager.TutorialAchievementHandler(OnTutorialEvent);
        TutorialItemsArea.DestroyAllChildren();

        initialized = false;
        base.UnloadGame();
    }

    public override void Show(params object[] parameters)
    {
        base.Show();
        AGEmanager.Instance.ResetTooltip();

        // Expects exactly one parameter, the tutorial achievement to display.
        Diagnostics.Assert(parameters.Length == 1);

        NextButton.Text = "%NextTutorialTitle";
        NextButton.Tooltip = "General:NextTutorial";

        AchievementDatatableElement_Tutorial achievement = parameters[0] as AchievementDatatableElement_Tutorial;

        imageName = string.Empty;
        currentFrame = null;

        if (achievement.Frames != null
            && achievement.Frames.Length > 0)
        {
            currentFrame = achievement.Frames[0]; // always use the first frame
            currentItem = -1;

            // title & image
            global::AGEcontrol.Localiser.LocalizeString("%TutorialTitleFormat", out TutorialTitle.Text);
            global::AGEcontrol.Localiser.LocalizeString(currentFrame.Title, out title);
            TutorialTitle.Text = TutorialTitle.Text.Replace("$Title", title);

            imageName = currentFrame.Image;
            TutorialImage.Image = AGEmanager.Instance.FindDynamicTexture(imageName);

            // setup items
            if (currentFrame.Items != null)
            {
                // add items
                for (int i = TutorialItemsArea.GetChildrenControls().Count; i < currentFrame.Items.Length; i++)
                {
                    Transform item = Instantiate(TutorialItemPrefab) as Transform;
                    item.parent = TutorialItemsArea.transform;
                    item.name = "Item" + i.ToString("D2");
                    item.GetComponent<AGEcontrol>().Init();
                    item.GetComponent<TutorialItem>().Init();
                }

                float prevHeight = 0.0f;

                // setup item
                for (int i = 0; i < TutorialItemsArea.GetChildrenControls().Count; i++)
                {
                    TutorialItemsArea.GetChildrenControls()[i].Visible = false;

                    if (i < currentFrame.Items.Length)
                    {
                        TutorialItemsArea.GetChildrenControls()[i].Position.y = prevHeight;

                        TutorialItem tutorialItem = TutorialItemsArea.GetChildrenControls()[i].GetComponent<TutorialItem>();
                        global::AGEcontrol.Localiser.LocalizeString(currentFrame.Items[i].Text, out title);
                        tutorialItem.SetContent(currentFrame.Items[i].Index, title);

                        prevHeight += TutorialPanel.ItemSpacing + tutorialItem.AGEcontrol.Position.height;
                    }
                }


                TutorialItemsArea.Position.height = prevHeight;
            }

            // setup locations
            if (currentFrame.Items != null)
            {
                // add items
                for (int i = TutorialImage.GetChildrenControls().Count; i < currentFrame.Items.Length; i++)
                {
                    Transform item = Instantiate(TutorialLocationPrefab) as Transform;
                    item.parent = TutorialImage.transform;
                    item.name = "Item" + i.ToString("D2");
                    item.GetComponent<AGEcontrol>().Init();
                }

                // setup item
                for (int i = 0; i < TutorialImage.GetChildrenControls().Count; i++)
                {
                    TutorialImage.GetChildrenControls()[i].Visible = false;

                    if (i < currentFrame.Items.Length)
                    {
                        TutorialLocation tutorialLocation = TutorialImage.GetChildrenControls()[i].GetComponent<TutorialLocation>();
                        tutorialLocation.SetContent(currentFrame.Items[i].X, currentFrame.Items[i].Y, currentFrame.Items[i].Index);
                    }
                }
            }

            // Scrolls back to the top and reveals the first item, which moves currentItem from -1
            // to 0.
            TutorialItemsSW.ResetUp();
            DisplayNextItem();

            if (achievement.Name == AchievementDatatableElement_Tutorial.TutorialBattleView
                || achievement.Name == AchievementDatatableElement_Tutorial.TutorialActionChoicePanel)
            {
                // Timer 1 is paused only for these two tutorials; Hide resumes it.
                var timeService = _Services.GetService<ITimeService>();
                timeService.Timers[1].Paused = true;
            }
        }
    }

    public void OnTutorialEvent(AchievementManager sender, AchievementDatatableElement_Tutorial achievement)
    {
        // Only queued here; Update shows it once nothing else blocks the panel.
        tutorialList.Add(achievement);
    }

	public override void Hide(bool instant)
	{
        base.Hide(instant);

        // Runs even when the base Hide did nothing, and resumes timer 1 whichever tutorial paused
        // it.
        var timeService = _Services.GetService<ITimeService>();
        if(timeService.Timers[1].Paused)
            timeService.Timers[1].Paused = false;
    }

    #region Callbacks
    public void OnNextCB(GameObject obj)
    {
        // With three items, presses move currentItem from 0 to 1 to 2, and the next press closes
        // the panel.
        if (currentFrame != null && currentFrame.Items != null && currentItem < currentFrame.Items.Length - 1)
        {
            DisplayNextItem();
        }
        else
        {
            Hide(false);
        }
    }

    public void OnCloseCB(GameObject obj)
    {
        Hide(false);
    }

    public void OnDisableCB(GameObject obj)
    {
        // Asks for confirmation; on OK, the requester calls DoDisableTutorial on this object by
        // name.
        RequesterPanel.Instance.RequestOKCancel("%TutorialDisabledInOptionsTitle", gameObject, "DoDisableTutorial");
    }

    public void OnDisplayAllCB(GameObject obj)
    {
        DisplayAllItems();
    }

    public void DoDisableTutorial()
    {
        AchievementManager.TutorialAchievementsEnabled = false;


        IModificationService modificationService = _Services.GetService<IModificationService>();
        if (modificationService != null)
        {
            Diagnostics.Assert(modificationService.Ready);
            // The registry stores the flag in its string form.
            modificationService.Registry.SetValue(GameOptionsManager.RE_ActivateTutorial, AchievementManager.TutorialAchievementsEnabled.ToString());
        }

        // Pending tutorials are dropped so that Update shows nothing more.
        tutorialList.Clear();

        if (AGEcontrol.Visible)
        {
            Hide(true);
        }
        else
        {
            // When the panel is hidden but still stacked, entries are popped from the top until it
            // is gone, which also removes any panel stacked above it; the new top is then shown
            // again.
            while (panelStack.Contains(this))
            {
                panelStack.Pop();
            }

            if (panelStack.Count > 0)
            {
                panelStack.Peek().StackShow();
            }
        }
    }
    #endregion

	protected override void Update()
	{
        base.Update();
        // These conditions keep tutorials from showing over each other, over another stacked panel
        // or over a cutscene; the queue is served oldest first.
        if (initialized && !AGEcontrol.Visible
            && !panelStack.Contains(this)
            && !CutscenePanel.Instance.AGEcontrol.Visible
            && tutorialList.Count > 0)
        {
            AchievementDatatableElement_Tutorial achievement = tutorialList[0];
            tutorialList.RemoveAt(0);

            Show(achievement);
        }
	}

    protected override void DoHide()
    {
        base.DoHide();

        // Frees the texture fetched in Show; imageName stays empty when the achievement had no
        // frames.
        if (imageName != string.Empty)
        {
            AGEmanager.Instance.ReleaseDynamicTexture(imageName);
        }
    }

    private void DisplayNextItem()
    {
        if (currentFrame == null || currentFrame.Items == null)
        {
            return;
        }

        // The previous item's image marker has its alpha reset before the next one appears.
        if (currentItem >= 0)
        {
            TutorialLocation tutorialLocation;

            // display previous item texture
            tutorialLocation = TutorialImage.GetChildrenControls()[currentItem].GetComponent<TutorialLocation>();
            tutorialLocation.ModifierAlpha.Reset();
        }

        // next item
        currentItem++;

        if (currentItem < currentFrame.Items.Length)
        {
            // display next item text
            TutorialItem item = TutorialItemsArea.GetChildrenControls()[currentItem].GetComponent<TutorialItem>();
            item.AGEcontrol.Visible = true;
            item.ModifierAlpha.StartAnimation();
            item.ModifierTypewriter.StartAnimation();

            // Items with Index 0 or below get no marker on the image.
            if (currentFrame.Items[currentItem].Index > 0)
            {
                TutorialLocation tutorialLocation;

                // display next item texture
                tutorialLocation = TutorialImage.GetChildrenControls()[currentItem].GetComponent<TutorialLocation>();
                tutorialLocation.AGEcontrol.Visible = true;
                tutorialLocation.ModifierAlpha.StartAnimation();
            }
        }

        // On the last item the Next button turns into an OK/close button, and the following press
        // hides the panel.
        if (currentItem == currentFrame.Items.Length - 1)
        {
            NextButton.Text = "%OKTutorialTitle";
            NextButton.Tooltip = "General:CloseTutorial";
        }
    }

    private void DisplayAllItems()
    {
        if (currentFrame != null && currentFrame.Items != null && currentItem < currentFrame.Items.Length)
        {
            // Calls DisplayNextItem until currentItem passes the end, so the next Next press
            // closes the panel, then snaps every text and marker animation to its finished state.
            while (currentItem < currentFrame.Items.Length)
            {
                DisplayNextItem();
            }

            for (int i = 0; i < currentFrame.Items.Length; i++)
            {
                TutorialItem item = TutorialItemsArea.GetChildrenControls()[i].GetComponent<TutorialItem>();
                TutorialLocation tutorialLocation = TutorialImage.GetChildrenControls()[i].GetComponent<TutorialLocation>();
                item.ModifierAlpha.ResetToEnd();
                item.ModifierTypewriter.ResetToEnd();
                item.ItemContent.CurrentLine = -1;
                item.ItemContent.CurrentCharInLine = -1;
                tutorialLocation.ModifierAlpha.ResetToEnd();
            }
        }
    }
}
