/*
 * Draws one tree of AGEcontrols rooted at the control on the same object, batching its geometry
 * through an AGEmeshBuilder. Awake finds or adds the mesh builder and caches the root control.
 * Init puts every texture the tree uses into the atlas and assigns fonts from the shared map.
 * Render, called each frame by the render camera, walks the tree, drawing visible controls and
 * running their queued events. It then closes the batch and resets the GL viewport to the full
 * screen.
 */
using UnityEngine;
using System.Collections.Generic;

public class AGErenderer : MonoBehaviour
{
	public float ScaleFactor = 1.0f;
	public AGEatlas Atlas;
	public Camera RenderCamera;
	public Material DynamicMaterial;

	public bool Layer1 = true;
	public bool Layer2 = true;
	public bool Layer3 = true;
	public bool Layer4 = true;

	public AGErenderCamera AGErenderCamera;

	private GUISkin baseSkin;
	private Dictionary<string,AGEfont> fontMap;

	private AGEmeshBuilder meshBuilder;

	private Vector2 startOffset;

	public AGEcontrol RendererControl {
		get;
		private set;
	}

	public void Init(GUISkin refskin, Dictionary<string,AGEfont> globalFontMap) {
		baseSkin = refskin;

		fontMap = globalFontMap;

		// RenderCamera must be assigned before Init, since its AGErenderCamera is read here.
		AGErenderCamera = RenderCamera.GetComponent<AGErenderCamera>();

		// Both walks recurse through child transforms, so each child transform of the root is
		// expected to carry an AGEcontrol.
		CollectFontsAndTextures(RendererControl);
		SetRenderedFont(RendererControl,fontMap);
	}
		
	public void Render(AGEmeshBuilder.RenderInfo renderInfo) {
		meshBuilder.Init(DynamicMaterial);

		GL.PushMatrix();

		renderInfo.Viewport = renderInfo.RenderArea;
		meshBuilder.SetViewport(renderInfo);
		meshBuilder.BeginRender(Atlas.AtlasMaterial);
		renderInfo.MeshBuilder = meshBuilder;
		renderInfo.Atlas = Atlas;
		renderInfo.FontMap = fontMap;
		renderInfo.BaseSkin = baseSkin;
		renderInfo.Scale = ScaleFactor;

		startOffset.x = 0;
		startOffset.y = 0;
		// A scale other than 1 centres the content. With Scale 0.5 on a 1920 by 1080 screen the
		// offset is (480, 270), so the half-size interface sits in the middle.
		if(renderInfo.Scale != 1.0f) {
			startOffset.x = 0.5f*Screen.width*(1.0f-renderInfo.Scale);
			startOffset.y = 0.5f*Screen.height*(1.0f-renderInfo.Scale);
		}
		
		Diagnostics.Assert(RendererControl  != null);
		
		RenderHierarchy(RendererControl,renderInfo,startOffset,RendererControl.GetPrivateColor(),
			RendererControl.GetPrivateAlpha());
		
		meshBuilder.EndRender();
		GL.PopMatrix();
		Rect viewport = Rect.MinMaxRect(0,0,Screen.width,Screen.height);
		GL.Viewport(viewport);
	}
	
	public void ReleaseDynamicTexture(Texture2D texture) {
		meshBuilder.ReleaseDynamicTexture(texture);
	}

	private void Awake() {
		meshBuilder = GetComponent<AGEmeshBuilder>();
		if(meshBuilder == null) {
			meshBuilder = gameObject.AddComponent<AGEmeshBuilder>();
		}
		RendererControl = GetComponent<AGEcontrol>();
		Diagnostics.Assert(RendererControl != null, "Renderer "+name+" has now AGEcontrol on it");
		startOffset = new Vector2(0,0);
	}

	private void Start() {

	}
	
	private void SetRenderedFont(AGEcontrol control, Dictionary<string,AGEfont> fontMap) {
		control.SetRenderedFont(fontMap);
		foreach(Transform child in control.transform) {
			SetRenderedFont(child.GetComponent<AGEcontrol>(),fontMap);
		}
	}
	
