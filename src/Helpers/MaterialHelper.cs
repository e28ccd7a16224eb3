/*
 * Turns the material nodes met while exporting a Revit view into DataMaterial records, filling
 * each distinct material at most once. OnView sets, per view, whether asset colors and textures
 * are used and supplies the standard asset set used as a fallback. Each OnMaterial or
 * OnMaterialForRPC call computes a key. A key already seen sets m_Mtl to null; otherwise m_Mtl is
 * created or reset, filled, and the key recorded, so a caller reads m_MtlID and m_Mtl right after
 * the call. Texture names are resolved under the library folder read from the registry in the
 * constructor.
 */
using RvtExportFormat;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using System.Linq;
using Microsoft.Win32;
using System.IO;
using System;

namespace GarveVo.Helpers
{
    public partial class MaterialHelper
    {
        /// <summary>
        /// Root of the texture library, taken from the LibraryPaths registry value.
        /// ParseTextureFilePath joins relative texture names onto it.
        /// </summary>
        string _textureFolder = null;

        /// <summary>
        /// Keys of materials already filled. Only the keys are consulted and each is stored with 0,
        /// so a material is filled at most once per helper instance.
        /// </summary>
        private readonly Dictionary<string, int> _Keys = new Dictionary<string, int>();  // Dictionary
        public string m_MtlID;
        /// <summary>
        /// One instance reused across calls and cleared by Reset before each new material, so a
        /// caller must consume it before the next call. Null means the last key was a repeat.
        /// </summary>
        public DataMaterial m_Mtl = null;

        /// <summary>
        /// Starts from the constructor argument; OnView then sets it and _UseRealColor to whether
        /// the view is realistic.
        /// </summary>
        bool _IncludeTexture;
        bool _UseRealColor;
        bool _IsRealisticMode;

        
        public MaterialHelper(bool includeTexture)
        {
            _IncludeTexture = includeTexture;

            RegistryKey LocalMachine = Registry.LocalMachine;
            // Reads the texture library root from the registry's 32-bit (Wow6432Node) branch; if the
            // key or value is missing this throws and the helper cannot be built.
            RegistryKey OptionsReg = LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Autodesk\ADSKAdvancedTextureLibrary\1");

            _textureFolder = OptionsReg.GetValue("LibraryPaths").ToString();

            LocalMachine.Close();
            OptionsReg.Close(); //Always close the subkey object
        }

        /// <summary>
        /// Assets searched by name when a material's own asset is empty or yields no diffuse color.
        /// It is null until OnView supplies it.
        /// </summary>
        AssetSet _AllStandardAsset = null;
         
        /// <summary>
        /// Realistic and RealisticWithEdges are the only styles that turn real colors and textures
        /// on; every other style turns them off, overriding the constructor's includeTexture. The
        /// asset argument must be an AssetSet or null, or the cast throws.
        /// </summary>
        public void OnView(View3D view, Object allStandardAsset)
        {
            if ((DisplayStyle.Realistic == view.DisplayStyle) ||
                (DisplayStyle.RealisticWithEdges == view.DisplayStyle))
            {
                _IsRealisticMode = true;
            }
            else
            {
                _IsRealisticMode = false;
            }
            _UseRealColor = _IsRealisticMode;
            _IncludeTexture = _IsRealisticMode;
            _AllStandardAsset = (AssetSet)allStandardAsset;
        }

        /// <summary>
        /// Computes the key first, because a repeat must return before m_Mtl is touched. The key is
        /// recorded only after GetMaterialInfo finishes, so an exception while reading the asset
        /// leaves the material unrecorded.
        /// </summary>
        public void OnMaterial(Document document, MaterialNode node)
        {
             m_MtlID = GetKey(document, node);

            if (_Keys.ContainsKey(m_MtlID))
            {
                m_Mtl = null;
                return;
            }

            if (m_Mtl == null)
            {
                m_Mtl = new DataMaterial();
            }
            else
            {
                m_Mtl.Reset();
            }
            // get the material info including texture file
            GetMaterialInfo(node);

            _Keys.Add(m_MtlID, 0);
            
        }

