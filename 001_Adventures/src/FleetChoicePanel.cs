/*
 * Lets the player pick one of an empire's fleets for a hero from the academy. Show expects the
 * empire and the hero as its first two parameters. It makes sure there is one line per non-null
 * fleet and binds each line to a fleet. Each line stores that fleet's real index in Fleets as its
 * button data. OnSelectLineCB reads the index back, hands the hero and fleet to AcademyScreen, and
 * closes the panel.
 */
using System;
using System.Collections.ObjectModel;
using UnityEngine;
using Cyrotor;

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
        // Registers this panel statically on FleetLine when the panel loads.
        FleetLine.FleetChoicePanel = this;
    }

    public override void UnloadGame()
    {
        base.UnloadGame();
        this.CurrentEmpire = null;
        this.CurrentHero = null;
        this.FleetTable.DestroyAllChildren();
    }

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
        int fleetCount = 0;
        // Null slots in Fleets get no line, so the count covers real fleets only.
        for (int i = 0; i < fleets.Count; i++)
        {
            if (fleets[i] != null)
            {
                fleetCount++;
            }
        }
        // Lines are only added, never destroyed. The expansion pack selects which prefab is used,
        // and spare lines from earlier showings are hidden below.
        if (this.FleetTable.GetChildrenControls().Count < fleetCount)
        {
            for (int j = this.FleetTable.GetChildrenControls().Count; j < fleetCount; j++)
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
                transform.parent = null;
                transform.parent = this.FleetTable.transform;
                // Names are 1-based, for example "Fleet1" for the first line.
                transform.name = "Fleet" + (j + 1);
                transform.GetComponent<AGEcontrol>().Init();
            }
        }
        int fleetIndex = 0;
        for (int k = 0; k < this.FleetTable.GetChildrenControls().Count; k++)
        {
            if (k < fleetCount)
            {
                this.FleetTable.GetChildrenControls()[k].Visible = true;
                FleetLine fleetLine = this.FleetTable.GetChildrenControls()[k].GetComponent<FleetLine>();
                fleetLine.Init();
                fleetLine.SelectionToggle.Visible = false;
                fleetLine.SelectionButton.Visible = true;
                // Uses the plain button, not the toggle, so one click chooses the fleet.
                fleetLine.SelectionButton.OnActivateMethod = "OnSelectLineCB";
                fleetLine.SelectionButton.OnActivateObject = base.gameObject;
                // Skips null fleet slots so fleetIndex stays the real index into Fleets, which
                // OnSelectLineCB uses.
                while (fleetIndex < fleets.Count && fleets[fleetIndex] == null)
                {
                    fleetIndex++;
                }
                fleetLine.SelectionButton.OnActivateData = fleetIndex.ToString();
                Hero hero = fleets[fleetIndex].Hero;
                // A line is dimmed to half alpha and disabled when its hero cannot change
                // assignment, or when its orbit has the encounter bit of the fleet's empire set.
                if (hero != null && !hero.CanChangeAssignation)
                {
                    fleetLine.SelectionButton.Enable = false;
                    fleetLine.AGEcontrol.LocalAlpha = 0.5f;
                }
                else if (fleets[fleetIndex].Orbit != null && fleets[fleetIndex].Orbit.EncounterBits.AnyOn(fleets[fleetIndex].Empire.Bit))
                {
                    fleetLine.SelectionButton.Enable = false;
                    fleetLine.AGEcontrol.LocalAlpha = 0.5f;
                }
                else
                {
                    fleetLine.SelectionButton.Enable = true;
                    fleetLine.AGEcontrol.LocalAlpha = 1f;
                }
                // fleetIndex moves past this fleet only after its content is set.
                fleetLine.SetContent(fleets[fleetIndex++]);
                // The hero card on the line is display-only here: its zone is disabled, its change
                // button hidden and its image tooltip cleared.
                fleetLine.HeroZone.Enable = false;
                HeroCard heroCard = fleetLine.HeroZone.GetComponent<HeroCard>();
                heroCard.ChangeButton.Visible = false;
                heroCard.Image.Tooltip = string.Empty;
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
        AGEcontrolButton button = obj.GetComponent<AGEcontrolButton>();
        int index = int.Parse(button.OnActivateData);
        // The index is read back against the current Fleets collection.
        this.AcademyScreen.AcknowledgeFleetAssignment(this.CurrentHero, this.CurrentEmpire.DepartmentOfDefense.Fleets[index]);
        this.Hide(false);
    }

    public void OnCancelCB(GameObject obj)
    {
        this.Hide(false);
    }
}
