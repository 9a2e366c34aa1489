/*
 * Edits a copy of a faction: its name, author, description, affinity, affinity mapping and trait
 * list, within a point budget set by the affinity's cost. Load indexes every trait once by family
 * and by root group, fills the two affinity drop lists and creates one toggle per family that has
 * a visible trait. Show clones the faction it is given and refreshes the controls from it. The UI
 * callbacks then change the clone's comma-joined trait list and refresh the lists, the points and
 * the accept button. The shared somethingChanged flag decides whether accepting is allowed and
 * whether cancelling asks for confirmation. Apply writes the clone to the faction datatable and
 * updates matching local players; apply and cancel both return to EmpireChoiceScreen.
 */
using System;
using System.Collections.Generic;
using Cyrotor;
using UnityEngine;
using static AGEcontrol;

public class CustomFactionsScreen : _Screen
{
    /// <summary>
    /// Screen returned to on apply or cancel; apply also sets its CurrentFaction to the edited
    /// faction's name.
    /// </summary>
    public EmpireChoiceScreen EmpireChoiceScreen;

    /// <summary>
    /// Handed to both trait lists in Load as their row template.
    /// </summary>
    public Transform FactionTraitPrefab;

    /// <summary>
    /// Instantiated once for each family that has a visible trait, as a toggle under
    /// FamilyTogglesTable.
    /// </summary>
    public Transform FactionTraitCategoryPrefab;

    public AGEcontrolLabel CustomFactionImage;

    public AGEcontrolTextField CustomFactionNameInput;

    public AGEcontrolDropList CustomFactionAffinity;

    public AGEcontrolDropList CustomFactionAffinityMapping;

    public AGEcontrolTextField CustomFactionAuthorInput;

    public AGEcontrolScrollView CustomFactionDescriptionTextSW;

    public AGEcontrolTextArea CustomFactionDescriptionText;

    public AGEcontrol FamilyTogglesTable;

    public TraitsList AvailableTraits;

    public TraitsList SelectedTraits;

    public AGEcontrol PointsValue;

    public AGEcontrolButton AcceptButton;

    public AGEcontrolButton CancelButton;

    /// <summary>
    /// Set by every edit callback, and by AddTrait and RemoveTrait when the trait list really
    /// changes. IsAcceptValid, the add and remove callbacks and OnCancelCB all read it.
    /// </summary>
    private bool somethingChanged;

    private IDatatable<Trait> traitDatatable;

    /// <summary>
    /// Maps a family name to every non-affinity trait name in it, hidden ones included, in
    /// datatable order; its keys drive the family toggles.
    /// </summary>
    private Dictionary<string, List<string>> familyMap;

    /// <summary>
    /// Maps a root trait name to its group: the root first, then the traits whose Root names it, in
    /// datatable order.
    /// </summary>
    private Dictionary<string, List<string>> rootMap;

    /// <summary>
    /// Holds the visible affinities, index-aligned with affinityNames and affinityTooltips, so a
    /// drop list selection index picks the matching Affinity.
    /// </summary>
    private List<Affinity> affinities;

    private List<string> affinityNames;

    private List<string> affinityTooltips;

    /// <summary>
    /// Holds the visible affinity mappings, index-aligned with their name and tooltip lists in the
    /// same way as the affinities.
    /// </summary>
    private List<AffinityMapping> affinityMappings;

    private List<string> affinityMappingNames;

    private List<string> affinityMappingTooltips;

    /// <summary>
    /// Maps a family key to its toggle; only families with a visible trait get an entry.
    /// </summary>
    private Dictionary<string, AGEcontrolToggle> familyToggles;

    public string CurrentFamily { get; private set; }

    public Faction CurrentFaction { get; private set; }

    public bool NewFaction { get; set; }

    public Faction[] Factions { get; private set; }

    /// <summary>
    /// The faction passed to Show, which is never edited; OnApplyCB removes it from the datatable
    /// when it replaces an existing faction.
    /// </summary>
    private Faction Reference { get; set; }