        /// <summary>
        /// Every call shares the fixed key "rpc", so only the first call produces a material: a
        /// flat 0.6 gray, with the other fields as construction or Reset leaves them.
        /// </summary>
        public void OnMaterialForRPC()
        {
            m_MtlID = @"rpc";

            if (_Keys.ContainsKey(m_MtlID))
            {
                m_Mtl = null;
                return;
            }

            if (m_Mtl == null)
            {
                m_Mtl = new DataMaterial();
            }
            else
            {
                m_Mtl.Reset();
            }
            m_Mtl.Color = new DataVector(0.6, 0.6, 0.6);

            _Keys.Add(m_MtlID, 0);
        }
        /// <summary>
        /// Nodes without a material element are keyed by their appearance values, so equal
        /// appearances share one entry. For example, red 255,0,0 with transparency 0, glossiness 50
        /// and smoothness 50 gives "M_255_0_0_0_50_50". Other nodes are keyed by document title
        /// plus element id, which keeps equal ids from different documents apart.
        /// </summary>
        string GetKey(Document document, MaterialNode node)
        {
            if (node.MaterialId == ElementId.InvalidElementId)
            {
                return "M_" + node.Color.Red.ToString() + "_" + node.Color.Green.ToString() + "_" + node.Color.Blue.ToString() + "_" + node.Transparency.ToString() + "_" + node.Glossiness.ToString() + "_" + node.Smoothness.ToString();
            }
            return document.Title + "_" + node.MaterialId.IntegerValue.ToString();
        }
        /// <summary>
        /// Nodes without a material element carry only plain values on the node, so the asset-based
        /// path is used only when a material id exists.
        /// </summary>
        void GetMaterialInfo(MaterialNode node)
        {
            if (node.MaterialId == ElementId.InvalidElementId)
            {
                GetSimpleMaterialInfo(node);
            }
            else
            {
                GetTextureMaterialInfo(node);
            }
        }

        void GetSimpleMaterialInfo(MaterialNode node)
        {
            m_Mtl.Color = FromColor(node.Color);
            m_Mtl.Shininess = node.Glossiness;
            // Alpha is the opacity: transparency 0.25 gives 0.75.
            m_Mtl.alpha = Math.Abs(1.0F - node.Transparency);
        }

