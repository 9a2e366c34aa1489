/*
 * Drives one row of a negotiation screen that shows a selected term. SetContent fills the title,
 * category icon, tooltip and cancel button, and for adjustable terms the quantity display. The
 * increase, decrease and text-field handlers all change the quantity through Term.AdjustTermFor,
 * using the empire stored by SetContent, and then copy Term.Text back to the display. After a
 * change, the row sends TermSelectedRefresh to the screen object passed to SetContent, if there is
 * one. SetContent must run before any handler, because the handlers read Term and currentEmpire.
 */
using UnityEngine;

public class TermSelected : MonoBehaviour {
    public const int MaxChars = 20;

    public AGEcontrol Control;
    public AGEcontrol Background;
    public AGEcontrol CategoryImage;
    public AGEcontrol TermTitle;
    public AGEcontrol TermQuantity;
    public AGEcontrol TermQuantityButton;
    public AGEcontrolTextField TermQuantityTextField;
    public AGEcontrolButton IncreaseButton;
    public AGEcontrolButton DecreaseButton;
    public AGEcontrolButton CancelButton;

    private Empire currentEmpire;
    /// <summary>
    /// Right pixel margin of the quantity anchor: the default value is used when the increment
    /// buttons are shown, and the extra value when they are hidden.
    /// </summary>
    public float ValueMarginDefault = 44f;
    public float ValueMarginExtra = 4f;

    /// <summary>
    /// Read only inside SetContent, so it must be set before that call to affect which quantity
    /// controls appear.
    /// </summary>
    public bool IncrementsVisible {
        get;
        set;
    }

    public GameObject NegotiationScreenGameObject {
        get;
        private set;
    }

    public Term Term {
        get;
        private set;
    }

    /// <summary>
    /// The empire is kept for every later adjustment. gameObject is both the refresh target and the
    /// cancel target, and callback is the name of the method the cancel button invokes on it.
    /// </summary>
    public void SetContent(Term term, GameObject gameObject, string callback, Empire empire) {
        Diagnostics.Assert(null != term);
        TermOption.DisplayTermTooltip(term, this.Control, empire);
        this.currentEmpire = empire;
        this.NegotiationScreenGameObject = gameObject;

        // The cancel button is shown only when both a target object and a non-empty callback name
        // are given. Activating it calls that method on the screen object, with this term as its
        // data.
        if (null != this.NegotiationScreenGameObject && !string.IsNullOrEmpty(callback)) {
            this.CancelButton.Visible = true;
            this.CancelButton.OnActivateDataObject = term;
            this.CancelButton.OnActivateObject = this.NegotiationScreenGameObject;
            this.CancelButton.OnActivateMethod = callback;
        } else {
            this.CancelButton.Visible = false;
        }

        this.CategoryImage.Image = AGEmanager.Instance.FindDynamicTexture(term.Category + "Category", false);

        this.Term = term;
        AGEcontrol.Localiser.LocalizeString(this.Term.LocalizedName, out this.TermTitle.Text);
        // The localized name is upper-cased and then truncated to fit the title control, with '.'
        // as the truncation character.
        AGEutils.TruncateString(this.TermTitle.Text.ToUpper(), this.TermTitle, ref this.TermTitle.Text, '.');
        // Invalid terms are wrapped in red markup, and #REVERT# ends the colour.
        if (!term.IsValid) {
            this.TermTitle.Text = "#FF0000#" + this.TermTitle.Text + "#REVERT#";
        }

        // The lent resource's symbol is prefixed after the red wrap, so it sits outside the
        // coloured span.
        ResourceTerm resourceTerm = this.Term as ResourceTerm;
        if (resourceTerm != null) {
            this.TermTitle.Text = AGEmanager.Instance.FetchSymbol((string)resourceTerm.ResourceLended.Name) + " " + this.TermTitle.Text;
        }

        // Every quantity control is hidden first, so a non-adjustable term shows none of them
        // whatever an earlier call displayed. ValidChars limits the text field to the localized
        // numeric characters.
        this.TermQuantity.Visible = false;
        this.IncreaseButton.Visible = false;
        this.DecreaseButton.Visible = false;
        this.TermQuantityButton.Visible = false;
        AGEcontrol.Localiser.LocalizeString("%ValidNumericChars", out this.TermQuantityTextField.ValidChars);
        this.TermQuantityTextField.Visible = false;

        if (this.Term.Adjustable) {
            this.TermQuantity.Visible = true;
            this.TermQuantityButton.Visible = this.IncrementsVisible;
            this.IncreaseButton.Visible = this.IncrementsVisible;
            this.DecreaseButton.Visible = this.IncrementsVisible;

            // With increments shown, the term is given a Reset adjustment before its text is read.
            if (this.IncrementsVisible) {
                this.Term.AdjustTermFor(this.currentEmpire, Term.TermAdjustment.Reset);
                this.TermQuantity.GetComponent<AGEformAnchor>().PixelMarginRight = this.ValueMarginDefault;
            }
            else {
                this.TermQuantity.GetComponent<AGEformAnchor>().PixelMarginRight = this.ValueMarginExtra;
            }

            // Read after any reset so the label matches the term's current state.
            this.TermQuantity.Text = this.Term.Text;
            if (!term.IsValid) {
                this.TermQuantity.Text = "#FF0000#" + this.TermQuantity.Text + "#REVERT#";
            }
        }
    }

