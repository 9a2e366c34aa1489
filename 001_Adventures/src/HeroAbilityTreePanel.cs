/*
 * Shows a static ability-tree image for one hero class. Show stores the class name and Refresh
 * loads the matching dynamic texture.
 */
using UnityEngine;
using Cyrotor;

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
        // Falls back to "english" when the Steam apps interface is unavailable.
        string language = "english";
        Steamworks.SteamApps steamApps = Steamworks.SteamAPI.SteamApps;
        if (steamApps != null)
        {
            language = steamApps.GetCurrentGameLanguage();
        }
        // The texture path is built from the hero class, an "_Xp1" part when the expansion pack is
        // active, and the language. For example, class X in english without the expansion gives
        // HeroClassXAbilityTree_english.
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
