using UnityEngine;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;

/// <summary>
/// Holds one bitmap font: the parsed definition, the material it draws with and, when
/// IncorporateToAtlas is set, one cut-out texture per glyph for packing into that atlas.
/// </summary>
[Serializable]
public class AGEfont : MonoBehaviour
{
	#region Types

	/// <summary>
	/// Corresponds to the "font" tag in a bitmap-font-definition file.
	/// </summary>
	[Serializable]
	[XmlType("font"), XmlRoot("font")]
	public class FontDefinition
	{
		[XmlElement(Type = typeof(Info), ElementName="info")]
		public Info FontInfo
		{
			get; set;
		}
			
		[XmlElement(Type = typeof(Common), ElementName="common")]
		public Common FontCommon
		{
			get; set;
		}
		
		[XmlElement(Type = typeof(Pages), ElementName="pages")]
		public Pages FontPages
		{
			get; set;
		}

		[XmlElement(Type = typeof(Characters), ElementName="chars")]
		public Characters FontChars
		{
			get; set;
		}
	}
	
	/// <summary>
	/// Corresponds to the "info" tag in a bitmap-font-definition file.
	/// </summary>
	[XmlType("info")]
	public class Info
	{
		[XmlAttribute("face")]
		public string Face
		{
			get; set;
		}
	}
	
	/// <summary>
	/// Corresponds to the "common" tag in a bitmap-font-definition file.
	/// </summary>
	[XmlType("common")]
	public class Common
	{
		[XmlAttribute("lineHeight")]
		public float LineHeight
		{
			get; set;
		}		

		[XmlAttribute("base")]
		public int Base
		{
			get; set;
		}
	}
		
	/// <summary>
	/// Corresponds to the "pages" tag in a bitmap-font-definition file.
	/// </summary>
	[XmlType("pages")]
	public class Pages
	{
		[XmlElement(Type = typeof(Page), ElementName = "page")]
		public Page[] PageTable
		{
			get; set;
		}
	}
	
	/// <summary>
	/// Corresponds to the "page" tag in a bitmap-font-definition file.
	/// </summary>
	[XmlType("page")]
	public class Page
	{
		[XmlAttribute("id")]
		public int Id
		{
			get; set;
		}

		[XmlAttribute("file")]
		public string File
		{
			get; set;
		}
	}
	
	/// <summary>
	/// Corresponds to the "chars" tag in a bitmap-font-definition file.
	/// </summary>
	[XmlType("chars")]
	public class Characters
	{
		[XmlElement(Type = typeof(Character), ElementName = "char")]
		public Character[] PrivateCharTable
		{
			get; set;
		}

		/// <summary>
		/// Filled only by BuildCharTable; null until Init has parsed a definition, so lookups
		/// before that throw.
		/// </summary>
		[XmlIgnore]
		public Dictionary<char, Character> CharTable;

		/// <summary>
		/// Initializes a proper dictionary from a simple array of Character objects.
		/// </summary>
		public void BuildCharTable()
		{
			// Add throws on a duplicate id, so a definition listing the same char twice fails
			// here. The cast keeps only the low 16 bits of the id.
			CharTable = new Dictionary<char, Character>();
			
			foreach (Character character in PrivateCharTable)
			{
				CharTable.Add((char) character.Id, character);
			}
		}
	}
	
	/// <summary>
	/// Corresponds to the "char" tag in a bitmap-font-definition file.
	/// </summary>
	[XmlType("char")]
	public class Character
	{		
		[XmlAttribute("id")]
		public int Id
		{
			get; set;
		}
		
		[XmlAttribute("x")]
		public float X
		{
			get; set;
		}
		
		[XmlAttribute("y")]
		public float Y
		{
			get; set;
		}
		
		[XmlAttribute("width")]
		public float Width
		{
			get; set;
		}
		
		[XmlAttribute("height")]
		public float Height
		{
			get; set;
		}
				
		[XmlAttribute("xoffset")]
		public float Xoffset
		{
			get; set;
		}
		
		[XmlAttribute("yoffset")]
		public float Yoffset
		{
			get; set;
		}
		
		[XmlAttribute("xadvance")]
		public float Xadvance
		{
			get; set;
		}
		
