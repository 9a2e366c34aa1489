using UnityEngine;

/// <summary>
/// Represents a bomb type.
/// </summary>
public class BombTypeXp1 : MonoBehaviour
{
	//////////////////////////////////////////////////
	/* Members */
	/* Usually a root control to manager enable and visible. */
	public AGEcontrol			AGEcontrol;

	public AGEcontrol			BombTypeImage;
	public AGEcontrol			BombTypeName;
	public AGEcontrolButton		SelectionButton;

	private string bombCatName;

	//////////////////////////////////////////////////
	/* Methods */
	public void SetContent(string bombCategory, string selectMethod, GameObject client)
	{
		// The category string drives the texture path, tooltip key, localization key and callback
		// data, so they must all exist under the same name.
		this.BombTypeImage.Tooltip = bombCategory;
		this.BombTypeImage.Image = AGEmanager.Instance.FindDynamicTexture("Gui/DynamicBitmaps/Bombs/Bomb" + bombCategory);
		this.SelectionButton.Tooltip = "General:Bomb" + bombCategory;
		AGEutils.TruncateString(AGEcontrol.Localiser.LocalizeString("%Bomb" + bombCategory + "Title"), this.BombTypeName, ref this.BombTypeName.Text);

		this.SelectionButton.OnActivateMethod = selectMethod;
		this.SelectionButton.OnActivateObject = client;
		// The callback receives "Bomb." plus the category, e.g. "Bomb.X" for category X.
		this.SelectionButton.OnActivateData = "Bomb." + bombCategory;
	}

	public void Clear()
	{
		// Clearing all three stops a recycled entry from firing the previous callback.
		this.SelectionButton.OnActivateMethod = null;
		this.SelectionButton.OnActivateObject = null;
		this.SelectionButton.OnActivateData = null;
	}
}
