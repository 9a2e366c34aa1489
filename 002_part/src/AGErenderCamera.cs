/*
 * Draws every registered AGErenderer after Unity has rendered this camera. Init caches the Unity
 * camera and its target texture, and when a render texture exists it builds a same-sized clear
 * texture filled with ClearColor. RegisterRenderer needs Init first, because the list is created
 * there. OnPostRender first clears the target by blitting that texture. Each visible renderer then
 * draws with the render area set to the texture size, or to the screen size when there is no
 * texture, and ActiveRenderers counts how many drew.
 */
using UnityEngine;
using System.Collections.Generic;

public class AGErenderCamera : MonoBehaviour
{

	public Color ClearColor = new Color(108.0f/255.0f,108.0f/255.0f,108.0f/255.0f,0.0f);
	public Texture2D ClearTexture;
	public int ActiveRenderers = 0;
	public bool DoPostRender = true;
	public RenderTexture TargetTexture = null;

	private List<AGErenderer> renderers;
	private AGEmeshBuilder.RenderInfo renderInfo;
	private Camera unityCamera;
	private bool initDone;

	public Camera GetUnityCamera() {
		return unityCamera;
	}
	
	public void RegisterRenderer(AGErenderer theRenderer) {
		renderers.Add(theRenderer);
	}

	public void Init() {
		if(!initDone) {
			renderers = new List<AGErenderer>();
			renderInfo = new AGEmeshBuilder.RenderInfo();
			unityCamera = GetComponent<Camera>();
			TargetTexture = unityCamera.targetTexture;
			initDone = true;
			if(TargetTexture != null) {
				ClearTexture = new Texture2D(TargetTexture.width,TargetTexture.height);
				for(int i=0 ; i<ClearTexture.width ; i++) {
					for(int j=0 ; j<ClearTexture.height ; j++) {
						ClearTexture.SetPixel(i,j,ClearColor);
					}
				}
				ClearTexture.Apply();
			}
		}
	}
	
	//! Enable or disable the Unity Blur script that blurs the texture just rendered by AGE.
	public void Blur(bool blur) {
		BlurEffect script = GetComponent<BlurEffect>();
		if(script != null) {
			script.enabled = blur;
		}
	}
	
	protected void OnPostRender() {
		if(DoPostRender && initDone) {
			if(TargetTexture != null) {
				Graphics.Blit(ClearTexture,TargetTexture);
			}
			ActiveRenderers = 0;
			for(int i=0 ; i<renderers.Count ; i++) {
				if(renderers[i].RendererControl.Visible) {
					if(TargetTexture != null) {
						renderInfo.RenderArea.width = TargetTexture.width;
						renderInfo.RenderArea.height = TargetTexture.height;
					}
					else {
						renderInfo.RenderArea.width = Screen.width;
						renderInfo.RenderArea.height = Screen.height;
					}
					renderers[i].Render(renderInfo);
					ActiveRenderers++;
				}
			}
		}
	}
}