    /// <summary>
    /// Snapshot taken in Show that IsNameValid checks against; Factions is the one taken in Load.
    /// </summary>
    private Faction[] factions;

    /// <summary>
    /// Sum of the rounded costs of the selected traits, recomputed by RefreshSelectedTraits.
    /// </summary>
    private int currentPoints;

    /// <summary>
    /// Budget equal to the current affinity's cost rounded, set by RefreshFactionInfo.
    /// </summary>
    private int maxPoints;

    /// <summary>
    /// Builds the lookup tables once per screen load; Show depends on it having set CurrentFamily
    /// and familyToggles.
    /// </summary>
    public override void Load()
    {
        // Both text inputs accept only the characters listed in the localized %ValidFactionChars
        // string.
        Localiser.LocalizeString("%ValidFactionChars", out this.CustomFactionNameInput.ValidChars);
        Localiser.LocalizeString("%ValidFactionChars", out this.CustomFactionAuthorInput.ValidChars);

        Faction[] factions = _Datatables.GetDatatable<IDatatable<Faction>>().GetValues();
        Diagnostics.Assert(null != factions);

        this.Factions = factions;
        this.traitDatatable = _Datatables.GetDatatable<IDatatable<Trait>>();
        this.CurrentFaction = null;
        this.AvailableTraits.Load(this.FactionTraitPrefab);
        this.SelectedTraits.Load(this.FactionTraitPrefab);
        this.familyMap = new Dictionary<string, List<string>>();
        this.rootMap = new Dictionary<string, List<string>>();
        this.affinities = new List<Affinity>();
        this.affinityNames = new List<string>();
        this.affinityTooltips = new List<string>();
        this.affinityMappings = new List<AffinityMapping>();
        this.affinityMappingNames = new List<string>();
        this.affinityMappingTooltips = new List<string>();

        Trait[] traits = this.traitDatatable.GetValues();

        string family = string.Empty;
        for (int traitIndex = 0; traitIndex < traits.Length; traitIndex++)
        {
            Trait trait = traits[traitIndex];

            // Affinities and mappings stay out of the family and root maps, and hidden ones are
            // dropped entirely, so they never appear in either drop list.
            if (trait is Affinity)
            {
                if (trait.Hidden == false)
                {
                    this.affinities.Add(trait as Affinity);
                    this.affinityNames.Add(Localiser.LocalizeString(trait._GuiDatatableElement.Title));
                    this.affinityTooltips.Add("Trait:" + trait.Name);
                }
                continue;
            }
            if (trait is AffinityMapping)
            {
                if (trait.Hidden == false)
                {
                    this.affinityMappings.Add(trait as AffinityMapping);
                    this.affinityMappingNames.Add(Localiser.LocalizeString(trait._GuiDatatableElement.Title));
                    this.affinityMappingTooltips.Add("Trait:" + trait.Name);
                }
                continue;
            }
            // Every other trait, hidden or not, goes into its family list; hiding is checked only
            // later, when deciding which families get a toggle.
            family = trait.Family;
            if (this.familyMap.ContainsKey(family) == false)
            {
                this.familyMap.Add(family, new List<string>());
            }
            this.familyMap[family].Add(trait.Name);

            // A trait with no Root is the root of its own group. A child listed earlier may
            // already have created that key, so the root is put at the front of its list.
            if (string.IsNullOrEmpty(trait.Root))
            {
                if (this.rootMap.ContainsKey(trait.Name) == false)
                {
                    this.rootMap.Add(trait.Name, new List<string>());
                }
                this.rootMap[trait.Name].Insert(0, trait.Name);
            }
            else
            {
                if (this.rootMap.ContainsKey(trait.Root) == false)
                {
                    this.rootMap.Add(trait.Root, new List<string>());
                }
                this.rootMap[trait.Root].Add(trait.Name);
            }
        }

        Diagnostics.Assert(this.familyMap.Keys.Count > 0);

        // Drop list entries follow the order of the parallel lists, which OnChangeAffinityCB and
        // OnChangeAffinityMappingCB rely on when they index by OnSelectionItem.
        this.CustomFactionAffinity.ItemsList = this.affinityNames.ToArray();
        this.CustomFactionAffinity.TooltipsList = this.affinityTooltips.ToArray();
        this.CustomFactionAffinityMapping.ItemsList = this.affinityMappingNames.ToArray();
        this.CustomFactionAffinityMapping.TooltipsList = this.affinityMappingTooltips.ToArray();

        int familyIndex = 0;
        this.familyToggles = new Dictionary<string, AGEcontrolToggle>();
        // A family with only hidden traits gets no toggle. The first family, in dictionary
        // enumeration order, that has a visible trait becomes CurrentFamily.
        foreach (string familyKey in this.familyMap.Keys)
        {
            List<string> traitKeys = this.familyMap[familyKey];
            bool hasContent = false;
            for (int traitIndex = 0; traitIndex < traitKeys.Count; traitIndex++)
            {
                if (this.traitDatatable.GetValue(traitKeys[traitIndex]).Hidden == false)
                {
                    hasContent = true;
                }
            }

            if (hasContent)
            {
                if (string.IsNullOrEmpty(this.CurrentFamily))
                {
                    this.CurrentFamily = familyKey;
                }

                Transform newFamilyTransform = Instantiate(this.FactionTraitCategoryPrefab) as Transform;
                newFamilyTransform.parent = this.FamilyTogglesTable.transform;
                newFamilyTransform.name = "Family" + familyIndex.ToString("D3");

                AGEcontrolToggle newFamily = newFamilyTransform.GetComponent<AGEcontrolToggle>();
                newFamily.Init();
                // Toggle text is a localization key built from the family name; for example,
                // family Economy gives %EconomyTitle.
                newFamily.Text = "%" + familyKey + "Title";

                newFamily.Visible = true;
                // Switching a toggle calls OnSwitchFamilyCB on this screen by method name, with
                // the family key as OnSwitchData.
                newFamily.OnSwitchObject = this.gameObject;
                newFamily.OnSwitchMethod = "OnSwitchFamilyCB";
                newFamily.OnSwitchData = familyKey;

                this.familyToggles[familyKey] = newFamily;
            }
        }
    }

