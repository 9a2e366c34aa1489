/*
 * Fills a scrollable table with trait rows for a faction, in one of three modes: read-only
 * consultation, choosing from candidate traits, or listing the faction's chosen traits. Load must
 * run first to cache the table, its parent scroll view, the row prefab and the working lists. Each
 * public SetContent call goes through SetContentCommon, which resolves names against the trait
 * datatable and grows a pool of prefab rows. It then hands each filled row to the matching
 * TraitItem setter. TraitItem arranges its title, power and cost columns by setting right pixel
 * margins built from Margin and Width.
 */
using UnityEngine;
public class TraitItem : MonoBehaviour
{
    /// <summary>
    /// Root control of the row; it is shown by every setter and is dimmed when a choice is
    /// disabled.
    /// </summary>
    public AGEcontrol AGEcontrol;
    public AGEcontrol Background;
    public AGEcontrol Title;
    public AGEcontrol Power;
    public AGEcontrol Cost;
    public AGEcontrolButton Selection;
    /// <summary>
    /// Margin and Width build every right margin below: with the defaults, one column takes 4 + 40
    /// + 4 = 48 pixels from the title's right edge.
    /// </summary>
    public int Margin = 4;
    public int Width = 40;
    /// <summary>
    /// Read-only row: cost and selection are hidden, and the power column appears only when
    /// showPower is set and the trait's cost is non-zero.
    /// </summary>
    public void SetContentConsult(Trait trait, AGEcontrol anchor, bool showPower)
    {
        this.AGEcontrol.Visible = true;
        global::AGEcontrol.Localiser.LocalizeString(trait._GuiDatatableElement.Title, out this.Title.Text);
        this.Title.Tooltip = "Trait:" + trait.Name;
        this.Title.TooltipAnchor = anchor;
        this.Cost.Visible = false;
        this.Selection.Visible = false;
        this.Power.Visible = (showPower && trait.Cost != 0);
        // Without power the title runs to the edge, and the background is hidden.
        if (showPower == false)
        {
            this.Title.GetComponent<AGEformAnchor>().PixelMarginRight = this.Margin;
            this.Background.Visible = false;
        }
        else
        {
            if (trait.Cost == 0)
            {
                this.Title.GetComponent<AGEformAnchor>().PixelMarginRight = this.Margin;
            }
            else
            {
                // The title stops one column short so the power icon fits at the right, for
                // example a 48-pixel margin with the defaults.
                this.Title.GetComponent<AGEformAnchor>().PixelMarginRight = this.Margin + this.Width + this.Margin;
                this.Power.GetComponent<AGEformAnchor>().PixelMarginRight = this.Margin;
                // The power icon follows the sign of the cost and the level, giving a Bonus or
                // Malus texture and tooltip with the level appended. A level of zero clears the
                // image and tooltip.
                if (trait.Cost > 0 && trait.Level != 0)
                {
                    this.Power.Image = AGEmanager.Instance.FindDynamicTexture("Bonus" + trait.Level.ToString(), false);
                    this.Power.Tooltip = "General:TraitPowerBonus" + trait.Level.ToString();
                    this.Power.TooltipAnchor = anchor;
                }
                else
                    if (trait.Cost < 0 && trait.Level != 0)
                    {
                        this.Power.Image = AGEmanager.Instance.FindDynamicTexture("Malus" + trait.Level.ToString(), false);
                        this.Power.Tooltip = "General:TraitPowerMalus" + trait.Level.ToString();
                        this.Power.TooltipAnchor = anchor;
                    }
                    else
                    {
                        this.Power.Image = null;
                        this.Power.Tooltip = string.Empty;
                    }
            }
        }
        // The background takes the title's margin so both end at the same place.
        this.Background.GetComponent<AGEformAnchor>().PixelMarginRight = this.Title.GetComponent<AGEformAnchor>().PixelMarginRight;
    }
    /// <summary>
    /// Same fill as the selected case, plus a prerequisite result: a non-empty failure is appended
    /// to the title tooltip after ";". When enable is false the button is disabled and the row
    /// drawn at half alpha.
    /// </summary>
    public void SetContentCustomAvailable(Trait trait, GameObject client, string addMethod, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> rootMap, bool enable, ref string failure)
    {
        this.SetContentCustomCommon(trait, client, addMethod, rootMap);
        if (string.IsNullOrEmpty(failure) == false)
        {
            this.Title.Tooltip += ";" + failure;
        }
        this.Selection.Enable = enable;
        this.AGEcontrol.LocalAlpha = enable ? 1f : 0.5f;
        // Cost sits at the far right. A non-zero level puts the power column left of cost and
        // pulls the title in once more: 48 + 44 = 92 pixels with the defaults.
        this.Title.GetComponent<AGEformAnchor>().PixelMarginRight = this.Margin + this.Width + this.Margin;
        this.Cost.GetComponent<AGEformAnchor>().PixelMarginRight = this.Margin;
        if (trait.Level != 0)
        {
            this.Power.GetComponent<AGEformAnchor>().PixelMarginRight = this.Margin + this.Width + this.Margin;
            this.Title.GetComponent<AGEformAnchor>().PixelMarginRight += (this.Margin + this.Width);
        }
        this.Background.GetComponent<AGEformAnchor>().PixelMarginRight = this.Title.GetComponent<AGEformAnchor>().PixelMarginRight;
    }
    /// <summary>
    /// Same layout as the available case, with no failure text and the button left in its current
    /// enabled state.
    /// </summary>
    public void SetContentCustomSelected(Trait trait, GameObject client, string removeMethod, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> rootMap)
    {
        this.SetContentCustomCommon(trait, client, removeMethod, rootMap);
        this.Title.GetComponent<AGEformAnchor>().PixelMarginRight = this.Margin + this.Width + this.Margin;
        this.Cost.GetComponent<AGEformAnchor>().PixelMarginRight = this.Margin;
        if (trait.Level != 0)
        {
            this.Power.GetComponent<AGEformAnchor>().PixelMarginRight = this.Margin + this.Width + this.Margin;
            this.Title.GetComponent<AGEformAnchor>().PixelMarginRight += (this.Margin + this.Width);
        }
        this.Background.GetComponent<AGEformAnchor>().PixelMarginRight = this.Title.GetComponent<AGEformAnchor>().PixelMarginRight;
    }
    /// <summary>
    /// Shared fill for both custom modes. It sets the title, and wires the button so activation
    /// calls the given method on client with the trait name as data. It also writes the power and
    /// cost text.
    /// </summary>
    private void SetContentCustomCommon(Trait trait, GameObject client, string action, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> rootMap)
    {
        int origin = (int)trait.Level;
        // base_ is the number of entries listed for the trait's root in rootMap when present;
        // otherwise it stays the trait's own level.
        int base_ = origin;
        if (rootMap != null && !string.IsNullOrEmpty(trait.Root))
        {
            if (rootMap.ContainsKey(trait.Root))
            {
                base_ = rootMap[trait.Root].Count;
            }
        }
        this.AGEcontrol.Visible = true;
        global::AGEcontrol.Localiser.LocalizeString(trait._GuiDatatableElement.Title, out this.Title.Text);
        this.Title.Tooltip = "Trait:" + trait.Name;
        this.Title.TooltipAnchor = null;
        this.Power.Visible = (trait.Cost != 0);
        this.Cost.Visible = true;
        this.Selection.Visible = true;
        this.Selection.OnActivateObject = client;
        this.Selection.OnActivateMethod = action;
        this.Selection.OnActivateData = trait.Name;
        // Level 2 with three entries under its root shows "2 / 3". A null rootMap at level 3 gives
        // "3 / 3", while level 1 or 0 shows just the number.
        if (base_ > 1)
        {
            this.Power.Text = origin.ToString() + " / " + base_.ToString(); ;
        }
        else
        {
            this.Power.Text = origin.ToString();
        }
        // The cost is rounded to the nearest integer for display.
        this.Cost.Text = Mathf.RoundToInt(trait.Cost).ToString();
        // Negative and positive costs prefix both texts with different tags; a zero cost gets no
        // prefix.
        if (trait.Cost < 0)
        {
            this.Cost.Text = "#FF3300#" + this.Cost.Text;
            this.Power.Text = "#FF3300#" + this.Power.Text;
        }
        else
        {
            if (trait.Cost > 0)
            {
                this.Cost.Text = "#33FF00#" + this.Cost.Text;
                this.Power.Text = "#33FF00#" + this.Power.Text;
            }
        }
    }
}
public class TraitsList : MonoBehaviour
{
    /// <summary>
    /// Selects which TraitItem setter runs, and whether the Available-only root and prerequisite
    /// filtering applies.
    /// </summary>
    private enum Mode
    {
        Consult,
        Available,
        Selected
    }
    /// <summary>
    /// Control whose child controls are the pooled rows.
    /// </summary>
    private AGEcontrol traitsTable;
    private AGEcontrolScrollView scrollView;
    private Transform traitPrefab;
    /// <summary>
    /// Resolved Trait objects for the faction's current traits, rebuilt on every fill.
    /// </summary>
    private System.Collections.Generic.List<Trait> traitList;
    /// <summary>
    /// Roots already given a row during the current Available fill, so each root shows at most one
    /// candidate.
    /// </summary>
    private System.Collections.Generic.List<string> validRoots;
    /// <summary>
    /// Scratch prerequisite failure text, reset before each candidate is checked.
    /// </summary>
    private string failure = string.Empty;
    /// <summary>
    /// Must be called before any SetContent; it expects the scroll view on this object's parent.
    /// </summary>
    public void Load(Transform factionTraitPrefab)
    {
        this.traitsTable = this.GetComponent<AGEcontrol>();
        this.scrollView = this.transform.parent.GetComponent<AGEcontrolScrollView>();
        this.traitPrefab = factionTraitPrefab;
        this.traitList = new System.Collections.Generic.List<Trait>();
        this.validRoots = new System.Collections.Generic.List<string>();
    }
    public void SetContentConsult(Faction faction, bool showPower, bool instant = false, AGEcontrol anchor = null, bool ingame = false)
    {
        // A random faction outside the game shows no rows at all. Otherwise its traits are listed,
        // led by a row for its affinity.
        if (faction.Random == true && ingame == false)
        {
            for (int i = 0; i < this.traitsTable.GetChildrenControls().Count; i++)
            {
                this.traitsTable.GetChildrenControls()[i].Visible = false;
            }
        }
        else
        {
            SetContentCommon(faction, faction.Traits, null, showPower, instant, anchor, true, Mode.Consult, null, string.Empty);
        }
    }
    /// <summary>
    /// Candidate names are shown without an affinity row and without fade-in.
    /// </summary>
    public void SetContentAvailable(Faction faction, string[] traitNames, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> rootMap, GameObject client, string addMethod)
    {
        SetContentCommon(faction, traitNames, rootMap, true, true, null, false, Mode.Available, client, addMethod);
    }
    /// <summary>
    /// Lists the faction's own traits, passing the given method to each row's button.
    /// </summary>
    public void SetContentSelected(Faction faction, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> rootMap, GameObject client, string addMethod)
    {
        SetContentCommon(faction, faction.Traits, rootMap, true, true, null, false, Mode.Selected, client, addMethod);
    }
    /// <summary>
    /// Orders the rows by displayed title text. Rows without a TraitItem are compared by GameObject
    /// name instead.
    /// </summary>
    public void Sort()
    {
        this.traitsTable.GetChildrenControls().Sort(delegate(AGEcontrol left, AGEcontrol right)
        {
            TraitItem l = left.GetComponent<TraitItem>();
            TraitItem r = right.GetComponent<TraitItem>();
            if (null != l && null != r)
            {
                return string.Compare(l.Title.Text, r.Title.Text);
            }
            return string.Compare(left.name, right.name);
        });
    }
    /// <summary>
    /// Runs the trait's own prerequisite check, then also fails if a trait of the same name is
    /// already held. It appends "!Name" to failure, after a comma when failure already holds text:
    /// "X" becomes "X,!Name".
    /// </summary>
    bool CheckPrerequisites(Trait trait, Affinity affinity, Trait[] traits, ref string failure)
    {
        var res = trait.CheckPrerequisites(affinity, traits, ref failure);
        if (System.Array.Exists(traits, delegate(Trait element) { return element.Name == trait.Name; }))
        {
            if (string.IsNullOrEmpty(failure) == false)
            {
                failure += ",!" + trait.Name;
            }
            else
            {
                failure = "!" + trait.Name;
            }
            res = false;
        }
        return res;
    }
    void SetContentCommon(Faction faction, string[] traitNames, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> rootMap, bool showPower, bool instant, AGEcontrol anchor, bool showAffinity, Mode mode, GameObject client, string method)
    {
        IDatatable<Trait> traitDatamodel = _Datatables.GetDatatable<IDatatable<Trait>>();
        GUIStyle style = this.scrollView.GetVerticalScrollbarStyle();
        // Rows are narrowed by the width of the vertical scrollbar's background texture so they
        // end before the scrollbar.
        this.traitsTable.Position.width = this.scrollView.GetPrivatePosition().width - style.normal.background.width;
        this.traitsTable.Position.height = this.scrollView.GetPrivatePosition().height;
        this.validRoots.Clear();
        this.traitList.Clear();
        Trait trait = null;
        // traitList always comes from faction.Traits, whatever traitNames holds; names missing
        // from the datatable are skipped.
        for (int i = 0; i < faction.Traits.Length; i++)
        {
            if (traitDatamodel.TryGetValue(faction.Traits[i], out trait))
            {
                this.traitList.Add(trait);
            }
        }
        // Rows needed: 5 names plus an affinity row gives 6.
        int count = traitNames.Length;
        if (showAffinity == true)
        {
            count += 1;
        }
        // The pool only grows: existing children are reused, and new ones are named Trait000,
        // Trait001 and so on, hidden until filled.
        for (int i = this.traitsTable.GetChildrenControls().Count; i < count; i++)
        {
            var button = GameObject.Instantiate(this.traitPrefab) as Transform;
            button.parent = this.traitsTable.transform;
            button.name = "Trait" + i.ToString("D3");
            button.GetComponent<AGEcontrol>().Init();
            button.GetComponent<AGEcontrol>().Visible = false;
        }
        int index = 0;
        // Every child gets the table width, and any child beyond count is hidden.
        for (int i = 0; i < this.traitsTable.GetChildrenControls().Count; i++)
        {
            var item = this.traitsTable.GetChildrenControls()[i].GetComponent<TraitItem>();
            item.AGEcontrol.Position.width = this.traitsTable.Position.width;
            if (index < count)
            {
                if (instant == false)
                {
                    var alpha = item.AGEcontrol.GetComponent<AGEmodifierAlpha>();
                    // Staggered fade: with a duration of 0.5, the row at index 3 starts after 0.2
                    // × 0.5 × 3 = 0.3 seconds.
                    alpha.StartDelay = 0.2f * alpha.Duration * index;
                    alpha.StartAnimation();
                }
                string name = string.Empty;
                // With the affinity row, index 0 shows the affinity and later indices read
                // traitNames shifted back by one.
                if (showAffinity == true)
                {
                    if (index == 0)
                    {
                        name = faction.Affinity;
                    }
                    else
                    {
                        name = traitNames[index - 1];
                    }
                }
                else
                {
                    name = traitNames[index];
                }
                if (traitDatamodel.TryGetValue(name, out trait) == true)
                {
                    // A hidden trait still uses up its row position, leaving that row invisible.
                    if (trait.Hidden == true)
                    {
                        item.AGEcontrol.Visible = false;
                    }
                    else
                    {
                        // stopRootCheck true means the row is shown, and only Available mode can
                        // clear it.
                        bool stopRootCheck = true;
                        bool prereqs = true;
                        if (mode == Mode.Available)
                        {
                            Trait affTrait;
                            // The affinity is looked up by name, and the as cast yields null when
                            // it is missing or not an Affinity.
                            traitDatamodel.TryGetValue(faction.Affinity, out affTrait);
                            this.failure = string.Empty;
                            prereqs = CheckPrerequisites(trait, affTrait as Affinity, this.traitList.ToArray(), ref this.failure);
                            if (string.IsNullOrEmpty(trait.Root) == false)
                            {
                                for (int traitIndex = 0; traitIndex < this.traitList.Count; traitIndex++)
                                {
                                    // A candidate is dropped when a held trait shares its root at
                                    // an equal or higher level.
                                    if (this.traitList[traitIndex].Root == trait.Root && trait.Level <= this.traitList[traitIndex].Level)
                                    {
                                        stopRootCheck = false;
                                        break;
                                    }
                                }
                                // The first remaining candidate of a root in this fill keeps its
                                // row and records the root, and later ones are hidden. Name order
                                // therefore decides which level shows.
                                if (stopRootCheck == true)
                                {
                                    if (this.validRoots.Contains(trait.Root))
                                    {
                                        stopRootCheck = false;
                                    }
                                    else
                                    {
                                        this.validRoots.Add(trait.Root);
                                    }
                                }
                            }
                        }
                        if (stopRootCheck == true)
                        {
                            switch (mode)
                            {
                                case Mode.Consult:
                                    item.SetContentConsult(trait, anchor, showPower);
                                    break;
                                case Mode.Available:
                                    // The prerequisite result sets whether the row can be chosen,
                                    // and its failure text goes into the tooltip.
                                    item.SetContentCustomAvailable(trait, client, method, rootMap, prereqs, ref this.failure);
                                    break;
                                case Mode.Selected:
                                    item.SetContentCustomSelected(trait, client, method, rootMap);
                                    break;
                            }
                        }
                        else
                        {
                            item.AGEcontrol.Visible = false;
                        }
                    }
                }
                else
                {
                    // Names not found in the datatable leave their row hidden.
                    item.AGEcontrol.Visible = false;
                }
                index++;
            }
            else
            {
                item.AGEcontrol.Visible = false;
            }
        }
        // The scroll view is reset after the rows are refilled.
        this.scrollView.ResetUp();
    }
}
