/*
 * Gathers textures into one atlas and records where each sits in it. Awake creates the
 * collections, Init empties them and reloads textures under DynamicTexturesPath, and AddTexture
 * registers more with an owner tag and an upper-cased name key. Build copies rectangles from a
 * prebuilt megatexture, or, when that gives no entries, packs the registered textures into a new
 * texture and puts it on AtlasMaterial.
 */
using System.Collections.Generic;
using UnityEngine;

public class AGEatlas : MonoBehaviour
{
    public int Size = 1024;
    public int Spacing = 1;
    public Texture2D MegaTexture;
    public Material AtlasMaterial;
    public string DynamicTexturesPath;
    /// <summary>
    /// Maps each texture to its rectangle in MegaTexture; after a runtime pack these are normalized
    /// coordinates from PackTextures.
    /// </summary>
    public Dictionary<Texture2D, Rect> TextureMap;
    public Dictionary<Texture2D, string> TextureOwner;
    public Dictionary<string, Texture2D> TextureLookup;
    public AGEmegatexture MegaTextureObject;
    private List<Texture2D> textureList;

    public static bool BuildAtlas { get; set; }

    public void Awake()
    {
        this.textureList = new List<Texture2D>();
        this.TextureMap = new Dictionary<Texture2D, Rect>();
        this.TextureLookup = new Dictionary<string, Texture2D>();
        this.TextureOwner = new Dictionary<Texture2D, string>();
    }

    /// <summary>
    /// Awake must have run first. TextureLookup and TextureOwner are cleared here as well.
    /// </summary>
    public void Init()
    {
        this.textureList.Clear();
        this.TextureMap.Clear();
        this.TextureLookup.Clear();
        this.TextureOwner.Clear();
        if (!string.IsNullOrEmpty(this.DynamicTexturesPath))
        {
            Object[] objArray = Resources.LoadAll(this.DynamicTexturesPath, typeof(Texture2D));
            for (int i = 0; i < objArray.Length; i++)
            {
                // Every texture loaded from the folder is tagged with the owner "Dynamic".
                this.AddTexture((Texture2D) objArray[i], "Dynamic");
            }
        }
    }

    public void AddTexture(Texture2D texture, string owner)
    {
        // Duplicates are detected by texture reference only; a different texture whose upper-cased
        // name is already a key makes Dictionary.Add throw.
        if (!this.textureList.Contains(texture))
        {
            this.textureList.Add(texture);
            this.TextureLookup.Add(texture.name.ToUpper(), texture);
            this.TextureOwner.Add(texture, owner);
        }
    }

    public void Build()
    {
        if (null != this.MegaTextureObject)
        {
            this.MegaTexture = this.MegaTextureObject.Texture;
            if ((null != this.MegaTexture) && (this.MegaTextureObject.Indices != null))
            {
                // An empty Indices array leaves this map empty, which sends control to the runtime
                // pack below.
                this.TextureMap = new Dictionary<Texture2D, Rect>();
                for (int i = 0; i < this.MegaTextureObject.Indices.Length; i++)
                {
                    AGEmegatextureIndex index = this.MegaTextureObject.Indices[i];
                    Texture2D texture = index.Texture;
                    if (null != texture)
                    {
                        this.TextureMap.Add(texture, index.Rectangle);
                    }
                    else
                    {
                        // An index without a stored texture is matched to textureList by position,
                        // so the list must be in the same order and at least as long as Indices.
                        texture = this.textureList[i];
                        this.TextureMap.Add(texture, index.Rectangle);
                    }
                }
            }
        }
        if ((this.TextureMap == null) || (this.TextureMap.Count == 0))
        {
            Diagnostics.Log("[AGEatlas] rebuilding the texture atlas...");
            this.MegaTexture = new Texture2D(this.Size, this.Size, TextureFormat.ARGB32, false);
            this.MegaTexture.filterMode = FilterMode.Bilinear;
            this.MegaTexture.wrapMode = TextureWrapMode.Clamp;
            Texture2D[] textures = new Texture2D[this.textureList.Count];
            for (int j = 0; j < this.textureList.Count; j++)
            {
                textures[j] = this.textureList[j];
            }
            // Padding is one pixel, the atlas may grow to 2048 pixels square, and the final true
            // makes the packed texture no longer readable from script.
            Rect[] rectArray = this.MegaTexture.PackTextures(textures, 1, 0x800, true);
            this.TextureMap = new Dictionary<Texture2D, Rect>();
            for (int k = 0; k < textures.Length; k++)
            {
                // PackTextures returns one rect per input in the same order, so index k pairs each
                // texture with its place.
                this.TextureMap[textures[k]] = rectArray[k];
            }
            // AtlasMaterial must be assigned by now, or this line throws.
            this.AtlasMaterial.mainTexture = this.MegaTexture;
        }
        else
        {
            Diagnostics.Log("[AGEatlas] rebuilt the atlas from the scriptable megatexture.", "(" + this.TextureMap.Count + " element(s) found in texture map).");
        }
    }
}