        /// <summary>
        /// Treats values closer than 0.001 as equal; for example, 0.0005 counts as 0.
        /// </summary>
        public bool DoubleEquals(double value1, double value2)
        {
            double epsilon = 0.001;
            return value1 == value2 || Math.Abs(value1 - value2) < epsilon;
        }
        void GetTextureMaterialInfo(MaterialNode node)
        {
            // An appearance override on the node takes precedence over the material's own
            // appearance asset.
            Asset material = node.HasOverriddenAppearance ? node.GetAppearanceOverride() : node.GetAppearance();
            DigestDiffuseColor dc1 = FindColor(material);

            if (material.Size == 0 || !dc1.foundColor)
            {
                // In this case, we are not using a good schema to start with, like Generic or a metal schema or Autodesk
                // For now, archschemas are the only ones containing genericdiffuse on a material which does not override it
                // So use the Standard.
                // But note that for even this will be wrong for something without a generic diffuse as a tint on an overriden appearance.
                // Hopefully the addition of hasOverridenDiffuse will be a sufficient distinction to get the right colors
                // without redudantly adding genericdiffuses everywhere.
                if (_AllStandardAsset != null)
                {
                    if (_AllStandardAsset.Size > 0)
                    {
                        // The first standard asset with the same name replaces the material's
                        // asset for every lookup below.
                        foreach (Asset asset in _AllStandardAsset)
                        {
                            // we get many matching hits from dupliate Autodesk Prefix things
                            if (material.Name == asset.Name)
                            {
                                material = asset;
                                break;
                            }
                        }
                    }
                }
            }


            // Color precedence: a valid node color, else the asset's generic_diffuse, else 0.6
            // gray. In realistic views, generic_diffuse and then the digested color replace it.
            // hasFoundColor lets the digested color apply outside realistic mode only when the
            // node had no valid color.
            bool hasFoundColor = false;

            // Color
            if (node.Color.IsValid)
            {
                m_Mtl.Color = FromColor(node.Color);
                hasFoundColor = true;
            }
            else
            {
                DataVector color;
                if (GetColorFromDoubleArray4d(material, "generic_diffuse", out color))
                {
                    m_Mtl.Color = color;
                }
                else
                {
                    m_Mtl.Color = new DataVector(0.6, 0.6, 0.6);
                }

            }

            m_Mtl.Shininess = node.Glossiness;

            // Transparency  
            if (DoubleEquals(node.Transparency, 0.0f))
            {
                // Transparency within 0.001 of zero counts as opaque with blending off. Any other
                // value enables blending with alpha = 1 - transparency.
                m_Mtl.alpha = 1.0f;
                m_Mtl.alphaBlend = false;
            }
            else
            {
                m_Mtl.alphaBlend = true;
                m_Mtl.alpha = Math.Abs(1.0F - node.Transparency);
            }

            if (_UseRealColor && GetColorFromDoubleArray4d(material, "generic_diffuse", out var c))
            {
                m_Mtl.Color = c;
            }


            // Ambient, specular and emissive are copied only when the asset has them; otherwise
            // m_Mtl keeps the values left by construction or Reset.
            if (GetColorFromDoubleArray4d(material, "generic_ambient", out var ambient))
            {
                m_Mtl.Ambient = ambient;
            }

            if (GetColorFromDoubleArray4d(material, "generic_specular", out var spec))
            {
                m_Mtl.Specular = spec;
            }

            if (GetColorFromDoubleArray4d(material, "generic_emissive", out var emit))
            {
                m_Mtl.Emissive = emit;
            }


            double reflectivity = 0;
            if (!GetValueFromDouble(material, "generic_reflectivity_at_0deg", out reflectivity))
            {
                GetValueFromDouble(material, "generic_reflectivity_at_90deg", out reflectivity);
            }

            double glossiness = 0;
            if (GetValueFromDouble(material, "generic_glossiness", out glossiness))
            {
                // When present, generic_glossiness replaces the node glossiness as shininess.
                m_Mtl.Shininess = glossiness;
            }


            double transparency = 0;
            // When present, generic_transparency overrides the node transparency, using the same
            // opaque-or-blend rule as above.
            if (GetValueFromDouble(material, "generic_transparency", out transparency))
            {
                if (DoubleEquals(transparency, 0.0f))
                {
                    m_Mtl.alpha = 1.0f;
                    m_Mtl.alphaBlend = false;
                }
                else
                {
                    m_Mtl.alphaBlend = true;
                    m_Mtl.alpha = Math.Abs(1.0F - transparency);
                }
            }

            // parse the given diffuse color.
            var dc = FindColor(material);

            if (!hasFoundColor || _IsRealisticMode)
            {
                if (dc.foundColor)
                {
                    // If all three components are at most 1, they are taken as 0..1. Otherwise all
                    // three are treated as 0..255, so (128, 64, 255) becomes (0.502, 0.251, 1.0).
                    if (dc.color[0] <= 1.0f && dc.color[1] <= 1.0f && dc.color[2] <= 1.0f)
                    {
                        m_Mtl.Color = new DataVector(Math.Min(1.0, dc.color[0]), Math.Min(1.0, dc.color[1]), Math.Min(1.0, dc.color[2]));
                    }
                    else
                    {
                        m_Mtl.Color = new DataVector(Math.Min(1.0, dc.color[0] / 255.0), Math.Min(1.0, dc.color[1] / 255.0), Math.Min(1.0, dc.color[2] / 255.0));
                    }
                }
                else
                {
                    // No diffuse color was found in the asset, so a fixed dark gray is used.
                    m_Mtl.Color = new DataVector(0.313725, 0.313725, 0.313725);
                }
            }

	        // get texture transparency if it is found
	        if (dc.foundTransparency)
	        {
		        // A transparency found by the digest replaces alpha directly with the fourth
		        // component; alphaBlend keeps the value set above.
		        m_Mtl.alpha = dc.color[3];
	        }
            // transparency of water and vinyl are not handled in the asset.  Use hardcoded replacement values.
            else if (material.Name == "PlasticVinylSchema")
            {
                // Only plasticvinyl_type 1 gets the fixed alpha; other types keep the alpha
                // computed above.
                if (GetValueFromInteger(material, "plasticvinyl_type", out var plasticVinylMaterialType) && plasticVinylMaterialType == 1)
                {
                    m_Mtl.alpha = 0.4825;
                }
            }
            else if (material.Name == "WaterSchema")
            {
                // waterTintColor seems to be AARRGGBB format compared to most Revit colors.
            }

            // Runs when textures are included: in a realistic view, or with the constructor flag
            // before any OnView. The first loop looks for a bump-like property and the second for
            // a diffuse or color property, and each stops at the first texture it builds. That
            // adds at most one bump texture (type 1) and one diffuse texture (type 0), bump first.
            if (_IncludeTexture)
            {
                List<DataTexture> textureList = new List<DataTexture>();

                // add a bump map if found
                for (int ii = 0; ii < material.Size; ii++)
                {
                    AssetProperty assetProperty = material[ii];
                    // no point of grabbin anything if it isn't on at least some surface
                    if (assetProperty.Name == "generic_bump" ||
                        assetProperty.Name.EndsWith("_bump_map") ||
                        assetProperty.Name.EndsWith("_pattern_shader") ||
                        assetProperty.Name.EndsWith("_pattern_map") ||
                        assetProperty.Name.EndsWith("_bm_map"))
                    {
                        // A connected UnifiedBitmapSchema asset is preferred; otherwise the first
                        // connected property is tried.
                        AssetProperty connProperty = assetProperty.GetConnectedProperty("UnifiedBitmapSchema");
                        if (connProperty == null && assetProperty.NumberOfConnectedProperties > 0)
                        {
                            connProperty = assetProperty.GetConnectedProperty(0);
                        }

                        if (connProperty != null)
                        {
                            DataTexture texture = GetTextureInfo(connProperty as Asset, 1);
                            if (texture != null)
                            {
                                textureList.Add(texture);
                                break;
                            }
                        }

                    }
                }

                for (int ii = 0; ii < material.Size; ii++)
                {
                    AssetProperty assetProperty = material[ii];

                    if (assetProperty.Name == "generic_diffuse" || assetProperty.Name.EndsWith("_color"))
                    {
                        AssetProperty connProperty = assetProperty.GetConnectedProperty("UnifiedBitmapSchema");
                        if (connProperty == null && assetProperty.NumberOfConnectedProperties > 0)
                        {
                            connProperty = assetProperty.GetConnectedProperty(0);
                        }

                        if (connProperty != null)
                        {
                            DataTexture texture = GetTextureInfo(connProperty as Asset, 0);
                            if (texture != null)
                            {
                                textureList.Add(texture);
                                break;
                            }
                        }
                    }
                }

                if (textureList.Count > 0)
                {
                    // Textures is assigned only when something was found, so with none it keeps
                    // the value left by construction or Reset.
                    m_Mtl.Textures = new DataTexture[textureList.Count];
                    for (int i = 0; i < textureList.Count; ++i)
                    {
                        m_Mtl.Textures[i] = textureList.ElementAt(i);
                    }
                }

                // illuminate the color and specular on the final material
                if (m_Mtl.Textures != null)
                {
                    if (m_Mtl.Textures.Any(x => x.TextureType == 0))//If texture for diffuse exists.
                    {
                        {
                            m_Mtl.Color = new DataVector(1.0, 1.0, 1.0);//Set diffuse color to white ,otherwise users could not see the textures.
                            m_Mtl.Specular = new DataVector(0.2, 0.2, 0.2);//Set specular color to white * 0.2.
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when no bitmap path is found under unifiedbitmap_Bitmap. Otherwise it
        /// starts from scale 1 and offset 0, then takes each of U/V scale and offset from the first
        /// listed property that is present, trying real-world distances before plain scale factors.
        /// </summary>
        private DataTexture GetTextureInfo(Asset asset, int textureType)
        {
            if (!GetTextureFilePath(asset, "unifiedbitmap_Bitmap", out var texture))
            {
                return null;
            }

            var dataTexture = new DataTexture();
            dataTexture.TextureType = textureType;
            dataTexture.TextureFilePath = texture;
            dataTexture.UScale = 1.0F;
            dataTexture.VScale = 1.0F;
            dataTexture.UOffset = 0.0F;
            dataTexture.VOffset = 0.0F;
            dataTexture.maskAlpha = 0.0f;
            if (GetValueFromDistance(asset, "unifiedbitmap_RealWorldScaleX", out double uscale) ||
                GetValueFromDistance(asset, "texture_RealWorldScaleX", out uscale) ||
                GetValueFromDouble(asset, "texture_UScale", out uscale) ||
                GetValueFromDouble(asset, "unifiedbitmap_UScale", out uscale))
            {
                dataTexture.UScale = uscale;
            }

            if (GetValueFromDistance(asset, "unifiedbitmap_RealWorldScaleY", out double vscale) ||
                GetValueFromDistance(asset, "texture_RealWorldScaleY", out vscale) ||
                GetValueFromDouble(asset, "texture_VScale", out vscale) ||
                GetValueFromDouble(asset, "unifiedbitmap_VScale", out vscale))
            {
                dataTexture.VScale = vscale;
            }

            if (GetValueFromDouble(asset, "texture_UOffset", out var uoffset) ||
                GetValueFromDouble(asset, "unifiedbitmap_UOffset", out uoffset))
            {
                dataTexture.UOffset = uoffset;
            }

            if (GetValueFromDouble(asset, "texture_VOffset", out var voffset) ||
                GetValueFromDouble(asset, "unifiedbitmap_VOffset", out voffset))
            {
                dataTexture.VOffset = voffset;
            }
            return dataTexture;
        }

        /// <summary>
        /// Base visitor for asset properties; the default digest does nothing.
        /// </summary>
        class DigestProperties
        {
            public virtual void digest(AssetProperty property) { }
        }

        /// <summary>
        /// Holds an RGBA result with alpha starting at 1. GetTextureMaterialInfo reads color[0..2]
        /// only when foundColor is set, and color[3] only when foundTransparency is set.
        /// </summary>
        class DigestDiffuseColor : DigestProperties
        {
            public double[] color;
            public bool foundColor;
            public bool foundTransparency;
            public IList<string> colorNames;
            public IList<string> alphaNames;
            public DigestDiffuseColor(IList<string> colorNames, IList<string> transparencyNames)
            {
                color = new double[4];
                this.colorNames = colorNames;
                alphaNames = transparencyNames;
                foundColor = false;
                foundTransparency = false;
                color[3] = 1.0f;
            }
        }

        /// <summary>
        /// Maps 0..255 channels to 0..1; for example, 128 becomes 0.502 and 255 becomes 1.0.
        /// </summary>
        DataVector FromColor(Color c)
        {
            return new DataVector(c.Red / 255.0, c.Green / 255.0, c.Blue / 255.0);
        }

        /// <summary>
        /// A missing property gives false and a null result. Otherwise only the first three of the
        /// four doubles are used, so the fourth is dropped.
        /// </summary>
        bool GetColorFromDoubleArray4d(Asset asset, string propName, out DataVector result)
        {
            var prop = asset[propName];

            if (prop == null)
            {
                result = null;
                return false;
            }

            AssetPropertyDoubleArray4d array = prop as AssetPropertyDoubleArray4d;
            IList<double> vals = array.GetValueAsDoubles();

            result = new DataVector(vals[0], vals[1], vals[2]);

            return true;
        }

        /// <summary>
        /// Keeps the text before the first '|', then the text after the last "/\" separator, and
        /// turns backslashes into slashes. For example, "Mats\brick.jpg|x" becomes
        /// "Mats/brick.jpg", which contains a slash and so falls through to being used as is.
        /// </summary>
        string ParseTextureFilePath(string path)
        {
            var filename = path.Split('|').First();
            if (filename.Contains(@"/\"))
                filename = filename.Split(new[] { @"/\" }, StringSplitOptions.RemoveEmptyEntries).Last();
            filename = filename.Replace(@"\", "/");
            string fullPath;
            if (filename.StartsWith("1/Mats/", StringComparison.OrdinalIgnoreCase) || 
                filename.StartsWith("2/Mats/", StringComparison.OrdinalIgnoreCase) || 
                filename.StartsWith("3/Mats/", StringComparison.OrdinalIgnoreCase))//Just for R2014.
            {
                fullPath = Path.Combine(_textureFolder, filename);//C:/Users/Public/Documents/Autodesk/Revit/Addins/2014/ADSKMaterialsLibrary/1/Mats/xxx.jpg
            }
            else if (!filename.Contains("/") && !filename.Contains("\\"))
            {
                // A bare file name is probed in 3/Mats, then 2/Mats, then 1/Mats under the library
                // root. The 1/Mats candidate is kept without a check here, and the final existence
                // test decides.
                fullPath = Path.Combine(Path.Combine(_textureFolder, "3/Mats/"), filename);
                if (!File.Exists(fullPath))
                {
                    fullPath = Path.Combine(Path.Combine(_textureFolder, "2/Mats/"), filename);
                    if (!File.Exists(fullPath))
                    {
                        fullPath = Path.Combine(Path.Combine(_textureFolder, "1/Mats/"), filename);
                    }
                }
            }
            else//Maybe a obsolete texture file path. Assume that Revit can find the new one by utilizing this one.
            {
                // Any other path is used unchanged, relative or absolute.
                fullPath = filename;
            }

            // Returns null whenever the resolved file does not exist, whichever branch built the
            // path.
            if (!File.Exists(fullPath))
            {
                return null;
            }

            return fullPath;
        }
    }
}
