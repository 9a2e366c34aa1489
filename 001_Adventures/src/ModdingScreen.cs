/*
 * Lets the player browse the public content and every enumerated modification, filter the list by
 * category tags, view a mod's details and thumbnails, and pick one to run. Load builds one list
 * line per modification once, Show resets the selection to Modification.Public, and clicks on a
 * line set Modification and redraw the details. Applying asks for confirmation; on OK the mod and
 * DLC choice are written to the registry and the application quits with its restart flag set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using UnityEngine;

public class ModdingScreen : _Screen
{
    public Modification Modification { get; private set; }

    /// <summary> Whether there is a modification to apply. </summary>
    public bool ModificationChange 
    { 
        // Compared with the running mod, or with Modification.Public when no mod is running: with
        // no running mod and Public selected it is false.
        get 
        {
            if (Modification.Current == null)
                return (Modification != Modification.Public);
            return (Modification != Modification.Current);
        }
    }

    public MainMenuScreen MainMenuScreen;

    public AGEcontrol ModCategoriesTable;
    public AGEcontrol ModListTable;
    public AGEcontrol ModThumbnailsTable;

    public Transform ModLinePrefab;
    public Transform ModThumbnailPrefab;

    public AGEcontrol DisplayModName;
    public AGEcontrol DisplayModAuthor;
    public AGEcontrol DisplayModWebsite;
    public AGEcontrol DisplayModCategory;
    public AGEcontrol DisplayModVersion;
    public AGEcontrol DisplayModLabels;
    public AGEcontrol DisplayModReleaseDate;
    public AGEcontrol DisplayModDescription;
    public AGEcontrol DisplayModReleaseNotes;

    public override void Hide(bool instant)
    {
        base.Hide(instant);
    }

    public override void Load()
    {
        base.Load();

        // Create available mods.
        this.AddModLine(Modification.Public);

        // Cleared so the next Show, which compares with Public, selects Public and draws its
        // details.
        this.Modification = null;
        Modification[] allModifications = Modification.Enumerate(true);
        foreach (Modification modification in allModifications)
            this.AddModLine(modification);

        // Filter elements.
        this.FilterModLinesByTag();
    }

    public override void Show(params object[] parameters)
    {
        base.Show(parameters);
        // The details are redrawn only when the selection differs from Public.
        if (this.Modification != Modification.Public)
        {
            this.Modification = Modification.Public;
            this.Display(Modification.Public);
        }
    }

    public override void MenuBack()
    {
        OnCancelCB(null);
    }

    protected void OnActivateModLineCB(GameObject ob)
    {
        // The data object is the modification stored on the button by AddModLine; anything else is
        // ignored.
        Modification modification = ob.GetComponent<AGEcontrolButton>().OnActivateDataObject as Modification;
        if (null == modification)
            return;

        if (this.Modification != modification)
        {
            this.Modification = modification;
            this.Display(modification);
        }
    }

    protected void OnApplyCB(GameObject ob)
    {
        // Nothing happens when the selection equals the running modification; the requester calls
        // its callbacks by name.
        if (this.ModificationChange)
            RequesterPanel.Instance.RequestOKCancel("%LaunchModTitle", this.gameObject, "OnApplyOkCB", "OnApplyCancelCB");
    }

    protected void OnCancelCB(GameObject ob)
    {
        // Returns to the main menu; the current selection is kept.
        MainMenuScreen.SetScaleUp();
        SetScaleDown();
        Hide(false);
        IGuiService guiService = _Services.GetService<IGuiService>();
        guiService.Show(MainMenuScreen.name);
    }

    protected void OnDoubleClickModLineCB(GameObject ob)
    {
        Modification modification = ob.GetComponent<AGEcontrolButton>().OnActivateDataObject as Modification;
        if (null == modification)
            return;

        if (this.Modification != modification)
        {
            this.Modification = modification;
            this.Display(modification);
        }

        // A double click selects the line and then asks to apply it.
        this.OnApplyCB(ob);

    }

    protected void OnToggleCategoryCB(GameObject ob)
    {
        AGEcontrolToggle toggle = ob.GetComponent<AGEcontrolToggle>();
        this.FilterModLinesByTag();
    }
    
    private void AddModLine(Modification modification)
    {
        // Does nothing when no line prefab is set.
        if (null != ModLinePrefab)
        {
            Transform modLineT = MonoBehaviour.Instantiate(ModLinePrefab) as Transform;
            modLineT.parent = ModListTable.transform;
            modLineT.name = "ModLine" + ModListTable.GetChildrenControls().Count.ToString();
            AGEcontrol ageModLine = modLineT.GetComponent<AGEcontrol>();
            ageModLine.Init();
            // Lines stay hidden until FilterModLinesByTag runs.
            ageModLine.Visible = false;

            ModLine modLine = ageModLine.GetComponent<ModLine>();
            Diagnostics.Assert(modLine != null, "[ModdingScreen] Load: <ModificationLine> component is null.");

            modLine.Modification = modification;

            // The line's Selection button is optional; without it the line cannot be clicked.
            if (null != modLine.Selection)
            {
                modLine.Selection.OnActivateObject = gameObject;
                modLine.Selection.OnDoubleClickObject = gameObject;
                modLine.Selection.OnActivateDataObject = modification;
            }
        }
    }

    private void Display(Modification modification)
    {
        Diagnostics.Assert(null != modification);

        this.DisplayModName.Text = modification.Name;
        this.DisplayModAuthor.Text = modification.Authors;
        this.DisplayModWebsite.Text = modification.Homepage;
        // The bool is appended as text, giving a localization key ending in True or False.
        this.DisplayModCategory.Text = "%ModCategoryStandalone" + modification.Standalone;
        this.DisplayModVersion.Text = modification.Version.ToString();
        this.DisplayModReleaseDate.Text = modification.ReleaseDate.ToShortDateString();
        this.DisplayModDescription.Text = modification.Description;
        this.DisplayModReleaseNotes.Text = modification.ReleaseNotes;

        string[] tags = modification.Tags;
        // Tags are joined with commas, so ["a", "b"] shows "a, b"; a null or empty array shows the
        // localized "none" label.
        if (tags != null && tags.Length > 0)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < tags.Length; i++)
            {
                if (i > 0) builder.Append(", ");
                builder.Append(tags[i]);
            }
            this.DisplayModLabels.Text = builder.ToString();
        }
        else AGEcontrol.Localiser.LocalizeString("%ModLabelNoneTitle", out this.DisplayModLabels.Text);

        if (null != ModThumbnailsTable && null != ModThumbnailPrefab)
        {
            this.ModThumbnailsTable.DestroyAllChildren();

            // Stops the thumbnail loading of any previously shown mod so its images are not added
            // to the emptied table.
            this.StopAllCoroutines();
            this.StartCoroutine(this.DisplayThumbnailAsync(modification));
        }
    }

    private IEnumerator DisplayThumbnailAsync(Modification modification)
    {
        if (modification.Thumbnails != null)
        {
            for (int i = 0; i < modification.Thumbnails.Length; i++)
            {
                // The path is built by plain concatenation, with no separator added between folder
                // and file name.
                string url = modification.Path + modification.Thumbnails[i];
                if (File.Exists(url))
                {
                    // Loaded through a file URL with forward slashes, polled once per frame until
                    // done.
                    WWW www = new WWW("file://" + url.Replace('\\', '/'));
                    while (!www.isDone) 
                        yield return null;

                    Transform thumbnailT = MonoBehaviour.Instantiate(ModThumbnailPrefab) as Transform;
                    thumbnailT.parent = ModThumbnailsTable.transform;
                    thumbnailT.name = "ModThumbnail" + ModListTable.GetChildrenControls().Count.ToString();
                    AGEcontrol thumnailC = thumbnailT.GetComponent<AGEcontrol>();
                    thumnailC.Init();
                    thumnailC.Visible = true;

                    AGEcontrolLabel thumbnailL = thumbnailT.GetComponent<AGEcontrolLabel>();
                    if (null != thumbnailL)
                        thumbnailL.Image = www.texture;

                    // Waits a quarter second before loading the next thumbnail.
                    yield return new WaitForSeconds(0.25f);
                }
            }
        }
    }

    /// <summary>
    /// Shows every line, then each checked category hides the lines lacking its tag, so with two
    /// categories checked only lines having both tags stay visible. A line whose Tags is null is
    /// hidden whenever any category is checked.
    /// </summary>
    private void FilterModLinesByTag()
    {
        List<AGEcontrol> modLintsChildrens = ModListTable.GetChildrenControls();

        // Try to make visible each controls.
        for (int i = 0; i < modLintsChildrens.Count; i++)
            modLintsChildrens[i].GetComponent<AGEcontrol>().Visible = true;

        // Look each enable category button.
        if (null != ModCategoriesTable)
        {
            List<AGEcontrol> modCategoriesChildrens = ModCategoriesTable.GetChildrenControls();
            for (int i = 0; i < modCategoriesChildrens.Count; i++)
            {
                AGEcontrolToggle toggle = modCategoriesChildrens[i].GetComponent<AGEcontrolToggle>();
                if (null == toggle)
                    continue;

                string tag = toggle.OnSwitchData;
                if (toggle.State == true)
                {
                    for (int j = 0; j < modLintsChildrens.Count; j++)
                    {
                        ModLine modLine = modLintsChildrens[j].GetComponent<ModLine>();
                        bool filter = true;
                        if (modLine.Modification.Tags != null)
                        {
                            foreach (string tagLie in modLine.Modification.Tags)
                            {
                                if (tagLie.Equals(tag))
                                {
                                    filter = false;
                                    break;
                                }
                            }
                        }
                        if (filter)
                            modLintsChildrens[j].GetComponent<AGEcontrol>().Visible = false;
                    }
                }
            }
        }
    }

    private void OnApplyCancelCB()
    {
        // Same as OnCancelCB: the player goes back to the main menu.
        MainMenuScreen.SetScaleUp();
        SetScaleDown();
        Hide(false);
        IGuiService guiService = _Services.GetService<IGuiService>();
        guiService.Show(MainMenuScreen.name);
    }

    private void OnApplyOkCB()
    {
        string[] arguments = System.Environment.GetCommandLineArgs();
        // The first command-line argument is kept as the name of the application to restart.
        string applicationName = arguments[0];

        // The registry is written only when the selection differs from the running mod; without a
        // requested DLC the default DLC name is stored.
        if (this.Modification != null && this.Modification != Modification.Current)
        {
            Application.Registry.SetValue(Application.RE_CurrentMod, this.Modification.ModDir);

            // HOTFIX#9313 : Activate another DLC when selecting another MOD.
            if (!string.IsNullOrEmpty(this.Modification.RequestedDLCName))
                Application.Registry.SetValue(Application.RE_CurrentDLC, this.Modification.RequestedDLCName);
            else
                Application.Registry.SetValue(Application.RE_CurrentDLC, Application.DefaultDLCName);
        }

        // Leaves full screen before quitting, at the same resolution.
        if (Screen.fullScreen)
            Screen.SetResolution(Screen.width, Screen.height, false);

        UnityEngine.Application.Quit();
        Application.RestartApplicationName = applicationName;
        Application.MustRestartApplication = true;
    }
}
