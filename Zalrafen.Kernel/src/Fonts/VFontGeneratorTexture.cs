/*
 * Loads an emoji texture font from a document in the emoji folder and wraps it as a VFont that
 * owns its textures. The document is read, and its root embedded-texture object becomes a texture
 * font that initialises the emoji collection. Each texture handle is then moved into a VTexture.
 * On any failure vFont stays null, and only a failed read is logged.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using SharpDX;
using SharpDX.DirectWrite;

using TextAlignment = System.Drawing.StringAlignment;

using Zalrafen.Designer.Shared;
using Zalrafen.FileFormat;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;
using Zalrafen.Utilities;



namespace Zalrafen.Fonts
{
	#region internal class VFontGeneratorTexture

	/// <summary>
	/// Texture preparing for font generate.
	/// </summary>
	internal class VFontGeneratorTexture
	{

		#region FontGeneration

		internal static void GetTextureFont(string fileName, EmojiFlags emojiFilter, byte version, out VFont vFont)
		{
			vFont = null;

			string path = Path.Combine(IOConstants.EMOJIS, fileName);

			// Retrieve Document from Table
			using (Document document = new Document())
			{
				if (document.Read(path, sObjectType.EmbeddedTextureFunction, false))
				{
					var objId = document.FindRootObject(sObjectType.EmbeddedTextureFunction, 0);
					if (objId != IntPtr.Zero)
					{
						var emojiFont = document.CreateTextureFont(objId, true);
						UnicodeEmojiCollection.Init(emojiFont, emojiFilter, true);

						int count = emojiFont.Textures.Length;
						VTexture[] vTextures = new VTexture[count];
						CreateTexturePara[] createTexturePars = new CreateTexturePara[count];
						for (int index = 0; index < count; index++)
						{
							vTextures[index] = new VTexture(emojiFont.Textures[index]);
							createTexturePars[index] = emojiFont.Textures[index].GetInfo();
							// Clearing the source slot hands the handle over, so the texture font
							// from the document no longer refers to it.
							emojiFont.Textures[index] = TextureHandle.Null;
						}

						// VTextureFont takes the ownershp of all texturehandles
						vFont = new VTextureFont(vTextures, emojiFont.Glyphs, createTexturePars, 1);
						return;
					}
				}
				else
				{
					VLog.Error(SR.FontGenerator_Module, String.Format(SR.E21501, path));
				}
			}

		}

		#endregion

	}

	#endregion internal class VFontGeneratorTexture
}