    /// <summary>
    /// Expects exactly one parameter, the faction to edit. Edits go to a clone, so Reference stays
    /// untouched until OnApplyCB.
    /// </summary>
    public override void Show(params object[] parameters)
    {
        base.Show();

        Diagnostics.Assert(parameters.Length == 1);

        // Read again on every Show so the duplicate-name check sees factions added since Load.
        this.factions = _Datatables.GetDatatable<IDatatable<Faction>>().GetValues();

        this.Reference = parameters[0] as Faction;
        this.CurrentFaction = this.Reference.Clone() as Faction;
        this.CurrentFaction.IsValid = true;
        this.somethingChanged = false;

        // A new faction counts as changed from the start, and its name field gets keyboard focus.
        if (this.NewFaction)
        {
            this.somethingChanged = true;
            this.CustomFactionNameInput.GainFocus();
        }

        // RefreshFactionInfo runs first because it fills the text fields and sets maxPoints. The
        // change callbacks then read those fields back into the faction and run validation, and
        // the family switch rebuilds the available list.
        this.RefreshFactionInfo();

        this.OnFactionNameChangeCB(this.CustomFactionNameInput.gameObject);
        this.OnFactionAuthorChangeCB(this.CustomFactionAuthorInput.gameObject);
        this.OnSwitchFamilyCB(this.familyToggles[this.CurrentFamily].gameObject);
        // Selected traits and currentPoints are computed before IsAcceptValid compares them with
        // maxPoints.
        this.RefreshSelectedTraits();
        this.AcceptButton.Enable = this.IsAcceptValid();
    }