        /// <summary>
        /// Normalised coordinates (0..1) into whichever texture FontMaterial uses; only valid after
        /// FinalizeFont.
        /// </summary>
        [XmlIgnore]
		public Rect TextureCoords;
	}
	#endregion
	
	public UnityEngine.Object FontDefinitionFile;
	public Material FontMaterial;
	public AGEatlas IncorporateToAtlas;
	
	private Dictionary<int, Texture2D> charTextureMap;

	/// <summary>
	/// Initialize this font: Read character definition file etc.
	/// </summary>
	public void Init()
	{
		if (null != FontDefinitionFile)
		{
			TextAsset textAsset = FontDefinitionFile as TextAsset;
			if (null != textAsset)
			{
				XmlSerializer xmlSerializer = new XmlSerializer(typeof(FontDefinition));
				TextReader reader = new StringReader(textAsset.text);
				FontDef = (FontDefinition)(xmlSerializer.Deserialize(reader));
				FontDef.FontChars.BuildCharTable();
				reader.Close();
			}
			
			// The glyph loop reads FontDef, so a definition file that is not a TextAsset leaves
			// FontDef unset and this loop throws.
			if (IncorporateToAtlas)
			{
				charTextureMap = new Dictionary<int, Texture2D>();
				
				foreach (KeyValuePair<char, Character> currentCharacter in FontDef.FontChars.CharTable)
				{
					Texture2D charTexture = new Texture2D((int) currentCharacter.Value.Width, (int) currentCharacter.Value.Height, TextureFormat.ARGB32, false);
					// GetPixels needs the source texture to be readable; the pixel rectangle also
					// must lie inside it.
					Texture2D textureTaken = (Texture2D) FontMaterial.mainTexture;
					// Definition y counts down from the top, Unity pixels count up from the
					// bottom. Example: 256 high texture, glyph at y 10 with height 20 starts at
					// row 256 - 10 - 20 = 226.
					charTexture.SetPixels(textureTaken.GetPixels((int) currentCharacter.Value.X,
						                                         textureTaken.height - (int) currentCharacter.Value.Y - (int) currentCharacter.Value.Height,
	                                                             (int) currentCharacter.Value.Width,
	                                                             (int) currentCharacter.Value.Height));
					// This name is the atlas lookup key that FinalizeFont rebuilds from the same
					// font name and char code, so both must stay in step.
					charTexture.name = (name + (int) currentCharacter.Key).ToUpper();
					charTexture.Apply();
					charTextureMap.Add((int) currentCharacter.Key, charTexture);
					IncorporateToAtlas.AddTexture(charTexture, name);
				}
			}			
		}
	}

	/// <summary>
	/// This method MUST be called when the atlas to which we belong to has been built.
	/// </summary>
	public void FinalizeFont()
	{
		if (IncorporateToAtlas != null)
		{
			// From here on the font draws with the atlas material, so the glyph coordinates must
			// all point into the atlas.
			FontMaterial = IncorporateToAtlas.AtlasMaterial;
			
			string textureId = string.Empty;
			Rect texturePosition;
			foreach (KeyValuePair<char, Character> currentCharacter in FontDef.FontChars.CharTable)
			{
				textureId = (name + (int) currentCharacter.Key).ToUpper();
				// Throws if the atlas lost or renamed any glyph that Init added.
				texturePosition = IncorporateToAtlas.TextureMap[IncorporateToAtlas.TextureLookup[textureId]];
				
				currentCharacter.Value.TextureCoords.x = texturePosition.x;
				currentCharacter.Value.TextureCoords.y = texturePosition.y;
				currentCharacter.Value.TextureCoords.width = texturePosition.width;
				currentCharacter.Value.TextureCoords.height = texturePosition.height;
			}			
		}
		else
		{
			foreach (KeyValuePair<char, Character> currentCharacter in FontDef.FontChars.CharTable)
			{
				currentCharacter.Value.TextureCoords.x = currentCharacter.Value.X / FontMaterial.mainTexture.width;
				// Same top-to-bottom flip as in Init, divided by height. Example: 256 high, y 10,
				// height 20 gives (256 - 20 - 10) / 256 = 0.8828.
				currentCharacter.Value.TextureCoords.y = (FontMaterial.mainTexture.height - currentCharacter.Value.Height - currentCharacter.Value.Y) / FontMaterial.mainTexture.height;
				currentCharacter.Value.TextureCoords.width = currentCharacter.Value.Width / FontMaterial.mainTexture.width;
				currentCharacter.Value.TextureCoords.height = currentCharacter.Value.Height / FontMaterial.mainTexture.height;
			}
		}
	}
	
