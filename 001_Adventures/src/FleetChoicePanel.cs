using System;
using System.Collections.ObjectModel;
using UnityEngine;
using Cyrotor;

/// <summary>
/// Modal that picks a fleet to receive a hero; the choice is passed back to AcademyScreen.
/// </summary>
public class FleetChoicePanel : _ModalPanel
{
    public AcademyScreen AcademyScreen;

    public AGEcontrol FleetTable;

    public AGEcontrolScrollView FleetTableSW;

    public Transform FleetLinePrefab;

    public Transform FleetLinePrefabXp1;

    public Empire CurrentEmpire
    {
        get;
        private set;
    }

    public Hero CurrentHero
    {
        get;
        private set;
    }

    public FleetChoicePanel()
    {
    }

    public override void Load()
    {
        base.Load();
        // FleetLine keeps a single static reference to the loaded panel.
        FleetLine.FleetChoicePanel = this;
    }

    public override void UnloadGame()
    {
        base.UnloadGame();
        this.CurrentEmpire = null;
        this.CurrentHero = null;
        this.FleetTable.DestroyAllChildren();
    }

    /// <summary>
    /// Expects parameters[0] as the empire and parameters[1] as the hero.
    /// </summary>
    public override void Show(params object[] parameters)
    {
        base.Show(new object[0]);
        Diagnostics.Assert(null != parameters, "[FleetChoiceScreen] Show : Invalid null parameters.");
        Diagnostics.Assert(parameters.Length > 1, "[FleetChoiceScreen] Show : Invalid parameters count. The paremeters must be 2.");
        this.CurrentEmpire = (parameters[0] as Empire);
        this.CurrentHero = (parameters[1] as Hero);
        Diagnostics.Assert(null != this.CurrentEmpire, "[FleetChoiceScreen] Show : Invalid frist parameter. This must be an empire.");
        Diagnostics.Assert(null != this.CurrentHero, "[FleetChoiceScreen] Show : Invalid second parameter. This must be an hero.");
        ReadOnlyCollection<Fleet> fleets = this.CurrentEmpire.DepartmentOfDefense.Fleets;
        // Counts only non-null fleets; the rows map to them in order.
        int num = 0;
        for (int i = 0; i < fleets.Count; i++)
        {
            if (fleets[i] != null)
            {
                num++;
            }
        }
        if (this.FleetTable.GetChildrenControls().Count < num)
        {
            for (int j = this.FleetTable.GetChildrenControls().Count; j < num; j++)
            {
                Transform transform;
                if (DLC.ExpansionPack.Activated)
                {
                    transform = (UnityEngine.Object.Instantiate(this.FleetLinePrefabXp1) as Transform);
                }
                else
                {
                    transform = (UnityEngine.Object.Instantiate(this.FleetLinePrefab) as Transform);
                }
                // The prefab is chosen by whether the expansion is active; existing pooled rows
                // keep the prefab they were made from.
                transform.parent = null;
                transform.parent = this.FleetTable.transform;
                transform.name = "Fleet" + (j + 1);
                transform.GetComponent<AGEcontrol>().Init();
            }
        }
        int num2 = 0;
        for (int k = 0; k < this.FleetTable.GetChildrenControls().Count; k++)
        {
            if (k < num)
            {
                this.FleetTable.GetChildrenControls()[k].Visible = true;
                FleetLine component = this.FleetTable.GetChildrenControls()[k].GetComponent<FleetLine>();
                component.Init();
                component.SelectionToggle.Visible = false;
                component.SelectionButton.Visible = true;
                component.SelectionButton.OnActivateMethod = "OnSelectLineCB";
                component.SelectionButton.OnActivateObject = base.gameObject;
                // Skips null fleet slots so num2 stays the real index into Fleets, which
                // OnSelectLineCB uses.
                while (num2 < fleets.Count && fleets[num2] == null)
                {
                    num2++;
                }
                component.SelectionButton.OnActivateData = num2.ToString();
                Hero hero = fleets[num2].Hero;
                // A fleet is greyed out when its hero cannot be reassigned or when its orbit has
                // an encounter involving its own empire.
                if (hero != null && !hero.CanChangeAssignation)
                {
                    component.SelectionButton.Enable = false;
                    component.AGEcontrol.LocalAlpha = 0.5f;
                }
                else if (fleets[num2].Orbit != null && fleets[num2].Orbit.EncounterBits.AnyOn(fleets[num2].Empire.Bit))
                {
                    component.SelectionButton.Enable = false;
                    component.AGEcontrol.LocalAlpha = 0.5f;
                }
                else
                {
                    component.SelectionButton.Enable = true;
                    component.AGEcontrol.LocalAlpha = 1f;
                }
                // num2 moves past this fleet only after its content is set.
                component.SetContent(fleets[num2++]);
                component.HeroZone.Enable = false;
                HeroCard component2 = component.HeroZone.GetComponent<HeroCard>();
                component2.ChangeButton.Visible = false;
                component2.Image.Tooltip = string.Empty;
            }
            else
            {
                this.FleetTable.GetChildrenControls()[k].Visible = false;
            }
        }
        this.FleetTableSW.ResetUp();
    }

    public override void Hide(bool instant)
    {
        base.Hide(instant);
    }

    public void OnSelectLineCB(GameObject obj)
    {
        AGEcontrolButton component = obj.GetComponent<AGEcontrolButton>();
        int index = int.Parse(component.OnActivateData);
        // The index refers to the whole Fleets list, null slots included.
        this.AcademyScreen.AcknowledgeFleetAssignment(this.CurrentHero, this.CurrentEmpire.DepartmentOfDefense.Fleets[index]);
        this.Hide(false);
    }

    public void OnCancelCB(GameObject obj)
    {
        this.Hide(false);
    }
}