    public override void MenuBack()
    {
        this.OnCancelCB(null);
    }

    /// <summary>
    /// Pushes CurrentFaction into the header controls. Affinity and mapping are looked up by name
    /// and cast, so the stored names must resolve to those trait types.
    /// </summary>
    private void RefreshFactionInfo()
    {
        this.CustomFactionImage.Image = AGEmanager.Instance.FindDynamicTexture(this.CurrentFaction._GuiDatatableElement.Icon.Large, false);
        this.CustomFactionNameInput.Text = this.CurrentFaction.LocalizedName;
        this.CustomFactionAuthorInput.Text = this.CurrentFaction.Author;

        Affinity affinity = this.traitDatatable.GetValue(this.CurrentFaction.Affinity) as Affinity;
        Localiser.LocalizeString(affinity._GuiDatatableElement.Title, out this.CustomFactionAffinity.Text);
        this.CustomFactionAffinity.Tooltip = "Trait:" + affinity.Name;
        // For example, an affinity cost of 120.4 gives maxPoints 120.
        this.maxPoints = Mathf.RoundToInt(affinity.Cost);

        AffinityMapping affinityMapping = this.traitDatatable.GetValue(this.CurrentFaction.AffinityMapping) as AffinityMapping;
        Localiser.LocalizeString(affinityMapping._GuiDatatableElement.Title, out this.CustomFactionAffinityMapping.Text);
        this.CustomFactionAffinityMapping.Tooltip = "Trait:" + affinityMapping.Name;

        GUIStyle style = this.CustomFactionDescriptionTextSW.GetVerticalScrollThumbStyle();
        this.CustomFactionDescriptionTextSW.ResetUp();
        // The text area is as wide as the scroll view minus the width of the scrollbar thumb
        // image, so text does not sit under the scrollbar, and it is as tall as the view.
        this.CustomFactionDescriptionText.Position.width = this.CustomFactionDescriptionTextSW.GetPrivatePosition().width - style.normal.background.width;
        this.CustomFactionDescriptionText.Position.height = this.CustomFactionDescriptionTextSW.GetPrivatePosition().height;
        this.CustomFactionDescriptionText.SetPrivatePosition(this.CustomFactionDescriptionText.Position);
        this.CustomFactionDescriptionText.Text = this.CurrentFaction.LocalizedDescription;
        this.CustomFactionDescriptionText.ForceText(this.CustomFactionDescriptionText.Text, null);
    }

    private void RefreshAvailableTraits()
    {
        // Offers only the traits of CurrentFamily, passing rootMap and the OnAddTraitCB callback
        // name on to the list.
        this.AvailableTraits.SetContentAvailable(this.CurrentFaction, this.familyMap[this.CurrentFamily].ToArray(), this.rootMap, this.gameObject, "OnAddTraitCB");
        this.AvailableTraits.Sort();
    }

    private void RefreshSelectedTraits()
    {
        this.SelectedTraits.SetContentSelected(this.CurrentFaction, this.rootMap, this.gameObject, "OnRemoveTraitCB");
        this.SelectedTraits.Sort();

        // Each cost is rounded on its own: traits costing 10.4 and 15.6 give 10 + 16 = 26. A name
        // missing from the datatable adds nothing.
        this.currentPoints = 0;
        for (int traitIndex = 0; traitIndex < this.CurrentFaction.Traits.Length; traitIndex++)
        {
            Trait trait = this.traitDatatable.GetValue(this.CurrentFaction.Traits[traitIndex]);
            if (trait != null)
            {
                this.currentPoints += Mathf.RoundToInt(trait.Cost);
            }
        }

        // The localized format has $Current and $Max placeholders; with 26 of 30 points they
        // become 26 and 30.
        Localiser.LocalizeString("%CustomFactionPointsFormat", out this.PointsValue.Text);
        this.PointsValue.Text = this.PointsValue.Text.Replace("$Current", this.currentPoints.ToString());
        this.PointsValue.Text = this.PointsValue.Text.Replace("$Max", this.maxPoints.ToString());
        // Going over budget only changes the text's prefix; IsAcceptValid blocks acceptance
        // separately.
        if (this.currentPoints > this.maxPoints)
        {
            this.PointsValue.Text = "#FF3300#" + this.PointsValue.Text;
        }
    }

