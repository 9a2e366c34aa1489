/*
 * Builds a tabbed options panel in Load, with one toggle and one tab panel for each options
 * service that resolves, both stored under the category name. Show backs up every tab, disables
 * Apply and shows only the current category. Toggles call OnTabSwitch to swap the visible panel.
 * Option changes call OnOptionChangeCB, which enables Apply. Load must run before Show, Backup,
 * Cancel or OnTabSwitch, because they read the maps it fills.
 */
using System.Collections.Generic;
using UnityEngine;

public class GameOptionsPanel : _Panel
{
    public AGEcontrol TabTogglesTable;
    public AGEcontrol TabPanelsContainer;
    public AGEcontrolButton ApplyButton;
    
    private Dictionary<string, AGEcontrolToggle> tabTogglesMap;
    private Dictionary<string, OptionsTabPanel> tabPanelsMap;
    /// <summary>
    /// Cleared by Show and set by the first option change after it, so Apply is enabled at most
    /// once per showing.
    /// </summary>
    private bool somethingChanged = false;
    /// <summary>
    /// Set in Load to the first tab that gets created, then kept across Show calls so the last
    /// selected tab reopens.
    /// </summary>
    private string currentCategory;
    
    public PauseMenuPanel PauseMenuPanel;
    public Transform OptionsTabTogglePrefab;
    public Transform OptionsTabPanelPrefab;
    
    public GameOption[] GraphicsOptions { get; private set; }

    public void Backup()
    {
        foreach (var tab in tabPanelsMap) tab.Value.Backup();
    }

    public void Cancel()
    {
        foreach (var tab in tabPanelsMap) tab.Value.Cancel();
    }

    public override void Load()
    {
        base.Load();
        
        // Create toggles and panels for the tabs.

        tabTogglesMap = new Dictionary<string, AGEcontrolToggle>();
        tabPanelsMap = new Dictionary<string, OptionsTabPanel>();

        var optionsTabMap = new Dictionary<string, IService>
        {
            {"Gameplay", _Services.GetService<IGameOptionsService>()},
            {"Graphics", _Services.GetService<IVideoOptionsService>()},
            {"Audio", _Services.GetService<IAudioOptionsService>()}
        };
        
        var counter = 0;
        foreach (var pair in optionsTabMap)
        {
            var key = pair.Key;
            var value = pair.Value;
            // A service that resolves to null gets no toggle, no panel and no map entry.
            if (value == null) continue;
            if (string.IsNullOrEmpty(currentCategory)) currentCategory = key;
            
            // Create toggle.

            var newTabToggle = Instantiate(OptionsTabTogglePrefab) as Transform; 
            newTabToggle.parent = TabTogglesTable.transform;
            // The counter rises only for tabs that are created, so names stay consecutive: with no
            // video service, Audio becomes Toggle1.
            newTabToggle.name = "Toggle" + counter;
            
            var newTabToggleControl = newTabToggle.GetComponent<AGEcontrolToggle>();
            newTabToggleControl.Text = "%TabToggle" + key + "Title";
            newTabToggleControl.Tooltip = "General:TabToggle" + key;
            newTabToggleControl.Init();
            
            tabTogglesMap.Add(key, newTabToggleControl);
            
            // The toggle invokes OnTabSwitch on this object by method name, passing the category
            // key as OnSwitchData.
            newTabToggleControl.OnSwitchMethod = "OnTabSwitch";
            newTabToggleControl.OnSwitchObject = gameObject;
            newTabToggleControl.OnSwitchData = key;

            // Create panel.

            var newTabPanel = Instantiate(OptionsTabPanelPrefab) as Transform;
            newTabPanel.parent = TabPanelsContainer.transform;
            newTabPanel.name = "Panel" + counter;

            var optionsTabPanelControl = newTabPanel.GetComponent<OptionsTabPanel>();
            optionsTabPanelControl.Init(gameObject, value);
            tabPanelsMap.Add(key, optionsTabPanelControl);

            // GraphicsOptions stays null unless a video service was found.
            if (value is IVideoOptionsService)
            {
                GraphicsOptions = optionsTabPanelControl.GameOptions;
            }

            counter++;
        }
    }

    public override void Show(params object[] parameters)
    {
        base.Show();

        Backup();
        Refresh();
        
        somethingChanged = false;
        ApplyButton.Enable = false;

        foreach (var tab in tabPanelsMap)
        {
            if (tab.Key == currentCategory) tab.Value.Show();
            else tab.Value.Hide();
        }

        foreach (var pair in tabTogglesMap)
        {
            pair.Value.State = pair.Key == currentCategory;
        }
    }

    public override void Hide()
    {
        base.Hide();
    }

    public void Refresh()
    {;}

    public void OnTabSwitch(GameObject obj)
    {
        var toggleControl = obj.GetComponent<AGEcontrolToggle>();
        // Clicking the tab that is already current skips the hide and show but still resyncs the
        // toggles below, so that toggle stays on.
        if (toggleControl.OnSwitchData != currentCategory)
        {
            tabPanelsMap[currentCategory].Hide();
            currentCategory = toggleControl.OnSwitchData;
            tabPanelsMap[currentCategory].Show();
        }

        foreach (var pair in tabTogglesMap)
        {
            pair.Value.State = pair.Value == toggleControl;
        }
    }

    public void OnOptionChangeCB(GameOption gameOption)
    {
        if (!somethingChanged)
        {
            somethingChanged = true;
            ApplyButton.Enable = true;
        }
    }
}
