/*
 * Maps parts of a COLLADA geometry and effect tree onto classes filled by XmlSerializer, and turns
 * them into data for SlimDX and Direct3D 9. CSource parses the text of its data array with
 * invariant culture and groups the values into vectors by the accessor stride, while the
 * CPrimitive subclasses expose their inputs and index lists. CMesh.GetVertexData ties these
 * together: it picks the first primitive of the requested kind, reads positions through the
 * vertices element and normals and texture coordinates through the primitive's inputs, and reports
 * each input's offset plus the per-vertex index stride. CEffect follows newparam and image
 * references to build a Direct3D material with a texture file name.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Web;
using System.Globalization;

using Zalrafen.Kernel;


namespace Zalrafen.Import.COLLADA {
  
  /// <summary>
  /// A source element. The raw array node is kept as XML and parsed on demand, and the accessor
  /// under technique_common supplies the stride used to group values.
  /// </summary>
  public class CSource : CElement {

    // ===================================================================

    [XmlElement("technique")]
    public CTechniqueCore[] Techniques;

    /// <summary>
    /// Catches a child element that no other field maps, which is where the float, int, bool, Name
    /// and IDREF arrays land. The element's tag decides the value type, and its count, id and name
    /// attributes are read from here.
    /// </summary>
    [XmlAnyElement]
    public XmlElement SourceArray;

    /// <summary>
    /// Its accessor's stride text is what GetArrayStride parses.
    /// </summary>
    [XmlElement("technique_common")]
    public CTechniqueCommon TechniqueCommon;

    // ===================================================================

    private IFormatProvider numFormat = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Maps the array element's tag to the CLR type that GetArray converts its tokens to.
    /// Name_array and IDREF_array both become string, and any other tag yields object.
    /// </summary>
    public Type GetTypeOfArray() {
      string name = this.SourceArray.Name;
      switch(name) {
        case "float_array":
          return typeof(float);
        case "int_array":
          return typeof(int);
        case "bool_array":
          return typeof(bool);
        case "Name_array":
        case "IDREF_array":
          return typeof(string);
        default:          
          break;
      }
      return typeof(object);
    }

    /// <summary>
    /// Reads the count attribute and returns 0 when the array node or the attribute is absent, in
    /// which case GetArray yields an empty array. Count text that is not an integer throws from
    /// Convert.ChangeType.
    /// </summary>
    public int GetArrayCount(){
      XmlAttribute att = null;
      if(this.SourceArray != null) {
        att = this.SourceArray.GetAttributeNode("count");
      }
      if(att != null) {
        return (int)Convert.ChangeType(att.Value, typeof(int), numFormat);
      }
      return 0;
    }

    /// <summary>
    /// Returns the id attribute of the array node, or null when either the node or the attribute is
    /// missing.
    /// </summary>
    public string GetArrayID() {
      XmlAttribute att = null;
      if(this.SourceArray != null) {
        att = this.SourceArray.GetAttributeNode("id");
      }
      if(att != null) {
        return att.Value;
      }
      return null;
    }

    /// <summary>
    /// Same lookup as GetArrayID, applied to the name attribute.
    /// </summary>
    public string GetArrayName() {
      XmlAttribute att = null;
      if(this.SourceArray != null) {
        att = this.SourceArray.GetAttributeNode("name");
      }
      if(att != null) {
        return att.Value;
      }
      return null;
    }

    /// <summary>
    /// Returns -1 as a sentinel when there is no accessor or stride, or when int.Parse rejects the
    /// stride text (the empty catch swallows the error). The vector readers replace -1 with 3 or 2.
    /// </summary>
    public int GetArrayStride() {
      if(this.TechniqueCommon != null && 
         this.TechniqueCommon.Accessor != null && 
         this.TechniqueCommon.Accessor.Stride != null) {
        try {
          return int.Parse(this.TechniqueCommon.Accessor.Stride, numFormat);
        }
        catch {}
      }
      return -1;
    }

    /// <summary>
    /// Tokenizes the array text on spaces, carriage returns and line feeds, then converts the first
    /// count tokens to the array's type. The count attribute caps the result and the token count
    /// caps it again: count 6 with 4 tokens gives 4 values, while count 6 with 8 tokens gives 6 and
    /// the last two are ignored.
    /// </summary>
    public object[] GetArray(){
      if(this.SourceArray == null) {
        return null;
      }

      char[] charArray = {' ', '\r', '\n'};  
      string[] tokenArray = LineParser.Tokenize(this.SourceArray.InnerText, charArray);
      int count = this.GetArrayCount();
      Type t = this.GetTypeOfArray();
      if (tokenArray.Length < count)
        count = tokenArray.Length;
      object[] objArray = new object[count];
      for(int i=0; i<count; ++i) {
        // Invariant culture keeps '1.5' parsed with a decimal point whatever the system locale is.
        objArray[i] = Convert.ChangeType(tokenArray[i], t, numFormat);
      }

      return objArray;
    }

    /// <summary>
    /// Groups the values into vectors of stride values each, taking the first three of every group.
    /// Each flip flag negates its component, and Z is negated once more regardless of the flags.
    /// With stride 3 and tokens 1 2 3, no flags give (1, 2, -3) and flipZSign gives (1, 2, 3). A
    /// stride of 4 reads 1 2 3 from '1 2 3 9' and skips the 9.
    /// </summary>
    public List<SlimDX.Vector3> GetVector3List(bool flipXSign, bool flipYSign, bool flipZSign) {
      Type t = this.GetTypeOfArray();
      if(t != typeof(int) && t != typeof(float)) {
        throw new Exception("Value Array has wrong type for Vector3 array!");
      }
      object[] vec3Array = this.GetArray();
      if(vec3Array != null) {
        float ix, iy, iz;
        ix = 1.0f; 
        iy = 1.0f;
        iz = 1.0f;
        if(flipXSign) {
          ix = -1.0f;
        }
        if(flipYSign) {
          iy = -1.0f;
        }
        if(flipZSign) {
          iz = -1.0f;
        }
        int count = vec3Array.Length;
        int stride = this.GetArrayStride();
        if(stride == -1) {
          stride = 3;
        }
        // The capacity is only a hint. The loop adds one vector per stride group, so 9 values with
        // stride 3 give 3 vectors.
        List<SlimDX.Vector3> vecList = new List<SlimDX.Vector3>(count/stride);
        for(int i = 0; i < count; i += stride) {
          // The leading minus on Z applies to every vector, so a Z flip request cancels it rather
          // than adding a second negation.
          vecList.Add(new SlimDX.Vector3(ix*(float)vec3Array[i], iy*(float)vec3Array[i+1], -iz*(float)vec3Array[i+2]));
        }
        return vecList;
      }
      return null;
    }

    /// <summary>
    /// Same grouping as the Vector3 reader, with a default stride of 2, taking the first two values
    /// of each group unchanged; tokens 0.25 0.75 give (0.25, 0.75).
    /// </summary>
    public List<SlimDX.Vector2> GetVector2List() {
      Type t = this.GetTypeOfArray();
      if(t != typeof(int) && t != typeof(float)) {
        throw new Exception("Value Array has wrong type for Vector3 array!");
      }
      object[] uvArray = this.GetArray();
      if(uvArray != null) {
        int count = uvArray.Length;
        int stride = this.GetArrayStride();
        if(stride == -1) {
          stride = 2;
        }
        List<SlimDX.Vector2> vecList = new List<SlimDX.Vector2>(count/stride);
        for(int i = 0; i < count; i += stride) {
          vecList.Add(new SlimDX.Vector2((float)uvArray[i], (float)uvArray[i+1]));
        }
        return vecList;
      }
      return null;
    }

    /// <summary>
    /// Like the parameterless overload, except each flag negates its component: flipVSign turns
    /// (0.25, 0.75) into (0.25, -0.75). GetVertexData uses this overload for texture coordinates.
    /// </summary>
    public List<SlimDX.Vector2> GetVector2List(bool flipUSign, bool flipVSign) {
      Type t = this.GetTypeOfArray();
      if(t != typeof(int) && t != typeof(float)) {
        throw new Exception("Value Array has wrong type for Vector3 array!");
      }
      object[] uvArray = this.GetArray();
      if(uvArray != null) {
        float ix, iy;
        ix = 1.0f; 
        iy = 1.0f;
        if(flipUSign) {
          ix = -1.0f;
        }
        if(flipVSign) {
          iy = -1.0f;
        }
        int count = uvArray.Length;
        int stride = this.GetArrayStride();
        if(stride == -1) {
          stride = 2;
        }
        List<SlimDX.Vector2> vecList = new List<SlimDX.Vector2>(count/stride);
        for(int i = 0; i < count; i += stride) {
          vecList.Add(new SlimDX.Vector2(ix*(float)uvArray[i], iy*(float)uvArray[i+1]));
        }
        return vecList;
      }
      return null;
    }

    /// <summary>
    /// Returns the tokens of a Name_array or IDREF_array as strings, one entry per token; any other
    /// array kind throws.
    /// </summary>
    public string[] GetStringArray() {
      Type t = this.GetTypeOfArray();
      if(t != typeof(string)) {
        throw new Exception("Value Array has wrong type for string array!");
      }
      object[] objArray = this.GetArray();
      if(objArray != null) {
        int count = objArray.Length;
        int stride = 1;
        string[] strArray = new string[count/stride];
        for(int i = 0; i < count; i += stride) {
          strArray[i] = (string)objArray[i];
        }
        return strArray;
      }
      return null;
    }
  }

  /// <summary>
  /// One input reference of a vertices or primitive element. All attributes stay as text: Offset is
  /// parsed by GetMaxOffsetInInputs and GetVertexData, Set by GetInputBySemanticAndSet, and Source
  /// is resolved to a CSource through COLLADADocument.GetReferenceURL and CMesh.GetSourceByID.
  /// </summary>
  public class CInput {

    // ===================================================================

    [XmlAttribute("offset")]
    public string Offset;

    [XmlAttribute("semantic")]
    public string Semantic;

    [XmlAttribute("source")]
    public string Source;

    [XmlAttribute("set")]
    public string Set;

    // ===================================================================
  }

  /// <summary>
  /// Lists the per-vertex inputs; GetVertexData requires the first of them to be the POSITION
  /// input.
  /// </summary>
  public class CVertices : CElement {

    // ===================================================================

    [XmlElement("input")]
    public CInput[] Inputs;

    [XmlElement("extra")]
    public CExtra[] Extras;

    // ===================================================================
  }

  /// <summary>
  /// The common profile of an effect. Its newparam entries are what GetD3DMaterial follows from a
  /// texture reference to a surface.
  /// </summary>
  public class CProfileCOMMON : CElement {

    // ===================================================================

    [XmlElement("image")]
    public CImage[] Images;

    [XmlElement("newparam")]
    public CNewParam[] NewParams;

    [XmlElement("technique")]
    public CTechniqueFX Technique;

    [XmlElement("extra")]
    public CExtra[] Extras;

    // ===================================================================

    public CNewParam GetNewParamBySID(string sid) {
      // Blank or null sids and a missing newparam list give null. Otherwise the first newparam
      // whose SID matches exactly wins, using an ordinal, case-sensitive comparison.
      if(sid == null || sid.Trim() == "" || this.NewParams == null) {
        return null;
      }

      int len = this.NewParams.Length;
      for(int i = 0; i < len; ++i) {
        if(this.NewParams[i].SID == sid) {
          return this.NewParams[i];
        }
      }
      return null;
    }

    /// <summary>
    /// Same first-match search, over images by ID. GetD3DMaterial does not call this one; it
    /// searches the document's image library instead.
    /// </summary>
    public CImage GetImageByID(string id) {
      if(id == null || id.Trim() == "" || this.Images == null) {
        return null;
      }

      int len = this.Images.Length;
      for(int i = 0; i < len; ++i) {
        if(this.Images[i].ID == id) {
          return this.Images[i];
        }
      }
      return null;
    }

  }

  /// <summary>
  /// An effect. Only its profile_COMMON is turned into a material; the other children are kept as
  /// parsed.
  /// </summary>
  public class CEffect : CElement {

    // ===================================================================

    [XmlElement("annotate")]
    public CAnnotate[] Annotates;

    [XmlElement("image")]
    public CImage[] Images;

    [XmlElement("newparam")]
    public CNewParam[] NewParams;

    [XmlElement("profile_COMMON")]
    public CProfileCOMMON ProfileCOMMON;

    [XmlElement("extra")]
    public CExtra[] Extras;

    // ===================================================================

    public SlimDX.Direct3D9.ExtendedMaterial GetD3DMaterial() {
      // The material starts as a default struct, so every color stays zero when there is no
      // profile, technique or shader model to read.
      SlimDX.Direct3D9.Material d3dMaterial = new SlimDX.Direct3D9.Material();
      // Stays empty unless the whole texture reference chain resolves to an image.
      String textureName = "";
      
      if(this.ProfileCOMMON != null) {
        CTechniqueFX tFX = this.ProfileCOMMON.Technique;
        if(tFX != null) {
          // The first shader model present wins, in the order constant, lambert, phong, blinn; sp
          // is null only when none of them is present.
          CCommonShader sp = null;
          if(tFX.Constant != null) {
            sp = tFX.Constant;
          }
          else if(tFX.Lambert != null) {
            sp = tFX.Lambert;
          }
          else if(tFX.Phong != null) {
            sp = tFX.Phong;
          }
          else {
            sp = tFX.Blinn;
          }
          if(sp != null) {
            // AMBIENT 
            if(sp.Ambient != null && sp.Ambient.Color != null) {
              d3dMaterial.Ambient = (SlimDX.Color4)sp.Ambient.Color.GetColor(true);
            }
            else {
              // Missing colors fall back to fixed defaults: gray ambient and diffuse, black
              // emissive, white specular, and a power of 30.
              d3dMaterial.Ambient = (SlimDX.Color4)System.Drawing.Color.Gray;
            }
            
            // DIFFUSE  
            if(sp.Diffuse != null) {
              if(sp.Diffuse.Color != null) {
                d3dMaterial.Diffuse = (SlimDX.Color4)sp.Diffuse.Color.GetColor(true);
              }
              else {
                d3dMaterial.Diffuse = (SlimDX.Color4)System.Drawing.Color.Gray;
              }
              if(sp.Diffuse.Texture != null) {
                // White replaces the gray default when a texture is given without its own diffuse
                // color.
                if(sp.Diffuse.Color == null) {
									d3dMaterial.Diffuse = (SlimDX.Color4)System.Drawing.Color.White;
                }
                // The reference chain runs from the texture attribute to a sampler2D newparam by
                // SID, from its source to a surface newparam by SID, from the surface's init_from
                // to an image ID in the document's image library, and from that image's init_from
                // to a file name. Any missing link leaves textureName empty while the colors are
                // still set.
                String srcName = sp.Diffuse.Texture.TextureRef;  //earthNewsurfacetexture_earthnew-tex

                // Search inside newparams for texture sid
                CNewParam np1 = this.ProfileCOMMON.GetNewParamBySID(srcName);
                if(np1 != null && np1.Sampler2D != null && np1.Sampler2D.Source != null) {
                  String imgName = np1.Sampler2D.Source;  //earthnewsurface-surface
                  CNewParam np2 = this.ProfileCOMMON.GetNewParamBySID(imgName);
                  if(np2 != null && np2.Surface != null && np2.Surface.InitFrom != null) {
                    // find image with id == initfrom
                    //earthnewsurface-img
                    CLibraryImages libImg = this.ParentLib.ParentDoc.LibraryImages;
                    if(libImg != null) {
                      CImage img = libImg.GetImageByID(np2.Surface.InitFrom);
                      if(img != null && img.Init_from != null) {
                        textureName   = img.Init_from;

                        // Assume its URL encoded string
                        if(textureName.IndexOf("%", 0) != -1) {
                          textureName = System.Web.HttpUtility.UrlDecode(textureName);
                        }
                        // Handle file URI
                        if(textureName.IndexOf("file:", 0) != -1) {
                          // Replace removes every occurrence of 'file:', not only a leading one.
                          textureName = textureName.Replace("file:", "");
                          textureName = textureName.TrimStart('/');
                          textureName = textureName.TrimStart('\\');
                        }
                        // Handle relative paths
                        if(textureName.StartsWith("../")) {
                          // Only names starting with '../' or '..\' are joined to the document's
                          // path; a plain 'tex/a.png' is returned as written.
                          textureName = Path.Combine(this.ParentLib.ParentDoc.DocumentPath, textureName);
                        }
                        if(textureName.StartsWith(@"..\")) {
                          textureName = Path.Combine(this.ParentLib.ParentDoc.DocumentPath, textureName);
                        }
                      }
                    }
                  }
                }
              }
            }
            else {
              d3dMaterial.Diffuse = (SlimDX.Color4)System.Drawing.Color.Gray;
            }

            // EMISSIVE
            if(sp.Emission != null && sp.Emission.Color != null) {
              d3dMaterial.Emissive = (SlimDX.Color4)sp.Emission.Color.GetColor(true);
            }
            else {
              d3dMaterial.Emissive = (SlimDX.Color4)System.Drawing.Color.Black;
            }
          
            // SPECULAR
            if(sp.Specular != null && sp.Specular.Color != null) {
              d3dMaterial.Specular = (SlimDX.Color4)sp.Specular.Color.GetColor(true);
            }
            else {
              d3dMaterial.Specular = (SlimDX.Color4)System.Drawing.Color.White;
            }

            // SHININESS
            if(sp.Shininess != null && sp.Shininess.Float != null) {
              d3dMaterial.Power = sp.Shininess.Float.Value;
            }
            else {
              d3dMaterial.Power = 30.0f;
            }

            // TRANSPARENCY
            if(sp.Transparent != null && sp.Transparent.Color != null) {
              // With a transparent color present, the opaque mode decides how the alpha is
              // derived.
              String transparencyOpaque = sp.Transparent.Opaque;
              float transparencyF = 1.0f;
              if(sp.Transparency != null && sp.Transparency.Float != null) {
                transparencyF = sp.Transparency.Float.Value;
              }
              float alpha = 1.0f;
              // rgb_zero, compared case-insensitively, uses the largest color channel. A
              // transparent color of (0.2, 0.5, 0.4) with transparency 0.5 gives 1 - 0.5 * 0.5 =
              // 0.75. If the color values cannot be read, alpha stays 1.
              if(transparencyOpaque != null && transparencyOpaque.ToLower() == "rgb_zero") {
                float r, g, b, a;
                if(sp.Transparent.Color.GetColorValues(out r, out g, out b, out a)) {
                  a = Math.Max(r, Math.Max(g, b));

                  a = 1.0f - (a * transparencyF);
                  alpha = a;
                }
              }
              else {
                // Any other mode, including a missing one, scales the color's own alpha: a = 1
                // with transparency 0.6 gives 0.6, and unreadable values give 1.
                float r, g, b, a;
                if(sp.Transparent.Color.GetColorValues(out r, out g, out b, out a)) {
                  a = a * transparencyF;
                }
                else {
                  a = 1.0f;
                }
                alpha = a;
              }

              // Transparency changes only the diffuse alpha. The Color4 constructor takes alpha
              // first, then red, green and blue, so the diffuse color channels are kept.
              d3dMaterial.Diffuse = new SlimDX.Color4(alpha, d3dMaterial.Diffuse.Red, d3dMaterial.Diffuse.Green, d3dMaterial.Diffuse.Blue);
            }
            else {
              // Without a transparent color, the transparency value becomes the alpha as it is, so
              // 0.3 gives an alpha of 0.3.
              if(sp.Transparency != null && sp.Transparency.Float != null) {
                float alpha = sp.Transparency.Float.Value;
                d3dMaterial.Diffuse = new SlimDX.Color4(alpha, d3dMaterial.Diffuse.Red, d3dMaterial.Diffuse.Green, d3dMaterial.Diffuse.Blue);
              }
            }	
          }
        }
      }

      // The returned material always carries a texture file name, which is empty when none was
      // resolved.
      SlimDX.Direct3D9.ExtendedMaterial ret = new SlimDX.Direct3D9.ExtendedMaterial();
      ret.MaterialD3D = d3dMaterial;
      ret.TextureFileName = textureName;
	    return ret;
    }
  }

  /// <summary>
  /// Only points to an effect through instance_effect; the material itself carries no colors.
  /// </summary>
  public class CMaterial : CElement {

    // ===================================================================

    [XmlElement("instance_effect")]
    public CInstanceEffect InstanceEffect;

    [XmlElement("extra")]
    public CExtra[] Extras;
    
    // ===================================================================
  }

  /// <summary>
  /// Base of every primitive kind. Name, count and material stay as text, and the index lists in p
  /// are parsed by the subclasses that support them.
  /// </summary>
  public class CPrimitive {

    // ===================================================================

    [XmlAttribute("name")]
    public string Name;

    [XmlAttribute("count")]
    public string Count;

    [XmlAttribute("material")]
    public string Material;

    [XmlElement("input")]
    public CInput[] Inputs;

    [XmlElement("p")]
    public string[] Ps;

    [XmlElement("extra")]
    public CExtra[] Extras;

    // ===================================================================

    protected IFormatProvider numFormat = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Maps the enum to the COLLADA semantic name and returns the first input with that exact,
    /// case-sensitive name. None, any enum value without a mapping, or a missing input list give
    /// null. The set attribute is ignored, so with two TEXCOORD inputs the first one listed is
    /// returned.
    /// </summary>
    public CInput GetInputBySemantic(SemanticType semantic){
      if (this.Inputs == null || semantic == SemanticType.None) {
        return null;
      }

      string semanticStr = null;
      switch (semantic) {
        case SemanticType.Vertex:
          semanticStr =  "VERTEX";
          break;
        case SemanticType.Normal:
          semanticStr = "NORMAL";
          break;
        case SemanticType.Tangent:
          semanticStr =  "TANGENT";
          break;
        case SemanticType.Binormal:
          semanticStr = "BINORMAL";
          break;
        case SemanticType.Texcoord:
          semanticStr = "TEXCOORD";
          break;
        default:
          break;
      }
      if(semanticStr != null) {
        int len = this.Inputs.Length;
        for(int i = 0; i < len; ++i) {
          if(this.Inputs[i].Semantic == semanticStr) {
            return Inputs[i];
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Like GetInputBySemantic, but the set must match too. The set is parsed only after the
    /// semantic matches, because &amp;&amp; stops early, so inputs of other semantics may lack a
    /// set. A matching input's set must be integer text or int.Parse throws.
    /// </summary>
    public CInput GetInputBySemanticAndSet(SemanticType semantic, int setId){
      if (Inputs == null || semantic == SemanticType.None) {
        return null;
      }

      string semanticStr = null;
      switch (semantic) {
        case SemanticType.Vertex:
          semanticStr =  "VERTEX";
          break;
        case SemanticType.Normal:
          semanticStr = "NORMAL";
          break;
        case SemanticType.Tangent:
          semanticStr =  "TANGENT";
          break;
        case SemanticType.Binormal:
          semanticStr = "BINORMAL";
          break;
        case SemanticType.Texcoord:
          semanticStr = "TEXCOORD";
          break;
        default:
          break;
      }
      if(semanticStr != null) {
        int len = this.Inputs.Length;
        for(int i = 0; i < len; ++i) {
          if(this.Inputs[i].Semantic == semanticStr && int.Parse(this.Inputs[i].Set, numFormat) == setId) {
            return this.Inputs[i];
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Returns the largest offset among the inputs, or 0 when there are none. Offsets 0, 1 and 2
    /// give 2, which GetVertexData turns into 3 indices per vertex. Every offset must be integer
    /// text or int.Parse throws.
    /// </summary>
    public int GetMaxOffsetInInputs() {
      if(this.Inputs == null) {
        return 0;
      }
          
      int len = this.Inputs.Length;
      int maxOffset = 0;
      for(int i = 0; i < len; ++i) {
        int iOffset = int.Parse(this.Inputs[i].Offset, numFormat);
        if(iOffset > maxOffset) {
          maxOffset = iOffset;
        }        
      }
      return maxOffset;
    }

  }


  public class CTriangles : CPrimitive {
    
    // ===================================================================

    public int[] Get_P_Array(){
      if(this.Ps == null || this.Ps.Length == 0) {
        return null;
      }

      // Only the first p element is parsed, split on spaces. '0 0 1 1 2 2' gives six ints, which
      // with two inputs is one triangle.
      string p1 = this.Ps[0];

      char[] charArray = {' '};   
      string[] tokenArray = LineParser.Tokenize(p1, charArray);

      int len = tokenArray.Length; 
      int[] intArray = new int[len];
      for(int i = 0; i < len; ++i) {
        intArray[i] = int.Parse(tokenArray[i], numFormat);
      }

      return intArray;
    }
  }

  /// <summary>
  /// Only the shared CPrimitive members exist for this kind. GetVertexData accepts only polygons,
  /// polylist and triangles, and throws for any other kind.
  /// </summary>
  public class CTrifans : CPrimitive {
    
    // ===================================================================

    
  }

  public class CTristrips : CPrimitive {
    
    // ===================================================================
    
  }

  public class CLines : CPrimitive {
    
    // ===================================================================

    
  }

  public class CLinestrips : CPrimitive {
    
    // ===================================================================
    
  }

  /// <summary>
  /// A polylist: vcount gives the vertex count of each polygon, and one p element holds all their
  /// indices.
  /// </summary>
  public class CPolylist : CPrimitive {
    
    // ===================================================================
    
    [XmlElement("vcount")]
    public string VCount;

    /// <summary>
    /// Parses vcount on spaces and rejects the whole list if any polygon has more than four
    /// vertices. '3 4 3' gives [3, 4, 3], while '3 5' logs the failure with a popup and returns
    /// null. Null or empty vcount returns null without logging.
    /// </summary>
    public int[] GetVCountArray()
    {
        if (VCount == null || VCount.Length == 0)
        {
            return null;
        }

        string vcountStr = VCount;

        char[] charArray = { ' ' };
        string[] tokenArray = LineParser.Tokenize(vcountStr, charArray);

        int len = tokenArray.Length;
        int[] intArray = new int[len];
        for (int i = 0; i < len; ++i)
        {
            int vCount = int.Parse(tokenArray[i], numFormat);
            if (vCount > 4)
            {
                string msg = "Import of primitive failed!\n" +
                             "Can't import polygons with more than 4 sides!";
                VLog.Info("Import", msg, VPopup.Always);
                return null;
            }

            intArray[i] = vCount;
        }

        return intArray;
    }

    /// <summary>
    /// Same parsing as CTriangles.Get_P_Array: the first p element, split on spaces, with each
    /// token read as an invariant-culture integer.
    /// </summary>
    public int[] Get_P_Array()
    {
        if (this.Ps == null || this.Ps.Length == 0)
        {
            return null;
        }

        string p1 = this.Ps[0];

        char[] charArray = { ' ' };
        string[] tokenArray = LineParser.Tokenize(p1, charArray);

        int len = tokenArray.Length;
        int[] intArray = new int[len];
        for (int i = 0; i < len; ++i)
        {
            intArray[i] = int.Parse(tokenArray[i], numFormat);
        }

        return intArray;
    }
  }

  public class CPolygons : CPrimitive {
    
    // ===================================================================

    [XmlElement("ph")]
    public string[] Phs;

    /// <summary>
    /// Each polygon has its own p element, and the count attribute says how many to read. vCounts
    /// receives the number of tokens per p, which counts indices, not vertices: with two inputs, '0
    /// 0 1 1 2 2' counts 6. All tokens are concatenated into one array.
    /// </summary>
    public int[] Get_P_Array(out int[] vCounts)
    {
        vCounts = null;

        if (this.Ps == null || this.Ps.Length == 0)
        {
            return null;
        }

        int[] intArray=null;
        try
        {
            int psCount = int.Parse(this.Count, numFormat);

            string[][] stringArray = new string[psCount][];
            vCounts = new int[psCount];
            for (int i = 0; i < psCount; ++i)
                stringArray[i] = LineParser.Tokenize(this.Ps[i], new char[] { ' ' });

            // The first pass sums the token counts so the result can be allocated once; the second
            // pass fills it in polygon order.
            int lenAcc = 0;
            for (int i = 0; i < psCount; ++i)
            {
                int len = stringArray[i].Length;
                lenAcc += len;
                vCounts[i] = len;
            }

            intArray = new int[lenAcc];
            int accu = 0;
            for (int i = 0; i < psCount; ++i)
            {
                int len = stringArray[i].Length;
                for (int j = 0; j < len; ++j)
                {
                    intArray[accu++] = int.Parse(stringArray[i][j], numFormat);
                }
            }
        }
        catch (Exception e)
        {
            string msg = "Import of primitive failed!\n" + e.Message;
            VLog.Info("Import", msg, VPopup.Always);
            vCounts = null;
            return null;
        }

        return intArray;
    }
  }

  /// <summary>
  /// A mesh. Sources hold the data arrays, vertices names the position source, and each primitive
  /// list indexes into them.
  /// </summary>
  public class CMesh {
    
    // ===================================================================
    
    [XmlElement("source")]
    public CSource[]     Sources;

    [XmlElement("vertices")]
    public CVertices    Vertices;

    [XmlElement("triangles")]
    public CTriangles[]   Triangles;

    [XmlElement("trifans")]
    public CTrifans[]     Trifans;

    [XmlElement("tristrips")]
    public CTristrips[]   Tristrips;

    [XmlElement("lines")]
    public CLines[]       Lines;

    [XmlElement("linestrips")]
    public CLinestrips[]  Linestrips;

    [XmlElement("polylist")]
    public CPolylist[]    Polylists;

    [XmlElement("polygons")]
    public CPolygons[]    Polygons;

    [XmlElement("extra")]
    public CExtra[]       Extras;

    // ===================================================================

    private IFormatProvider numFormat = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns the first source whose ID matches exactly; null or empty ids and a missing source
    /// list give null.
    /// </summary>
    public CSource GetSourceByID(string id){
      if(id == null || id == "" || this.Sources == null) {
        return null;
      }

      int len = this.Sources.Length;
      for(int i = 0; i < len; ++i) {
        if(this.Sources[i].ID == id) {
          return this.Sources[i];
        }
        
      }
      return null;
    }

    /// <summary>
    /// Fills positions, normals and texture coordinates from the first primitive of the requested
    /// kind. For each input it returns the position of that input's index within each vertex's
    /// index group, and it returns the group's size in maxOffset.
    /// </summary>
    public void GetVertexData(ColladaPrimitiveType primitiveType, FlipCoordinates flipCoord, 
                              FlipTextureCoordinates flipTex, bool flipNormals,
                              ref List<SlimDX.Vector3> pos, ref List<SlimDX.Vector3> normals, ref List<SlimDX.Vector2> tex,
                              ref int posOffset, ref int normOffset, ref int texOffset, ref int maxOffset)
    {
        // The lists passed in are cleared, but each list that gets data is then replaced by a new
        // list from the source, so the caller sees new list objects through the ref parameters.
        if (pos == null)
            pos = new List<SlimDX.Vector3>();
        else
            pos.Clear();

        if (normals == null)
            normals = new List<SlimDX.Vector3>();
        else
            normals.Clear();

        if (tex == null)
            tex = new List<SlimDX.Vector2>();
        else
            tex.Clear();

        // Offsets are reset to 0, so an absent normal or texture input leaves its offset at 0.
        posOffset = normOffset = texOffset = 0;

      CPrimitive prim = null;
      // Only the first element of the chosen kind is used; other primitives of the same kind in
      // the mesh are ignored.
      switch (primitiveType) {
        case ColladaPrimitiveType.Polygons:
          prim = this.Polygons[0];
          break;
        case ColladaPrimitiveType.Polylist:
          prim = this.Polylists[0];
          break;
        case ColladaPrimitiveType.Triangles:
          prim = this.Triangles[0];
          break;
        default:
          throw new NotImplementedException("Collada Primitive Type not supported yet!");
      }
      
      if (prim != null) {
        bool flipX = false;
        bool flipY = false;
        bool flipZ = false;
        CVertices verts = this.Vertices;
        // Positions are reached through the vertices element, not the primitive: its first input
        // must be POSITION, and that input's source is the position array.
        if (verts.Inputs[0].Semantic != "POSITION") {
          throw new Exception("Vertices does not contain POSITION semantic!");
        }
        string posRef = COLLADADocument.GetReferenceURL(verts.Inputs[0].Source);
        CSource pSource = this.GetSourceByID(posRef);

        if((flipCoord & FlipCoordinates.FlipX) != 0) {
          flipX = true;
        }
        if((flipCoord & FlipCoordinates.FlipY) != 0) {
          flipY = true;
        }
        if((flipCoord & FlipCoordinates.FlipZ) != 0) {
          flipZ = true;
        }
        pos     = pSource.GetVector3List(flipX, flipY, flipZ);
        
        // The flags are reset so the same variables can carry the U and V flips below.
        flipX = false;
        flipY = false;
        flipZ = false; 
       
        // The VERTEX input's offset locates the position index within each vertex's index group.
        CInput input = prim.GetInputBySemantic(SemanticType.Vertex);
        if (input != null) {
          posOffset       = int.Parse(input.Offset, numFormat);
        }

        input = prim.GetInputBySemantic(SemanticType.Normal);
        if(input != null) {
          string normRef   = COLLADADocument.GetReferenceURL(input.Source);
          CSource nSource  = this.GetSourceByID(normRef);
          // Normals follow the coordinate flips, each inverted by flipNormals, and Z is still negated inside GetVector3List.
          // With flipNormals false, a normal (0, 0, 1) becomes (0, 0, -1), matching the positions.
          normals          = nSource.GetVector3List(flipNormals ^ ((flipCoord & FlipCoordinates.FlipX) != 0),
                                                    flipNormals ^ ((flipCoord & FlipCoordinates.FlipY) != 0),
                                                    flipNormals ^ ((flipCoord & FlipCoordinates.FlipZ) != 0));
          normOffset       = int.Parse(input.Offset, numFormat);
        }

        // Only the first TEXCOORD input is used, whatever its set.
        input = prim.GetInputBySemantic(SemanticType.Texcoord);
        if(input != null) {
          string texRef    = COLLADADocument.GetReferenceURL(input.Source);
          CSource tSource  = this.GetSourceByID(texRef);
          if((flipTex & FlipTextureCoordinates.FlipU) != 0) {
            flipX = true;
          }
          if((flipTex & FlipTextureCoordinates.FlipV) != 0) {
            flipY = true;
          }
          tex              = tSource.GetVector2List(flipX, flipY);
          texOffset        = int.Parse(input.Offset, numFormat);
        }

        // The largest offset plus one is the number of indices per vertex: offsets 0, 1 and 2 give
        // 3, so a triangle spans 9 p values.
        maxOffset = prim.GetMaxOffsetInInputs() + 1;
      }
    }
    
  }
}