    /// <summary>
    /// Runs on each edit and once from Show. An empty name stays white even though IsNameValid
    /// rejects it, so only a duplicate name shows red.
    /// </summary>
    private void OnFactionNameChangeCB(GameObject obj)
    {
        AGEcontrolTextField textField = obj.GetComponent<AGEcontrolTextField>();
        if (null != textField)
        {
            RenamePanel.ClearSpaces(textField);
            this.CurrentFaction.LocalizedName = textField.Text;
            textField.LocalColor = string.IsNullOrEmpty(textField.Text) == true || this.IsNameValid() == true ? Color.white : Color.red;
            this.somethingChanged = true;
            this.AcceptButton.Enable = this.IsAcceptValid();
        }
    }

    private void OnFactionAuthorChangeCB(GameObject obj)
    {
        AGEcontrolTextField textField = obj.GetComponent<AGEcontrolTextField>();
        if (null != textField)
        {
            RenamePanel.ClearSpaces(textField);
            this.CurrentFaction.Author = textField.Text;
            this.somethingChanged = true;
            this.AcceptButton.Enable = this.IsAcceptValid();
        }
    }

    private void OnFactionDescriptionChangeCB(GameObject obj)
    {
        AGEcontrolTextArea textArea = obj.GetComponent<AGEcontrolTextArea>();
        // The null check covers the control firing before Show has set CurrentFaction, which Load
        // leaves null.
        if (null != textArea && this.CurrentFaction != null)
        {
            this.CurrentFaction.LocalizedDescription = textArea.Text;
            this.somethingChanged = true;
            this.AcceptButton.Enable = this.IsAcceptValid();
        }
    }

    /// <summary>
    /// Validating only drops focus; the change callback has already stored the value.
    /// </summary>
    private void OnFactionNameValidateCB(GameObject obj)
    {
        AGEcontrolTextField textField = obj.GetComponent<AGEcontrolTextField>();
        if (null != textField)
        {
            textField.LoseFocus();
        }
    }

    private void OnFactionAuthorValidateCB(GameObject obj)
    {
        AGEcontrolTextField textField = obj.GetComponent<AGEcontrolTextField>();
        if (null != textField)
        {
            textField.LoseFocus();
        }
    }

    private void OnFactionDescriptionValidateCB(GameObject obj)
    {
        AGEcontrolTextArea textArea = obj.GetComponent<AGEcontrolTextArea>();
        if (null != textArea)
        {
            textArea.LoseFocus();
        }
    }

    /// <summary>
    /// A trait with a Root replaces the first selected trait that shares that Root. For example,
    /// with X1 (root X) selected, adding X2 (root X) removes X1 and everything RemoveTrait cascades
    /// from it, then adds X2. The list is read again after the removal because RemoveTrait rewrites
    /// the faction's traits.
    /// </summary>
    private void AddTrait(Trait trait, Trait parent = null)
    {
        if (trait == null)
        {
            return;
        }
        List<string> traits = new List<string>(this.CurrentFaction.Traits);

        if (string.IsNullOrEmpty(trait.Root) == false)
        {
            for (int index = 0; index < traits.Count; index++)
            {
                Trait currentRoot = this.traitDatatable.GetValue(traits[index]);
                if (currentRoot != null && currentRoot.Root == trait.Root)
                {
                    this.RemoveTrait(currentRoot);
                    traits = new List<string>(this.CurrentFaction.Traits);
                    break;
                }
            }
        }

        // Only a trait not already selected marks a change and pulls in its SubTraits. Each is
        // added recursively by the same rules, so a sub-trait that shares a Root with a selected
        // trait replaces it.
        if (traits.Contains(trait.Name) == false)
        {
            this.somethingChanged = true;

            traits.Add(trait.Name);
            // Traits are stored as one comma-joined string, and the code reads them back through
            // Traits.
            this.CurrentFaction.XmlSerializableTraits = string.Join(",", traits.ToArray());

            if (trait.SubTraits != null)
            {
                foreach (Trait subTrait in trait.SubTraits)
                {
                    this.AddTrait(subTrait, trait);
                }
            }
        }
    }

