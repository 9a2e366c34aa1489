/*
 * Lets the player pick galaxy generation options from drop lists and records the choices into the
 * game's galaxy configuration and an XML settings file. Load reads the option definitions as XML
 * and builds one labelled drop-list row per option, so it must run before Show, LoadSettings or
 * any callback. All maps are keyed by option name. A drop-list pick is mapped back to its raw
 * value by position and may trigger a matching On<Option>Change method found by reflection. Base
 * options are recorded as soon as they change; advanced options are recorded only on Apply and
 * revert on Cancel.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System.Xml;

public class GalaxySetupScreen : _Screen
{
    public NewGameScreen NewGameScreen;

    public AGEcontrol ApplyButton;

    public AGEcontrol CancelButton;

    public AGEcontrol ResetButton;

    public AGEcontrol CloseButton;

    public AGEcontrol BaseOptionsContainer;

    public AGEcontrol AdvancedOptionsContainer;

    public Transform OptionGroupPrefab;

    public Transform OptionGroupLargePrefab;


    public TextAsset GalaxyOptions;
    /// <summary>
    /// Option name to its raw value names in XML order; the positions match the drop list's
    /// ItemsList, which OnOptionChangeCB relies on.
    /// </summary>
    private Dictionary<string, List<string>> generationOptions;
    /// <summary>
    /// Values from each option's Default attribute; options without one are absent here and are not
    /// touched by the advanced reset.
    /// </summary>
    private Dictionary<string, string> defaultSettings;
    /// <summary>
    /// Current raw selection per option, seeded from the defaults. This is what RecordSettings
    /// writes, so an option with no default that was never picked is left out of the saved
    /// configuration.
    /// </summary>
    private Dictionary<string, string> generationSettings;
    /// <summary>
    /// Filled only for option rows whose prefab has a child whose name ends in "DropList".
    /// </summary>
    private Dictionary<string, AGEcontrolDropList> settingsDropLists;
    private List<string> baseOptions;
    private List<string> advancedOptions;


    /// <summary>
    /// Consult mode is read-only: Close replaces Apply, Cancel and Reset, and every option row is
    /// disabled and dimmed to 0.8 alpha; passing false restores full alpha and enables them again.
    /// </summary>
    public void SetConsultMode(bool consult)
    {
        this.ApplyButton.Visible = !consult;
        this.CancelButton.Visible = !consult;
        this.ResetButton.Visible = !consult;
        this.CloseButton.Visible = consult;

        for (int i = 0; i < BaseOptionsContainer.GetChildrenControls().Count; i++)
        {
            BaseOptionsContainer.GetChildrenControls()[i].Enable = !consult;
            if (consult) BaseOptionsContainer.GetChildrenControls()[i].LocalAlpha = 0.8f; else BaseOptionsContainer.GetChildrenControls()[i].LocalAlpha = 1.0f;
        }

        for (int i = 0; i < AdvancedOptionsContainer.GetChildrenControls().Count; i++)
        {
            AdvancedOptionsContainer.GetChildrenControls()[i].Enable = !consult;
            if (consult) AdvancedOptionsContainer.GetChildrenControls()[i].LocalAlpha = 0.8f; else AdvancedOptionsContainer.GetChildrenControls()[i].LocalAlpha = 1.0f;
        }
    }


    public override void Load()
    {
        generationOptions = new Dictionary<string, List<string>>();
        defaultSettings = new Dictionary<string, string>();
        generationSettings = new Dictionary<string, string>();
        settingsDropLists = new Dictionary<string, AGEcontrolDropList>();
        baseOptions = new List<string>();
        advancedOptions = new List<string>();

        // An assigned TextAsset takes precedence; the options file on disk is read only when none
        // is set.
        string fileContents = string.Empty;

        if ((null != GalaxyOptions))
        {
            fileContents = GalaxyOptions.text;
        }
        else
        {
            string path = GalaxyGeneratorPlugin.Path.GetFullModifiedPath(GalaxyGeneratorPlugin.GalaxyOptionsPath);
            using (StreamReader sr = File.OpenText(path))
            {
                fileContents = sr.ReadToEnd();
            }
        }

        XmlDocument xmlDoc = new XmlDocument();
        // With no resolver, external DTDs and entities referenced by the options file are not
        // fetched.
        xmlDoc.XmlResolver = null;
        xmlDoc.LoadXml(fileContents);

        // Base options are built before advanced ones. A Default on an option name that appears
        // twice, in either section, makes Dictionary.Add throw.
        BuildOptions( xmlDoc.GetElementsByTagName("BaseOptions"), true);
        BuildOptions( xmlDoc.GetElementsByTagName("AdvancedOptions"), false);
    }
    public override void Show(params object[] parameters)
    {
        base.Show();
        // Only advanced options are refreshed from the stored configuration; base drop lists keep
        // what they show.
        LoadSettings(false, true);
    }
    /// <summary>
    /// Copies stored galaxy configuration values into the drop lists and the working settings,
    /// filtered by section. A key that belongs to neither section is skipped. Each matching key
    /// needs an entry in settingsDropLists or the indexer throws.
    /// </summary>
    public void LoadSettings( bool applyBase, bool applyAdvanced)
    {
        IGameManagementService gms = _Services.GetService<IGameManagementService>();
        Diagnostics.Assert(null != gms);
        Diagnostics.Assert(null != gms.GameInfo);
        Diagnostics.Assert(null != gms.GameInfo.GalaxyConfiguration);

        foreach (KeyValuePair<string, string> pair in gms.GameInfo.GalaxyConfiguration)
        {
            string option = pair.Key;
            if ((baseOptions.Contains(option) && applyBase) || (advancedOptions.Contains(option) && applyAdvanced))
            {
                // Drop lists show localization keys: a stored value "X" is displayed as "%XTitle",
                // the same form BuildOptions gives the list items.
                settingsDropLists[option].Text = "%" + pair.Value + "Title";
                generationSettings[option] = pair.Value;
            }
        }
    }
    /// <summary>
    /// Restores defaults for advanced options only; nothing is recorded until Apply.
    /// </summary>
    public void OnResetAdvancedOptionsCB(GameObject ob)
    {
        foreach (KeyValuePair<string, string> pair in defaultSettings)
        {
            string option = pair.Key;
            if (advancedOptions.Contains(option))
            {
                settingsDropLists[option].Text = "%" + pair.Value + "Title";
                generationSettings[option] = pair.Value;
            }
        }
    }
    /// <summary>
    /// Called with the drop list's game object. OnSelectionData carries the option name set in
    /// BuildOptions.
    /// </summary>
    public void OnOptionChangeCB(GameObject ob)
    {
        AGEcontrolDropList dropList = ob.GetComponent<AGEcontrolDropList>();
        if (null != dropList)
        {
            // The displayed text is a "%valueTitle" key, so its position in ItemsList gives the
            // raw value. For example, with items "%ATitle" and "%BTitle" and text "%BTitle", index
            // is 1 and the raw value is generationOptions[option][1], "B". If no item matches,
            // nothing changes.
            int index = 0;
            foreach (string item in dropList.ItemsList)
            {
                if (item.Equals(dropList.Text))
                {
                    generationSettings[dropList.OnSelectionData] = generationOptions[dropList.OnSelectionData][index];
                    // Base options take effect immediately, before the hook below runs; advanced
                    // ones wait for Apply.
                    if (baseOptions.Contains(dropList.OnSelectionData))
                    {
                        RecordSettings();
                        OnGalaxyConfigurationChange();
                    }

                    // The hook name is built from the option name and matched case-insensitively.
                    // For option "EmpiresNumber" it resolves to OnEmpiresNumberChange. A matching
                    // method must take one string, the raw value, or Invoke throws.
                    string fnName = "On" + dropList.OnSelectionData + "Change";
                    System.Reflection.MethodInfo mi = typeof(GalaxySetupScreen).GetMethod(fnName, System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.IgnoreCase |
                        System.Reflection.BindingFlags.InvokeMethod);
                    if (mi != null) { mi.Invoke(this, new System.Object[] { generationOptions[dropList.OnSelectionData][index] }); }

                    break;
                }
                ++index;
            }
        }
    } 
    /// <summary>
    /// Leaves for the new game screen, then records every option, base and advanced, and
    /// invalidates the session's galaxy configuration.
    /// </summary>
    public void OnApplyCB(GameObject ob)
    {
        SetScaleDown();
        Hide(false);

        NewGameScreen.SetScaleUp();

        IGuiService guiService = _Services.GetService<IGuiService>();
        guiService.Show(NewGameScreen.name);

        RecordSettings();
        OnGalaxyConfigurationChange();
    }
    public void OnGalaxyConfigurationChange()
    {
        ISessionManagementService sessionService = _Services.GetService<ISessionManagementService>();
        sessionService.Session.InvalidateGalaxyConfiguration();
    }
    /// <summary>
    /// Replaces the game's galaxy configuration with the working settings and writes them to the
    /// galaxy configuration file. Nothing is recorded or written while the game service has no
    /// GameInfo.
    /// </summary>
    public void RecordSettings()
    {
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService, "Failed to retrieve the game service.");

        if (null != gameService.GameInfo)
        {
            GalaxyConfiguration info = gameService.GameInfo.GalaxyConfiguration;
            // The configuration is cleared first, so options missing from generationSettings do
            // not keep old values.
            info.Clear();

            foreach (KeyValuePair<string, string> pair in generationSettings)
            {
                info.Add(pair.Key, pair.Value);
            }

            // save in xml file.
            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmldecl;
            xmldecl = doc.CreateXmlDeclaration("1.0", System.Text.Encoding.UTF8.WebName, string.Empty);
            // The file holds a GenerationSettings root with the xsi and xsd namespace declarations
            // and one child element per option, named by the option and holding its raw value.
            // Option names must therefore be valid XML element names, or CreateElement throws.
            XmlElement xmlOptions = doc.CreateElement("GenerationSettings");
            XmlAttribute attrib = doc.CreateAttribute("xmlns:xsi");
            attrib.Value = "http://www.w3.org/2001/XMLSchema-instance";
            xmlOptions.Attributes.Append(attrib);
            attrib = doc.CreateAttribute("xmlns:xsd");
            attrib.Value = "http://www.w3.org/2001/XMLSchema";
            xmlOptions.Attributes.Append(attrib);

            // attach fields
            foreach (KeyValuePair<string, string> pair in generationSettings)
            {
                XmlElement xmlElement = doc.CreateElement(pair.Key);
                xmlElement.InnerText = pair.Value;

                xmlOptions.AppendChild(xmlElement);
            }

            try
            {
                doc.AppendChild(xmldecl);
                doc.AppendChild(xmlOptions);

                string path = GalaxyGeneratorPlugin.Path.GetFullModifiedPath(GalaxyGeneratorPlugin.GalaxyConfigurationPath);
                doc.Save(path);
            }
            catch (System.Exception e)
            {
                throw e;
            }
        }
    }

    public override void MenuBack()
    {
        // Back acts as Cancel only while the Cancel button is enabled.
        if (CancelButton.Enable)
        {
            OnCancelCB(CancelButton.gameObject);
        }
    }

    public void OnCancelCB(GameObject ob)
    {
        // Reverts advanced options to the stored configuration before leaving; base options were
        // already recorded when they changed.
        LoadSettings(false, true);

        SetScaleDown();
        Hide(false);

        NewGameScreen.SetScaleUp();

        IGuiService guiService = _Services.GetService<IGuiService>();
        guiService.Show(NewGameScreen.name);
    }
    /// <summary>
    /// Expects the first element in the list to hold one node per option. Each option's name is the
    /// tag of its first child, its default is its Default attribute, and each child with a Name
    /// attribute adds one value. Because the value loop covers every child, the child that supplied
    /// the name also adds a value if it has a Name attribute.
    /// </summary>
    private void BuildOptions(XmlNodeList list, bool isBaseOption)
    {
        Diagnostics.Assert(null != list);

        Transform parentContainer = null;
        float offset = 0.0f;
        int i=0;
        foreach (XmlNode xmlNode in list[0].ChildNodes)
        {
            // Skips nodes whose names start with "#", such as text and comment nodes.
            if (!xmlNode.Name.StartsWith("#"))
            {
                string optionName = xmlNode.ChildNodes[0].Name;

                XmlAttribute attb = xmlNode.Attributes["Default"];
                if (null != attb)
                {
                    defaultSettings.Add(optionName, attb.Value);
                    generationSettings.Add(optionName, attb.Value);
                }

                // prepare list for given var
                if (isBaseOption) 
                {
                    this.baseOptions.Add(optionName);
                    parentContainer = BaseOptionsContainer.transform;
                }
                else 
                {
                    this.advancedOptions.Add(optionName);
                    parentContainer = AdvancedOptionsContainer.transform;
                }
                if (!this.generationOptions.ContainsKey(optionName)) { this.generationOptions.Add(optionName, new List<string>()); }

                // iterate through all values
                foreach (XmlNode valueNode in xmlNode.ChildNodes)
                {
                    Diagnostics.Assert(null != valueNode);

                    // Text and comment children have no attribute collection and are skipped with
                    // a warning.
                    if (null == valueNode.Attributes)
                    {
                        Diagnostics.LogWarning("Attributes are null for: "+valueNode.Name);
                        continue;
                    }

                    XmlAttribute attribValue = valueNode.Attributes["Name"];
                    if (null != attribValue)
                    {
                        this.generationOptions[optionName].Add(attribValue.Value);
                    }
                    else
                    {
                        Diagnostics.LogWarning("name attribute is null for: " + valueNode.Name);
                    }
                }

                // create generation option gui
                Transform prefab = OptionGroupPrefab;
                // Advanced rows use the large prefab when one is assigned; base rows always use
                // the normal one.
                if (parentContainer == AdvancedOptionsContainer.transform &&
                    OptionGroupLargePrefab != null)
                {
                    prefab = OptionGroupLargePrefab;
                }

                Transform child = Instantiate(prefab) as Transform;
                child.parent = parentContainer;
                child.name = i.ToString() + "OptionGroup"+optionName;

                AGEcontrol gen = child.GetComponent<AGEcontrol>();
                // Rows stack downward with a 5 unit gap. Offset and i restart on each call, so
                // base and advanced rows each begin at 0; with row heights of 30, rows sit at 0,
                // 35 and 70.
                gen.Position.x = 0;
                gen.Position.y = offset;
                offset += (gen.Position.height + 5);

                foreach (Transform grandChild in child)
                {
                    if (grandChild.name.EndsWith("Label"))
                    {
                        grandChild.GetComponent<AGEcontrol>().Text = "%" + optionName + "Title";
                        grandChild.GetComponent<AGEcontrol>().Tooltip = "General:" + optionName;
                    }
                    else if (grandChild.name.EndsWith("DropList"))
                    {
                        settingsDropLists[optionName] = grandChild.GetComponent<AGEcontrolDropList>();
                        settingsDropLists[optionName].OnSelectionObject = this.gameObject;
                        settingsDropLists[optionName].OnSelectionData = optionName;
                        // ToArray gives the drop list its own array, so the item text can be
                        // changed below while generationOptions keeps the raw values.
                        settingsDropLists[optionName].ItemsList = this.generationOptions[optionName].ToArray();
                        settingsDropLists[optionName].TooltipsList = new string[this.generationOptions[optionName].Count];

                        settingsDropLists[optionName].Tooltip = "General:" + optionName;

                        for (int j = 0; j < settingsDropLists[optionName].ItemsList.Length; j++)
                        {
                            // Each tooltip is built from the raw value before the item is turned
                            // into its "%valueTitle" key; reversing these two lines would wrap the
                            // key instead.
                            settingsDropLists[optionName].TooltipsList[j] = "General:" + settingsDropLists[optionName].ItemsList[j];
                            settingsDropLists[optionName].ItemsList[j] = "%" + settingsDropLists[optionName].ItemsList[j] + "Title";
                        }

                        if (defaultSettings.ContainsKey(optionName))
                        {
                            settingsDropLists[optionName].Text = "%" + this.defaultSettings[optionName] + "Title";
                            settingsDropLists[optionName].Tooltip = "General:" + optionName;
                        }
                        else
                        {
                            Diagnostics.LogWarning("Not default value for option " + optionName);
                        }
                    }
                }

                ++i;
            }
        }
    }
    /// <summary>
    /// Reached only through the reflective hook for the EmpiresNumber option. An empty value is
    /// ignored; any other value must parse as an integer, and the lobby is reopened with that
    /// count.
    /// </summary>
    private void OnEmpiresNumberChange(string value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            int count = System.Convert.ToInt32(value);
            ApplicationState_Lobby.Reopen(count);
        }
    }


}
