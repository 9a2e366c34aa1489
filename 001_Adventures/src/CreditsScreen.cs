/*
 * Builds a scrolling credits list and plays it. Load deserializes the expansion or base credits
 * file depending on whether the expansion pack is active. It then stacks headers, images, credit
 * lines and word-wrapped paragraph lines vertically under CreditsContent, and derives the scroll's
 * start, end and duration from the total height. Show fades the list in and starts the scroll.
 * Update closes the screen on any key press or once the scroll finishes, and Close fades out and
 * returns to the main menu.
 */
using System.Text;

using UnityEngine;
using System.Collections.Generic;

public class CreditsScreen : _Screen
{
	/// <summary>
	/// Divides the scroll distance in Load to give the animation duration.
	/// </summary>
	public const int	ScrollSpeed			= 50;
	/// <summary>
	/// Paragraphs longer than this many characters are split into several lines.
	/// </summary>
	public const int	MaxCreditsCharPerLine	= 135;
	
	public MainMenuScreen	MainMenuScreen;

	public AGEcontrol		CreditsContent;
	public AGEmodifierAlpha	CreditsAlphaModifier;
	public AGEmodifierPosition	CreditsPositionModifier;

	public Transform	CreditImagePrefab;
	public Transform	CreditH0Prefab;
	public Transform	CreditLinePrefab;
	public Transform	CreditParagraphPrefab;

	public TextAsset	CreditsFile;
	public TextAsset	CreditsFile_Xp1;
	
	#region Privates
	private Credits			creditsData;
	
	/// <summary>
	/// Buffers reused for every paragraph and cleared before each one.
	/// </summary>
	private StringBuilder	creditsText = new StringBuilder();
	private List<string>	creditsList = new List<string>();
	#endregion
	
	public override void Load ()
	{
	    if (DLC.ExpansionPack.Activated) {
		creditsData = Credits.Deserialize(CreditsFile_Xp1);
	    }
	    else {
		creditsData = Credits.Deserialize(CreditsFile);
	    }

		// Extents are computed before any position or height is read below.
		AGEcontrol.GetComponent<AGEformAnchor>().ComputeExtents();
		
		CreditsContent.GetComponent<AGEformAnchor>().ComputeExtents();
		
		if (null != creditsData.Elements)
		{
			// Running total of item heights, so each item is placed directly below the previous
			// one.
			float posY = 0.0f;
			
			for (int i = 0 ; i < creditsData.Elements.Length ; i++)
			{
				Credits.Element elt = creditsData.Elements[i];
				
				Transform	itemTransform = null;
				AGEcontrol	control = null;
				
				if (elt is Credits.H0)
				{
					itemTransform = Instantiate(CreditH0Prefab) as Transform;
					control = itemTransform.GetComponent<AGEcontrol>();
					control.Text = (elt as Credits.H0).Text;
				}
				else if (elt is Credits.Image)
				{
					itemTransform = Instantiate(CreditImagePrefab) as Transform;
					control = itemTransform.GetComponent<AGEcontrol>();
					control.Image = AGEmanager.Instance.FindDynamicTexture((elt as Credits.Image).Src, false);
					// The control takes the texture's height, so the next item starts below the
					// image.
					control.Position.height = control.Image.height;
				}
				else if (elt is Credits.CreditLine)
				{
					itemTransform = Instantiate(CreditLinePrefab) as Transform;
					control = itemTransform.GetComponent<AGEcontrol>();
					
					// Only children named Title and Name receive text; any other child is left as
					// the prefab set it.
					foreach (Transform child in control.transform)
					{
						AGEcontrol childControl = child.GetComponent<AGEcontrol>();
						
						if(childControl.name == "Title")
						{
							childControl.Text = (elt as Credits.CreditLine).Title;
						}
						else if (child.name == "Name")
						{
							childControl.Text = (elt as Credits.CreditLine).Name;
						}
					}
				}
				else if (elt is Credits.Paragraph)
				{
					creditsList.Clear();
					creditsText.Length = 0;
					creditsText.Append((elt as Credits.Paragraph).Text);

					// Each pass finds the last space within the first 135 characters and emits the
					// text up to and including it. The remainder, once it is 135 characters or
					// fewer, becomes the final line.
					while (creditsText.Length > MaxCreditsCharPerLine)
					{
						int lastSpace = -1;
						for (int j = 0; j < MaxCreditsCharPerLine; j++)
						{
							if (creditsText[j] == ' ')
							{
								lastSpace = j;
							}
						}
						creditsList.Add(creditsText.ToString(0, lastSpace+1));
						creditsText.Remove(0, lastSpace);
					}
					if (creditsText.Length > 0)
					{
						creditsList.Add(creditsText.ToString());
					}
					
					for (int j = 0; j < creditsList.Count; j++)
					{
						itemTransform = Instantiate(CreditParagraphPrefab) as Transform;
						control = itemTransform.GetComponent<AGEcontrol>();
						
						itemTransform.parent = CreditsContent.transform;
						
						control.Init();
						control.GetComponent<AGEformAnchor>().ComputeExtents();
						control.Text = creditsList[j];
						control.ForceText(control.Text, null);
						// Lines are named with a zero-padded index; for a paragraph at i=4 with
						// three lines this gives Item004, Item005 and Item006.
						itemTransform.name = "Item" + (i + j).ToString("D3");
						control.Position.y = posY;
						posY += control.Position.height;
					}
				}
					
				// Paragraph lines were already parented and positioned inside their own loop.
				if(!(elt is Credits.Paragraph))
				{
					if (null != itemTransform && null != control)
					{
						itemTransform.parent = CreditsContent.transform;
						
						itemTransform.name = "Item" + i.ToString("D3");
						control.Position.y = posY;
				
						posY += control.Position.height;
					}
				}
			}
			
			// The scroll starts one screen height down and ends above by the content plus two
			// screen heights. With height 720 and posY 3000: StartY 720, EndY -3720, Duration
			// 4440/50 = 88.8.
			CreditsPositionModifier.StartY = AGEcontrol.GetPrivatePosition().height;
			CreditsPositionModifier.EndY = CreditsPositionModifier.StartY - posY - 2 * AGEcontrol.GetPrivatePosition().height;
			
			CreditsPositionModifier.Duration = (CreditsPositionModifier.StartY - CreditsPositionModifier.EndY)/ScrollSpeed;
		}
	}
	
	public override void Show (params object[] parameters)
	{
		base.Show();

		// A slow fade-in; Close sets a short duration before fading out in reverse.
		CreditsAlphaModifier.Duration = 10;
		
		CreditsPositionModifier.StartAnimation();
		CreditsAlphaModifier.StartAnimation();

		// Places the content at the scroll's start so it begins off the bottom of the screen.
		CreditsContent.Position.y = CreditsPositionModifier.StartY;
	}
	
	public void	Close ()
	{
		CreditsAlphaModifier.Duration = 0.1f;		
		
		CreditsAlphaModifier.StartAnimationReverse();
		
		MainMenuScreen.SetScaleUp();
		SetScaleDown();
		
		IGuiService guiService = _Services.GetService<IGuiService>();
		
		guiService.Show(MainMenuScreen.name);
	}
	
	public override void MenuBack ()
	{
		Close();
	}
	
	protected override void Update ()
	{
		base.Update();
		
		if (AGEcontrol.Visible)
		{
			// Closes on any key press, or once the scroll animation has started and completed.
			if ((Input.anyKeyDown) || ((CreditsPositionModifier.IsStarted()) && (CreditsPositionModifier.IsComplete()))) Close();
		}
	}
}
