/*
 * Shows one tutorial entry as text with an optional number badge, sized to fit its text. Init must
 * run before SetContent: it caches the root control and fade modifier, and records the content's
 * starting x as the text margin. SetContent writes the text, sets the typewriter duration from the
 * text length and resizes the row.
 */
using UnityEngine;
public class TutorialItem : MonoBehaviour
{
    public const string ItemSpacing = "     ";
    public AGEcontrol AGEcontrol;
    public AGEcontrol ItemNumberImage;
    public AGEcontrol ItemNumberValue;
    public AGEcontrol ItemContent;
    public AGEmodifierAlpha ModifierAlpha;
    public AGEmodifierTypewriter ModifierTypewriter;
    private float textMargin = 4;
    public void Init()
    {
        this.AGEcontrol = this.GetComponent<AGEcontrol>();
        this.ItemContent.SetPrivatePosition(this.ItemContent.Position);
        this.textMargin = this.ItemContent.Position.x;
        this.ItemContent.Init();
        this.ItemContent.SetRenderedControl(true);
        this.ModifierAlpha = this.GetComponent<AGEmodifierAlpha>();
    }
    public void SetContent(int number, string content)
    {
        this.ItemContent.Position.height = 0;
        // Number 0 hides the badge. Any other number fills it and prefixes the text with five
        // spaces.
        if (number == 0)
        {
            this.ItemNumberImage.Visible = false;
            this.ItemContent.ForceText(content, null);
        }
        else
        {
            this.ItemNumberImage.Visible = true;
            this.ItemNumberValue.Text = number.ToString();
            this.ItemContent.ForceText(ItemSpacing + content, null);
        }
        // The typewriter takes 0.015 seconds per character, so 200 characters take 3 seconds.
        this.ModifierTypewriter.Duration = content.Length * 0.015f;
        // With a margin of 4 and text 100 high, the row is 100 + 8 + 2 = 110.
        this.AGEcontrol.Position.height = this.ItemContent.Position.height + 2 * this.textMargin + 2;
    }
}