	/// <summary>
	/// Gets the attributes of the given character.
	/// </summary>
	/// <param name="c">
	/// A character - <see cref="System.Char"/>
	/// </param>
	/// <param name="charDimensions">
	/// Destination vector that will contain the character width and height - <see cref="Vector2"/>
	/// </param>
	/// <param name="textureCoords">
	/// Destination vector that will contain the texture coordinates to apply to that character whenever it is needed - <see cref="Rect"/>
	/// </param>
	/// <param name="charOffset">
	/// Destination vector that will contain the parameters to apply to that character so that it is correctly placed vertically - <see cref="Vector2"/>
	/// </param>
	/// <param name="spacing">
	/// Destination float that will contain the amount of space we need to leave after drawing that character - <see cref="System.Single"/>
	/// </param>
	public void GetCharInfo(char c, ref Vector2 charDimensions, ref Rect textureCoords, ref Vector2 charOffset, ref float spacing)
	{
		// Unknown characters yield zero size, offset and advance, so they take no space;
		// textureCoords is left as the caller passed it.
		if (!FontDef.FontChars.CharTable.ContainsKey(c))
		{
			charDimensions = Vector2.zero;
			charOffset = Vector2.zero;
			spacing = 0;
			return;
		}

		Character charDefinition = FontDef.FontChars.CharTable[c];
		charDimensions.x = charDefinition.Width;
		charDimensions.y = charDefinition.Height;
		charOffset.x = charDefinition.Xoffset;
		charOffset.y = charDefinition.Yoffset;
		textureCoords = charDefinition.TextureCoords;
		spacing = charDefinition.Xadvance;
	}

	/// <summary>
	/// Gets the height taken by each line of text.
	/// </summary>
	/// <returns>
	/// A <see cref="System.Single"/>
	/// </returns>
	public float GetLineHeight()
	{
		return FontDef.FontCommon.LineHeight;
	}
	
	/// <summary>
	/// Computes the width of a single line of text.
	/// </summary>
	/// <param name="text">
	/// A <see cref="System.String"/>
	/// </param>
	/// <returns>
	/// A <see cref="System.Single"/>
	/// </returns>
	public float ComputeTextWidth(string text)
	{
		float width = 0;
		
		for (int i = 0; i < text.Length; i++)
		{
			if (!FontDef.FontChars.CharTable.ContainsKey(text[i]))
			{
				continue;
			}
			
			width += FontDef.FontChars.CharTable[text[i]].Xadvance;
		}
		
		return width;
	}
	
	/// <summary>
	/// Computes the width of a single line of text.
	/// </summary>
	/// <param name="text">
	/// String builder containing the text - <see cref="System.Text.StringBuilder"/>
	/// </param>
	/// <returns>
	/// A <see cref="System.Single"/> - the width of the text
	/// </returns>
	public float ComputeTextWidth(System.Text.StringBuilder text)
	{
		float width = 0;
		
		for (int i = 0; i < text.Length; i++)
		{
			if (!FontDef.FontChars.CharTable.ContainsKey(text[i]))
			{
				continue;
			}
			
			width += FontDef.FontChars.CharTable[text[i]].Xadvance;
		}
		
		return width;
	}
	
	/// <summary>
	/// Fetchs the texture of the character.
	/// </summary>
	/// <param name="charCode">
	/// Character code of the caracter - <see cref="System.Int32"/>
	/// </param>
	/// <returns>
	/// Texture of the wanted character - <see cref="Texture2D"/>
	/// </returns>
	public Texture2D FetchTextureOfChar(int charCode)
	{
		// Only filled when an atlas was set in Init; otherwise charTextureMap is null, and an
		// unknown code throws KeyNotFoundException.
		return charTextureMap[charCode];
	}

	[XmlElement(Type = typeof(FontDefinition), ElementName = "font")]
	public FontDefinition FontDef
	{
		get; set;
	}
}
