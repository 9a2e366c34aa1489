/*
 * Lets the player pick, or just browse, battle action cards in a modal panel. LoadGame builds one
 * card control for each entry in the battle card datatable. Show then hides every card except
 * those named in the offered array, and refreshes the visible ones with the current dust amount
 * and fleet. One of the two Setup methods should run before Show, because the mode it sets decides
 * whether the visible cards can be clicked.
 */
using UnityEngine;

public class ActionChoicePanel : _ModalPanel
{
    public AGEcontrol Title = null;
    public AGEcontrol DustLabel = null;
    public AGEcontrol ActionsTable = null;
    public Transform ActionCardPrefab = null;

    /// <summary>
    /// Set by the two Setup methods; when true, Show makes every visible card non-interactive.
    /// </summary>
    bool consultation;

    public int PhaseNumber { get; private set; }
    public float DustAmount { get; set; }

    public override void LoadGame()
    {
        base.LoadGame();

        IDatatable<BattleCard> battleCardsTable = _Datatables.GetDatatable<IDatatable<BattleCard>>();

        BattleCard[] battleCards = battleCardsTable.GetValues();
        // Cards are created once per game, in datatable order, with no dust (-1) and no fleet;
        // Show later finds them again by BattleCard name.
        for (int i = 0; i < battleCards.Length; i++)
        {
            Transform actionCard = Instantiate(ActionCardPrefab) as Transform;
            actionCard.parent = ActionsTable.transform;
            actionCard.name = "ActionCard" + i.ToString("D2");
            actionCard.GetComponent<AGEcontrol>().Init();
            ActionCard item = actionCard.GetComponent<ActionCard>();
            item.Init();
            item.SetContent(battleCards[i], -1.0f, null);
        }
    }

    public override void UnloadGame()
    {
        ActionsTable.DestroyAllChildren();
        base.UnloadGame();
    }
    public void SetupForActionChoice(int phaseNumber)
    {
        Title.Text = "%BattleSelectActionTitle";
        PhaseNumber = phaseNumber;
        consultation = false;
    }

    public void SetupForConsultation()
    {
        Title.Text = "%BattleConsultActionsTitle";
        PhaseNumber = -1;
        consultation = true;
    }

    public override void Show(params object[] parameters)
    {
        base.Show();

        // Expects the offered cards first and the callback receiver second; the fleet may sit at
        // any position, and the first Fleet found is used.
        BattleCard[] battleCards = (BattleCard[])parameters[0];
        GameObject callbackControl = parameters[1] as GameObject;

        Fleet myFleet = null;
        foreach (object o in parameters)
        {
            if (o is Fleet)
            {
                myFleet = o as Fleet;
                break;
            }
        }

        // The dust is truncated, not rounded: 12.7 shows as 12 followed by the money symbol.
        DustLabel.Text = ((int)DustAmount).ToString() + " " + AGEmanager.Instance.FetchSymbol("Money");

        for (int i = 0; i < ActionsTable.GetChildrenControls().Count; i++)
        {
            ActionCard item = ActionsTable.GetChildrenControls()[i].GetComponent<ActionCard>();

            item.AGEcontrol.Visible = false;

            // A card stays hidden unless some offered card has the same name; the break below
            // stops at the first match.
            for (int j = 0; j < battleCards.Length; j++)
            {
                if (battleCards[j].Name == item.BattleCard.Name)
                {
                    item.AGEcontrol.Visible = true;
                    item.SetContent(item.BattleCard, DustAmount, myFleet);
                    if (consultation == false)
                    {
                        Empire empire = myFleet != null ? myFleet.Empire : null;
                        Hero hero = myFleet != null ? myFleet.Hero : null;

                        if (!item.BattleCard.CheckEnablePrerequisites(myFleet.SimulationObject))
                        {
                            // Cards whose prerequisites fail for the fleet stay visible but can't
                            // be clicked.
                            item.SetInteraction(false, true, string.Empty, null);
                        }
                        else
                        {
                            float cost = item.BattleCard.GetCost(empire, hero);
                            // True only for a priced card the player can't afford: cost 30 with 25
                            // dust gives true, and a cost of 0 always gives false.
                            bool hasEnough = cost != 0 && cost > DustAmount;
                            // Clicks are sent as OnActionChoiceCB to the control passed in
                            // parameters[1].
                            item.SetInteraction(true, hasEnough, "OnActionChoiceCB", callbackControl);
                        }
                    }
                    else
                    {
                        item.SetInteraction(false, false, string.Empty, null);
                    }

                    break;
                }
            }
        }
    }

    #region Callbacks

    public void OnCloseCB(GameObject obj)
    {
        Hide(false);
    }

    #endregion
}
