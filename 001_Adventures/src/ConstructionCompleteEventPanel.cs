/*
 * Shows the construction-completion event as a list of finished constructions. The message body is
 * split on Mail.ThreadSeparator into one token per construction, each token shaped
 * "elementName,starSystemIndex". Refresh reuses pooled line controls, adding more when there are
 * more tokens than lines and hiding the surplus. For each token it resolves the star system, its
 * empire's industry department and the finished element, then fills a
 * ConstructionCompleteEventLine with them and with whatever heads that system's construction
 * queue. ConfigureEventIcon uses the same split to show a count caption.
 */
using Cyrotor;
using System;
using UnityEngine;

public class ConstructionCompleteEventPanel : EventPanel
{
    public AGEcontrolScrollView CompletionsScrollView;
    public AGEcontrol CompletionsTable;
    public Transform EventConstructionLinePrefab;

    public override void Load()
    {
        base.Load();
        // The panel claims only this one message subject.
        this.EventTypes = new string[] { "Event.ConstructionComplete" };
    }

    public override void UnloadGame()
    {
        base.UnloadGame();
        // The pooled completion lines are destroyed, so the next game's first Refresh builds them
        // again from an empty table.
        this.CompletionsTable.DestroyAllChildren();
    }

    public override void Refresh()
    {
        bool ready = true;
        this.CompletionsScrollView.ResetUp();
        this.PanelTitle.Text = "%EventFinishedConstructionsTitle";
        // Two threads such as "A,3" and "B,7" give two tokens, so two lines are needed.
        string[] strArray1 = this.CurrentEvent.Message.Body.Split(new char[] { Mail.ThreadSeparator });
        // The loop starts at the current child count, so lines from earlier refreshes are kept and
        // only the missing ones are created. With 2 existing lines and 5 tokens, indices 2 to 4
        // are instantiated.
        for (int index = this.CompletionsTable.GetChildrenControls().Count; index < strArray1.Length; ++index)
        {
            Transform transform = UnityEngine.Object.Instantiate(this.EventConstructionLinePrefab) as Transform;
            if ((UnityEngine.Object) null != (UnityEngine.Object) transform)
            {
                transform.name = "1_Completed" + index;
                transform.parent = this.CompletionsTable.transform;
                transform.GetComponent<AGEcontrol>().Init();
            }
        }
        IConstructibleElementDatatable datatable = _Datatables.GetDatatable<IConstructibleElementDatatable>();
        Diagnostics.Assert(null != datatable);
        for (int index = 0; index < this.CompletionsTable.GetChildrenControls().Count; ++index)
        {
            ConstructionCompleteEventLine componentInChildren = this.CompletionsTable.GetChildrenControls()[index].GetComponent<ConstructionCompleteEventLine>();
            if (!((UnityEngine.Object) null == (UnityEngine.Object) componentInChildren))
            {
                // These are pooled lines left over from a refresh that had more tokens.
                if (index >= strArray1.Length)
                {
                    componentInChildren.AGEcontrol.Visible = false;
                }
                else
                {
                    componentInChildren.AGEcontrol.Visible = true;
                    string[] strArray2 = strArray1[index].Split(',');
                    IGameService service = _Services.GetService<IGameService>();
                    Diagnostics.Assert(null != service);
                    // ready is always true here, so this asserts that the game service has
                    // finished loading before the galaxy is read.
                    Diagnostics.Assert(ready == service.Ready);
                    int result;
                    if (int.TryParse(strArray2[1], out result))
                    {
                        // Field 1 of the token is used directly as an index into
                        // Galaxy.StarSystems.
                        StarSystem starSystem = service.Game.Galaxy.StarSystems[result];
                        if (starSystem.Empire == null)
                        {
                            Diagnostics.LogWarning("Starsystem " + starSystem.LocalizedName + " has no empire");
                        }
                        else
                        {
                            ConstructibleElement element1 = starSystem.Empire.DepartmentOfIndustry.ResolveConstructibleElementByName(strArray2[0]);
                            if (element1 != null)
                            {
                                ConstructionQueue constructionQueue = starSystem.Empire.DepartmentOfIndustry.GetConstructionQueueByStarSystem(starSystem);
                                ConstructibleElement element2 = null;
                                // element2 is the next item to build. It stays null when the
                                // system has no queue or the queue is empty.
                                if (constructionQueue != null && 0 < constructionQueue.Length)
                                    element2 = constructionQueue.Peek().ConstructibleElement;
                                componentInChildren.SetContent(starSystem, element1, element2);
                            }
                            else
                                Diagnostics.LogWarning("Cannot find constructible " + strArray2[0] + " in the database");
                        }
                    }
                    else
                        Diagnostics.LogWarning("Cannot find star system index in token " + strArray2[1]);
                }
            }
        }
    }

    public override bool ConfigureEventIcon(EventIcon eventIcon, Mail eventMessage)
    {
        if (base.ConfigureEventIcon(eventIcon, eventMessage))
        {
            eventIcon.ConfigureTooltip("%EventFinishedConstructionsTitle");
            string[] strArray = eventIcon.Message.Body.Split(new char[] { Mail.ThreadSeparator });
            // The caption appears only when there are two or more tokens. With three threads it
            // shows "3", and with one thread no caption is shown.
            if (1 < strArray.Length)
            {
                eventIcon.CaptionLabel.Text = strArray.Length.ToString();
                eventIcon.CaptionGroup.Visible = true;
                eventIcon.CaptionLabel.Visible = true;
            }
            return true;
        }
        return false;
    }
}