    /// <summary>
    /// Removes traits breadth-first. Removing a trait queues its SubTraits; after each removal,
    /// every remaining trait whose prerequisites now fail against the current affinity is queued
    /// too. Passing a trait that is not selected changes nothing.
    /// </summary>
    private void RemoveTrait(Trait trait)
    {
        List<string> traits = new List<string>(this.CurrentFaction.Traits);

        if (traits.Contains(trait.Name) == true)
        {
            this.somethingChanged = true;

            Queue<Trait> traitsToBeRemoved = new Queue<Trait>();

            traitsToBeRemoved.Enqueue(trait);

            // The affinity is read once, since nothing in the loop changes it.
            Affinity rootAffinity = this.traitDatatable.GetValue(this.CurrentFaction.Affinity) as Affinity;

            while (traitsToBeRemoved.Count > 0)
            {
                trait = traitsToBeRemoved.Dequeue();

                traits.Remove(trait.Name);
                this.CurrentFaction.XmlSerializableTraits = string.Join(",", traits.ToArray());

                if (trait.SubTraits != null)
                {
                    foreach (Trait subTrait in trait.SubTraits)
                    {
                        traitsToBeRemoved.Enqueue(subTrait);
                    }
                }

                // Rebuilt after each single removal so prerequisites are checked against the list
                // as it now stands. The Contains check keeps a trait from being queued twice at
                // once.
                List<Trait> traitObjs = new List<Trait>();
                foreach (string traitKey in this.CurrentFaction.Traits)
                {
                    if (this.traitDatatable.TryGetValue(traitKey, out trait))
                    {
                        traitObjs.Add(trait);
                    }
                }

                string preReqIssue = string.Empty;
                foreach (Trait traitObj in traitObjs)
                {
                    if (!traitObj.CheckPrerequisites(rootAffinity, traitObjs.ToArray(), ref preReqIssue))
                    {
                        if (!traitsToBeRemoved.Contains(traitObj))
                        {
                            traitsToBeRemoved.Enqueue(traitObj);
                        }
                    }
                }
            }
        }
    }

    private void OnChangeAffinityCB(GameObject ob)
    {
        AGEcontrolDropList list = ob.GetComponent<AGEcontrolDropList>();
        // The selection index maps into affinities, which Load filled in the same order as the
        // drop list items.
        Affinity newAffinity = this.affinities[list.OnSelectionItem];
        this.somethingChanged = true;

        if (newAffinity != null)
        {
            this.CurrentFaction.Affinity = newAffinity.Name;

            //remove the invalid traits
            List<Trait> traitObjs = new List<Trait>();
            Trait trait = null;
            foreach (string traitKey in this.CurrentFaction.Traits)
            {
                if (this.traitDatatable.TryGetValue(traitKey, out trait))
                {
                    traitObjs.Add(trait);
                }
            }

            string preReqIssue = string.Empty;
            // traitObjs is a snapshot taken before any removal, so every trait is checked against
            // the full original list. RemoveTrait is called on each failing trait and does its own
            // cascading.
            foreach (Trait traitObj in traitObjs)
            {
                if (!traitObj.CheckPrerequisites(newAffinity, traitObjs.ToArray(), ref preReqIssue))
                {
                    this.RemoveTrait(traitObj);
                }
            }
        }

        // RefreshFactionInfo recomputes maxPoints from the new affinity and must run before
        // IsAcceptValid. Both trait lists are rebuilt because removals may have changed the
        // selection.
        this.RefreshFactionInfo();
        this.RefreshAvailableTraits();
        this.RefreshSelectedTraits();

        this.AcceptButton.Enable = this.IsAcceptValid();
    }