    /// <summary>
    /// Each click applies one Less step. The refresh message uses DontRequireReceiver, so a screen
    /// without a TermSelectedRefresh method raises no error.
    /// </summary>
    public void OnDecreaseQuantity(GameObject obj) {
        if (this.Term.Adjustable) {
            this.Term.AdjustTermFor(currentEmpire, Term.TermAdjustment.Less);
            this.TermQuantity.Text = Term.Text;

            if (null != this.NegotiationScreenGameObject) {
                this.NegotiationScreenGameObject.SendMessage("TermSelectedRefresh", SendMessageOptions.DontRequireReceiver);
            }
        }
        else {
            Diagnostics.LogWarning("Trying to adjust Term " + this.Term.GetType().ToString() + " which is not adjustable");
        }
    }

    public void OnIncreaseQuantity(GameObject obj) {
        if (this.Term.Adjustable) {
            this.Term.AdjustTermFor(this.currentEmpire, Term.TermAdjustment.More);
            this.TermQuantity.Text = this.Term.Text;

            if (null != this.NegotiationScreenGameObject) {
                this.NegotiationScreenGameObject.SendMessage("TermSelectedRefresh", SendMessageOptions.DontRequireReceiver);
            }
        }
        else {
            Diagnostics.LogWarning("Trying to adjust Term " + this.Term.GetType().ToString() + " which is not adjustable");
        }
    }

    /// <summary>
    /// Swaps the label and its button for the text field, seeded with the label's current text.
    /// Focus moves to the field so typing goes straight into it.
    /// </summary>
    public void OnEditQuantityCB(GameObject obj) {
        this.TermQuantityButton.Visible = false;
        this.TermQuantity.Visible = false;
        this.TermQuantityTextField.Visible = true;
        this.TermQuantityTextField.Text = this.TermQuantity.Text;
        this.TermQuantityTextField.GainFocus();
    }

    /// <summary>
    /// Any typed text is discarded in favour of Term.Text, and the read-only label and button come
    /// back.
    /// </summary>
    public void OnLoseFocusCB(GameObject obj) {
        this.TermQuantityTextField.Text = this.Term.Text;
        this.TermQuantityButton.Visible = true;
        this.TermQuantity.Visible = true;
        this.TermQuantityTextField.Visible = false;
    }

    /// <summary>
    /// Each non-empty edit is applied at once: the text is parsed as a float and passed to
    /// AdjustTermFor. The field is then rewritten with Term.Text, so it shows the value the term
    /// holds rather than the raw input.
    /// </summary>
    public void OnChangeQuantityCB(GameObject obj) {
        if (!string.IsNullOrEmpty(this.TermQuantityTextField.Text)) {
            this.Term.AdjustTermFor(this.currentEmpire, float.Parse(this.TermQuantityTextField.Text));
            this.TermQuantityTextField.Text = this.Term.Text;

            if (null != this.NegotiationScreenGameObject) {
                this.NegotiationScreenGameObject.SendMessage("TermSelectedRefresh", SendMessageOptions.DontRequireReceiver);
            }
        }
    }

    /// <summary>
    /// An empty field on validation sets the quantity to 0 before the label copies the field and
    /// focus is released.
    /// </summary>
    public void OnValidateQuantityCB(GameObject obj) {
        if (string.IsNullOrEmpty(this.TermQuantityTextField.Text)) {
            this.Term.AdjustTermFor(this.currentEmpire, 0f);
            this.TermQuantityTextField.Text = this.Term.Text;
        }
        this.TermQuantity.Text = this.TermQuantityTextField.Text;
        this.TermQuantityTextField.LoseFocus();
    }

    /// <summary>
    /// Drops the empire reference when the component is destroyed.
    /// </summary>
    protected virtual void OnDestroy() {
        this.currentEmpire = null;
    }
}
