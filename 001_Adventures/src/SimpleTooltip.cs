/*
 * Base tooltip that fills one description label from the tooltip class and content, then sizes a
 * background around it with Margin on each side. InitTooltip records the label's design width and
 * height as limits that every later call resets to. Subclasses reuse ApplyTextToControl to
 * localize a key into any control and PlaceAndShowControl to stack controls downward.
 */
using UnityEngine;


public class SimpleTooltip : AGEtooltipPanel
{
	public AGEcontrol Background ;
	public AGEcontrol DescriptionLabel ;

	public float Margin ;

	protected float maxWidth ;
	protected float minHeight ;

	protected string descriptionAppend = "Description";


	// To avoid reallocation at each line
	protected string line = string.Empty ;

	public override void InitTooltip( float fadeDuration )
	{
		base.InitTooltip(fadeDuration) ;
		
		maxWidth = DescriptionLabel.Position.width ;
		minHeight = DescriptionLabel.Position.height ;
	}
	
	public override void RegisterClasses()
	{
		SupportedClasses.Add("General") ;
		SupportedClasses.Add("GeneralCost") ;
		SupportedClasses.Add("Event");
		SupportedClasses.Add("DealRejection") ;
	}

	public override void SetTooltipContent( string tooltipClass ,string content , object clientData)
	{

		// Restored on each call so a width narrowed for an earlier single-line text does not carry
		// over; the internal rectangle is kept in step.
		DescriptionLabel.Position.width = maxWidth ;
		DescriptionLabel.Position.height = minHeight ;

		Rect position = DescriptionLabel.GetPrivatePosition();
		position.width = DescriptionLabel.Position.width ;
		position.height = DescriptionLabel.Position.height ;
		DescriptionLabel.SetPrivatePosition(position);

		if ("GeneralCost" == tooltipClass)
		{
			// Cost text arrives ready-made and is shown as given, without localization.
			DescriptionLabel.ForceText(content);
		}
        else if (tooltipClass == "Event")
        {
            AGEcontrol.Localiser.LocalizeString(content, out DescriptionLabel.Text);
			DescriptionLabel.ForceText(DescriptionLabel.Text);
        }
		else if (tooltipClass == "DealRejection")
		{
			// Content is a comma-separated list of motives: A,B gives the intro line, then the
			// localized %ADescription and %BDescription, each on its own line.
			var motives = content.Split(new[] {','});

			AGEcontrol.Localiser.LocalizeString("%TermCanNotBeOfferedDescription", out DescriptionLabel.Text);
			DescriptionLabel.Text += "\n";
			for (var index = 0; index < motives.Length; index++)
			{
				if (index != 0)
				{
					DescriptionLabel.Text += "\n";
				}

				AGEcontrol.Localiser.LocalizeString('%' + motives[index] + "Description", out line);
				DescriptionLabel.Text += line;
			}
            DescriptionLabel.ForceText(DescriptionLabel.Text);
		}
		else if(AGEcontrol.Localiser != null )
		{
			// The key is % + content + descriptionAppend, so Foo gives %FooDescription; without a
			// localiser this branch is skipped and the label keeps its earlier text.
			AGEcontrol.Localiser.LocalizeString('%'+ content + descriptionAppend ,out DescriptionLabel.Text) ;
			DescriptionLabel.ForceText(DescriptionLabel.Text) ;
		}
		
		if (DescriptionLabel.GetTextLines().Count == 1)
		{
			float wantedRectWidth = DescriptionLabel.ComputeTextWidth(DescriptionLabel.GetTextLines()[0]);
			wantedRectWidth += 2f;
			if (wantedRectWidth < maxWidth)
			{
				DescriptionLabel.Position.width =  wantedRectWidth;
			}
		}

		// Rect of the title is internal and not updated yet
		position = DescriptionLabel.GetPrivatePosition();
		position.width = DescriptionLabel.Position.width ;
		position.height = DescriptionLabel.Position.height ;
		DescriptionLabel.SetPrivatePosition(position);

		// The background is the label plus a margin on each side: Margin 8 and a 122 by 40 label
		// give 138 by 56.
		Background.Position.width = 2*Margin + DescriptionLabel.Position.width ;
		Background.Position.height = 2*Margin + DescriptionLabel.Position.height ;

		AGEcontrol.Position = Background.Position ;
	}

	protected void ApplyTextToControl(AGEcontrol control , string text)
	{
		// The height is reset to the label minimum before the key is localized into the control's
		// text.
		control.Position.height = minHeight;
		Rect position = control.GetPrivatePosition();
		position.height = control.Position.height ;
		control.SetPrivatePosition(position);
		
		AGEcontrol.Localiser.LocalizeString( text , out control.Text) ;
		control.ForceText(control.Text) ;
	}
	
	protected void PlaceAndShowControl(AGEcontrol control,  ref float currentY )
	{
		// Null or empty text hides the control and leaves currentY unchanged.
		if (!string.IsNullOrEmpty(control.Text))
		{
			control.Position.y = currentY;
			control.Visible = true;
			currentY += control.Position.height + Margin;
		}
		else
		{
			control.Visible = false;
		}
	} 
}