	private void CollectFontsAndTextures(AGEcontrol control) {
		// A missing or unmatched font is reported only when the control has text, and matching
		// goes by the Unity font's name in fontMap.
		Font unityFont = control.GetFont(true);
		if(!string.IsNullOrEmpty(control.Text)) {
			if(unityFont == null) {
				Diagnostics.LogError("Control "+control.name+" tries to display a text without a font");
			}
			else if(!fontMap.ContainsKey(unityFont.name)) {
				Diagnostics.LogError("Control "+control.name+" uses Unity font <"+unityFont.name+">, but no AGEfont bears the same name");
			}
		}
		// Style textures for all eight interaction states, normal and on, are added to the atlas.
		control.CollectStyleTextures(ref Atlas,AGEinteractionMode.NORMAL);
		control.CollectStyleTextures(ref Atlas,AGEinteractionMode.HOVER);
		control.CollectStyleTextures(ref Atlas,AGEinteractionMode.ACTIVE);
		control.CollectStyleTextures(ref Atlas,AGEinteractionMode.FOCUSED);
		control.CollectStyleTextures(ref Atlas,AGEinteractionMode.ON_NORMAL);
		control.CollectStyleTextures(ref Atlas,AGEinteractionMode.ON_HOVER);
		control.CollectStyleTextures(ref Atlas,AGEinteractionMode.ON_ACTIVE);
		control.CollectStyleTextures(ref Atlas,AGEinteractionMode.ON_FOCUSED);
		// Images, text cursor images and each frame of an AGEmodifierTextureArray are added as
		// well, under the control's name.
		if(control.Image != null) {		
			Atlas.AddTexture(control.Image,control.name);
		}
		if(control.GetComponent<AGEcontrolTextAbstract>() != null) {
			AGEcontrolTextAbstract abstractText = control.GetComponent<AGEcontrolTextAbstract>();
			if(abstractText.CursorImage != null) {
				Atlas.AddTexture(abstractText.CursorImage,control.name);
			}
		}
		if(control.GetComponent<AGEmodifierTextureArray>() != null) {
			AGEmodifierTextureArray array = control.GetComponent<AGEmodifierTextureArray>();
			for(int i=0 ; i<array.TextureArray.Length ; i++) {
				Atlas.AddTexture(array.TextureArray[i],control.name);
			}
		}
		
		foreach(Transform child in control.transform) {
			CollectFontsAndTextures(child.GetComponent<AGEcontrol>());
		}
	}
	
	/// <summary>
	/// positionOffset, combinedColor and combinedAlpha are copies that the control's Render updates
	/// through ref. Children therefore inherit this control's accumulated offset and tint, while
	/// siblings all start from the parent's values. globalArea keeps the viewport held on entry so
	/// it can be restored.
	/// </summary>
	private void RenderHierarchy(AGEcontrol localControl, AGEmeshBuilder.RenderInfo renderInfo, Vector2 positionOffset, Color combinedColor, float combinedAlpha) {
		if(localControl.Visible) {
			Rect globalArea = renderInfo.Viewport;
			// The control's rectangle is scaled and offset the same way as its drawing, so x 100
			// with Scale 0.5 and offset 480 gives 530. It is then intersected with the viewport,
			// and the batch restarts with the new viewport only when the intersection is
			// non-empty.
			if(localControl.ClipContent) {
				Rect clientArea = localControl.GetPrivatePosition();
				clientArea.x = positionOffset.x + clientArea.x * renderInfo.Scale;
				clientArea.y = positionOffset.y + clientArea.y * renderInfo.Scale;
				clientArea.width *= renderInfo.Scale;
				clientArea.height *= renderInfo.Scale;
				renderInfo.Viewport = AGEutils.ClipRectangle(renderInfo.Viewport,clientArea);
				if(renderInfo.Viewport.width > 0 && renderInfo.Viewport.height > 0) {
					meshBuilder.EndRender();
					meshBuilder.SetViewport(renderInfo);
					meshBuilder.BeginRender(null);
				}
			}
			// An empty viewport skips drawing and events for this control, yet its children are
			// still visited.
			if(renderInfo.Viewport.width > 0 && renderInfo.Viewport.height > 0) {
				// The offset before Render is kept because the scroll view's clip rectangle is
				// placed from the parent's origin.
				Vector2 parentOffset = positionOffset;
				localControl.Render(renderInfo,ref positionOffset,ref combinedColor,ref combinedAlpha);
				// **** CALL BACKS *****
				if(!localControl.IsEventQueueEmpty()) {
					localControl.ProcessEvents();
				}
				// This clip is applied after the control has drawn itself, so only its children
				// are cut.
				if(localControl.SpecialClip) {
					Rect clientArea = localControl.GetComponent<AGEcontrolScrollView>().GetClipRect();
					clientArea.x = parentOffset.x + clientArea.x*renderInfo.Scale;
					clientArea.y = parentOffset.y + clientArea.y*renderInfo.Scale;
					clientArea.width *= renderInfo.Scale;
					clientArea.height *= renderInfo.Scale;
					renderInfo.Viewport = AGEutils.ClipRectangle(renderInfo.Viewport,clientArea);
					if(renderInfo.Viewport.width > 0 && renderInfo.Viewport.height > 0) {
						meshBuilder.EndRender();
						meshBuilder.SetViewport(renderInfo);
						meshBuilder.BeginRender(null);
					}
				}
			}
			List<AGEcontrol> children = localControl.GetChildrenControls();
			for(int i=0 ; i<children.Count ; i++) {
				RenderHierarchy(children[i],renderInfo,positionOffset,combinedColor,combinedAlpha);
			}
			// The viewport held on entry is restored here; when both flags are set, the
			// ClipContent block below does it once instead.
			if(localControl.SpecialClip && !localControl.ClipContent) {
				renderInfo.Viewport = globalArea;
				meshBuilder.EndRender();
				meshBuilder.SetViewport(renderInfo);
				meshBuilder.BeginRender(null);
			}
			if(localControl.ClipContent) {
				renderInfo.Viewport = globalArea;
				meshBuilder.EndRender();
				meshBuilder.SetViewport(renderInfo);
				meshBuilder.BeginRender(null);
			}
		}
	}
}