    /// <summary>
    /// Only the header is refreshed; the trait lists, points and accept state are left as they are.
    /// </summary>
    private void OnChangeAffinityMappingCB(GameObject ob)
    {
        AGEcontrolDropList list = ob.GetComponent<AGEcontrolDropList>();
        AffinityMapping affinityMapping = this.affinityMappings[list.OnSelectionItem];
        this.somethingChanged = true;

        this.CurrentFaction.AffinityMapping = affinityMapping.Name;

        this.RefreshFactionInfo();
    }

    /// <summary>
    /// Works as a radio group: the clicked toggle is turned on and every other child toggle off.
    /// CurrentFamily takes the family key that Load stored in OnSwitchData.
    /// </summary>
    private void OnSwitchFamilyCB(GameObject ob)
    {
        AGEcontrolToggle toggle = ob.GetComponent<AGEcontrolToggle>();

        for (int childIndex = 0; childIndex < this.FamilyTogglesTable.GetChildrenControls().Count; childIndex++)
        {
            AGEcontrolToggle control = this.FamilyTogglesTable.GetChildrenControls()[childIndex].GetComponent<AGEcontrolToggle>();
            if (control != toggle)
            {
                control.State = false;
            }
            else
            {
                control.State = true;
                this.CurrentFamily = toggle.OnSwitchData;
                this.RefreshAvailableTraits();
            }
        }
    }

    /// <summary>
    /// A name not yet in the faction datatable is added as a custom faction. An existing name with
    /// a Reference has the Reference replaced by the edited copy. In both cases the edited faction
    /// is then serialized.
    /// </summary>
    private void OnApplyCB(GameObject ob)
    {
        IFactionDatatable factionDatatable = _Datatables.GetDatatable<IFactionDatatable>();

        if (factionDatatable != null)
        {
            if (factionDatatable.Contains(this.CurrentFaction.Name) == false)
            {
                factionDatatable.AddCustomFaction(this.CurrentFaction);
            }
            else if (this.Reference != null)
            {
                this.Reference.FileName = string.Empty;      // Must clear the filename to avoid the system error "different already exists".
                factionDatatable.RemoveCustomFaction(this.Reference);
                factionDatatable.AddCustomFaction(this.CurrentFaction);
            }
            factionDatatable.Serialize(this.CurrentFaction);
        }

        ISessionManagementService sessionManagementService = _Services.GetService<ISessionManagementService>();
        if (sessionManagementService != null && sessionManagementService.Session != null && sessionManagementService.Session.Opened == true)
        {
            // In an open session, every local player whose faction has this name gets its own
            // clone of the edited faction and is invalidated.
            foreach (Player player in sessionManagementService.Session.Players)
            {
                if (player.IsLocal == false)
                {
                    continue;
                }
                Diagnostics.Assert(null != player.Faction);
                if (player.Faction.Name == this.CurrentFaction.Name)
                {
                    player.Faction = this.CurrentFaction.Clone() as Faction;
                    sessionManagementService.Session.InvalidatePlayer(player, false);
                }
            }
        }

        // Returns to EmpireChoiceScreen with the edited faction selected by name.
        this.SetScaleDown();
        this.Hide(false);
        this.EmpireChoiceScreen.SetScaleUp();
        this.EmpireChoiceScreen.CurrentFaction = this.CurrentFaction.Name;

        IGuiService guiService = _Services.GetService<IGuiService>();
        guiService.Show(this.EmpireChoiceScreen.name);
    }

    private void OnCancelCB(GameObject ob)
    {
        // With unsaved edits, a requester asks for confirmation and calls DoCancel by name on OK;
        // otherwise the screen leaves at once.
        if (this.somethingChanged == true)
        {
            RequesterPanel.Instance.RequestOKCancel("%LoseCustomFactionChangesTitle", this.gameObject, "DoCancel");
        }
        else
        {
            this.DoCancel();
        }
    }

