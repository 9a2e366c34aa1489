using Xml.Schema.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Parameter = Cyrotor.Unity.Gui.Parameter;
using StaticString = Cyrotor.StaticString;
using Cyrotor;
using Cyrotor.Unity;
using Cyrotor.Unity.Audio;
using Cyrotor.Unity.Content;
using Cyrotor.Unity.Framework;
using Cyrotor.Unity.Game;
using Cyrotor.Unity.Game.Creature;
using Cyrotor.Unity.Gui;
using Cyrotor.Unity.Gui.Quest;
using Cyrotor.Unity.Localization;
using Cyrotor.Unity.Localization.Editor;
using Cyrotor.Unity.Navigation;
using Cyrotor.Unity.Removables;
using Cyrotor.Unity.Scenes;
using Cyrotor.Unity.Session;
using Cyrotor.Unity.Simulation;
using Cyrotor.Unity.Simulation.Advanced;
using Cyrotor.Unity.Simulation.Editor;
using Cyrotor.Unity.UnitTesting;
using Cyrotor.Unity.Xml.Schema;
using Cyrotor.Xml;
using Cyrotor.Xml.Serialization;
using Cyrotor.Xml.Serialization.Compatibility;
using Cyrotor.Xml.Template;
using Cyrotor.Xml.Unity;
using Cyrotor.Xml.Unity.Gui;
using Cyrotor.Xml.Unity.Gui.Quest;
using Cyrotor.Xml.Unity.Localization;
using Cyrotor.Xml.Unity.Removables;
using Cyrotor.Xml.Unity.Scenes;
using Cyrotor.Xml.Unity.Simulation;
using Cyrotor.Xml.Unity.Simulation.Advanced;
using Cyrotor.Xml.Unity.Simulation.Editor;
using Cyrotor.Xml.Unity.UnitTesting;
using Cyrotor.Xml.Unity.Xml.Schema;

/// <summary>
/// Shows a prebuilt ability tree image for one hero class.
/// </summary>
public class HeroAbilityTreePanel : _ModalPanel
{
    public HeroInspectionPanel HeroInspectionPanel;

    public AGEcontrol AbilityTree;

    private string HeroClass;

    public HeroAbilityTreePanel()
    {
    }

    public override void Load()
    {
        base.Load();
    }

    public override void LoadGame()
    {
        base.LoadGame();
    }

    public override void UnloadGame()
    {
        base.UnloadGame();
    }

    /// <summary>
    /// Overload taking the hero class name, which forms part of the texture path.
    /// </summary>
    public void Show(string name)
    {
        base.Show(new object[0]);
        this.HeroClass = name;
        this.Refresh();
    }

    public override void Hide(bool instant)
    {
        base.Hide(instant);
    }

    public void Refresh()
    {
        // Falls back to "english" when Steam is not available.
        string language = "english";
        Steamworks.SteamApps steamApps = Steamworks.SteamAPI.SteamApps;
        if (steamApps != null)
        {
            language = steamApps.GetCurrentGameLanguage();
        }
        // Path: HeroClass + class + AbilityTree, an _Xp1 suffix with the expansion, then the Steam
        // language name.
        if (DLC.ExpansionPack.Activated)
        {
            this.AbilityTree.Image = AGEmanager.Instance.FindDynamicTexture("Gui/DynamicBitmaps/HeroAbilities/HeroClass" + this.HeroClass + "AbilityTree_Xp1_" + language, false);
        }
        else
        {
            this.AbilityTree.Image = AGEmanager.Instance.FindDynamicTexture("Gui/DynamicBitmaps/HeroAbilities/HeroClass" + this.HeroClass + "AbilityTree_" + language, false);
        }
    }

    public void OnCloseCB(GameObject obj)
    {
        this.Hide(false);
    }

    protected override void Update()
    {
        base.Update();
    }
}
