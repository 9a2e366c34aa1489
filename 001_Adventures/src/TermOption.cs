/*
 * Fills a diplomacy term option: its button callback carries the term, and its tooltip key,
 * category icon and upper-cased, middle-truncated title are set from the term's type.
 */
using System;
using UnityEngine;

//===========================================================================

public class TermOption : MonoBehaviour  
{
    public AGEcontrolButton Control;
    public AGEcontrol       CategoryImage;
    public AGEcontrol       TermTitle;

    //-----------------------------------------------------------------------

    static public void DisplayTermTooltip(Term term, AGEcontrol control, Empire empire)
    {
        Diagnostics.Assert(empire != null);

        // The tooltip key depends on the term's subtype. Technology and resource terms get the
        // empire as client data, and a star system term gets its system only when the index is
        // inside the galaxy's array. Any other term changes only the tooltip, leaving client data
        // as it was.
        if (term is TechnologyTerm)
        {
            control.Tooltip = "Technology:" + (term as TechnologyTerm).TechnologyExchanged.Name;
            control.TooltipClientData = empire;
        }
        else if (term is StarSystemTerm)
        {
            control.Tooltip = "StarSystem:dummy";
            IGameService gameService = (IGameService)_Services.GetService<IGameService>();
            int index = (term as StarSystemTerm).StarSystemIndex;
            if (gameService != null && 0 <= index && index < gameService.Game.Galaxy.StarSystems.Length)
            {
                control.TooltipClientData = gameService.Game.Galaxy.StarSystems[index];
            }
        }
        else if (term is ResourceTerm)
        {
            control.Tooltip = "Resource:" + (term as ResourceTerm).ResourceLended.Name;
            control.TooltipClientData = empire;
        }
        else
        {
            control.Tooltip = "DiplomaticTerm:" + term.Name;
        }
    }

    //-----------------------------------------------------------------------

    public void SetContent(Term term, GameObject gameObject, string callback, Empire empire)
    {
        Diagnostics.Assert(null != term);

        Control.OnActivateObject = gameObject;
        Control.OnActivateMethod = callback;
        Control.OnActivateDataObject = term;

        DisplayTermTooltip(term, Control, empire);

        // The icon texture name is the term's category followed by "Category".
        CategoryImage.Image = AGEmanager.Instance.FindDynamicTexture(term.Category + "Category", false);
                                                                     
        AGEcontrol.Localiser.LocalizeString(term.LocalizedName, out TermTitle.Text);
        TermTitle.Text = TermTitle.Text.ToUpper();

        // Truncation happens before a resource term's symbol is prefixed, so the symbol is not
        // counted in the fit.
        AGEutils.TruncateString(TermTitle.Text, TermTitle, out TermTitle.Text, AGEutils.TruncateAtMiddle);
        if (term is ResourceTerm)
        {
            ResourceTerm resourceTerm = term as ResourceTerm;
            TermTitle.Text = AGEmanager.Instance.FetchSymbol(resourceTerm.ResourceLended.Name) + " " + TermTitle.Text;
        }
    }
}