    /// <summary>
    /// Leaves without saving: the clone being edited is dropped and Reference is unchanged.
    /// </summary>
    private void DoCancel()
    {
        this.SetScaleDown();
        this.Hide(false);
        this.EmpireChoiceScreen.SetScaleUp();

        IGuiService guiService = _Services.GetService<IGuiService>();
        guiService.Show(this.EmpireChoiceScreen.name);
    }

    private void OnAddTraitCB(GameObject ob)
    {
        // The button's OnActivateData holds the trait key. Lists and the accept state refresh only
        // when somethingChanged is set, and the flag stays set after any earlier edit.
        AGEcontrolButton button = ob.GetComponent<AGEcontrolButton>();
        Trait trait = this.traitDatatable.GetValue(button.OnActivateData);

        this.AddTrait(trait, null);

        if (this.somethingChanged == true)
        {
            this.RefreshAvailableTraits();
            this.RefreshSelectedTraits();
            this.AcceptButton.Enable = this.IsAcceptValid();
        }
    }

    private void OnRemoveTraitCB(GameObject ob)
    {
        // Removes the clicked trait with its cascade, then refreshes under the same
        // somethingChanged rule as adding.
        AGEcontrolButton button = ob.GetComponent<AGEcontrolButton>();
        Trait trait = this.traitDatatable.GetValue(button.OnActivateData);

        this.RemoveTrait(trait);

        if (this.somethingChanged == true)
        {
            this.RefreshAvailableTraits();
            this.RefreshSelectedTraits();
            this.AcceptButton.Enable = this.IsAcceptValid();
        }
    }

    /// <summary>
    /// Checks, in order: a valid name; then, for an existing faction, that something changed; then
    /// points within budget. The first failure sets its tooltip key and returns false; for example,
    /// 31 points against a budget of 30 gives CustomFactionInvalidPoints.
    /// </summary>
    private bool IsAcceptValid()
    {
        bool ret = false;
        if (this.NewFaction == true)
        {
            if (this.IsNameValid() == true)
            {
                if (this.currentPoints <= this.maxPoints)
                {
                    this.AcceptButton.Tooltip = "General:Accept";
                    ret = true;
                }
                else
                {
                    this.AcceptButton.Tooltip = "General:CustomFactionInvalidPoints";
                }
            }
            else
            {
                this.AcceptButton.Tooltip = "General:CustomFactionInvalidName";
            }
        }
        else
        {
            if (this.IsNameValid() == true)
            {
                if (this.somethingChanged == true)
                {
                    if (this.currentPoints <= this.maxPoints)
                    {
                        this.AcceptButton.Tooltip = "General:Accept";
                        ret = true;
                    }
                    else
                    {
                        this.AcceptButton.Tooltip = "General:CustomFactionInvalidPoints";
                    }
                }
                else
                {
                    this.AcceptButton.Tooltip = "General:CustomFactionUnchanged";
                }
            }
            else
            {
                this.AcceptButton.Tooltip = "General:CustomFactionInvalidName";
            }
        }
        return ret;
    }

    /// <summary>
    /// Valid when the name is non-empty and no other faction in the Show snapshot has the same
    /// localized name, ignoring case. The faction with the same Name, the one being edited, is
    /// skipped. For example, "Blue" clashes with another faction's "BLUE".
    /// </summary>
    private bool IsNameValid()
    {
        bool isValid = false;
        if (!string.IsNullOrEmpty(this.CurrentFaction.LocalizedName))
        {
            isValid = true;
            for (int index = 0; index < this.factions.Length; index++)
            {
                if (this.factions[index].Name != this.CurrentFaction.Name && this.factions[index].LocalizedName.ToUpper() == this.CurrentFaction.LocalizedName.ToUpper())
                {
                    isValid = false;
                    break;
                }
            }
        }
        return isValid;
    }
}
