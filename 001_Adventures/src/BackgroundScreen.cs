/*
 * Sets up the shared backdrop image and turns a blur on the post-effects camera on when the screen
 * is shown and off when it is hidden.
 */
using UnityEngine;


/// <summary>
/// Background screen
/// </summary>
public class BackgroundScreen : _Screen
{

    #region Fields

	public static BackgroundScreen Instance;

	public AGEcontrol Backdrop;
	
		
	#endregion

    #region Private Fields

	private Camera	postEffectsCamera;

	#endregion

    #region _Screen Implementation

    /// <summary>
    /// Load the screen
    /// </summary>
    public override void Load()
    {
        base.Load();

		// Load assigns the static Instance, so it refers to the last loaded BackgroundScreen.
		Instance = this;
		
		// The camera is looked up by object name once in Load; Show and Hide then use it.
		postEffectsCamera = GameObject.Find("PostEffectsCamera").camera;

		// Read the background image.
        this.Backdrop.Image = AGEmanager.Instance.FindDynamicTexture("GUI/DynamicBitmaps/Backdrops/backScreen");
	}

    public override void Show(params object[] parameters)
    {
		postEffectsCamera.GetComponent<BlurEffect>().enabled = true;
    }

    /// <summary>
    /// Hide the screen
    /// </summary>
    public override void Hide(bool instant = false)
    {
        postEffectsCamera.GetComponent<BlurEffect>().enabled = false;
    }

	#endregion

}
