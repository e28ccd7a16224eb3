using System;
using System.Collections.Generic;
using Autodesk.Revit.DB.Visual;

namespace GarveVo.Helpers
{
    // reading the properties of appearance assets
    public partial class MaterialHelper
    {
        /// <summary>
        /// The diffuse colour (as the asset holds it, 0..1 or 0..255) and the alpha from the first
        /// colour and transparency properties found: the generic ones, then the schema's own, which
        /// "PlasticVinylSchema" names "plasticvinyl_color" and "plasticvinyl_transparency".
        /// </summary>
        DigestDiffuseColor FindColor(Asset asset)
        {
            string schema = asset.Name.EndsWith("Schema") ? asset.Name.Substring(0, asset.Name.Length - "Schema".Length) : asset.Name;
            schema = schema.ToLowerInvariant();
            var digest = new DigestDiffuseColor(new[] { "generic_diffuse", schema + "_color" }, new[] { "generic_transparency", schema + "_transparency" });

            foreach (string name in digest.colorNames)
            {
                var color = asset[name] as AssetPropertyDoubleArray4d;
                if (color != null)
                {
                    IList<double> values = color.GetValueAsDoubles();
                    digest.color[0] = values[0]; digest.color[1] = values[1]; digest.color[2] = values[2];
                    digest.foundColor = true;
                    break;
                }
            }
            foreach (string name in digest.alphaNames)
            {
                if (GetValueFromDouble(asset, name, out double transparency))
                {
                    digest.color[3] = 1.0 - transparency;
                    digest.foundTransparency = true;
                    break;
                }
            }
            return digest;
        }

        bool GetValueFromDouble(Asset asset, string name, out double value)
        {
            return GetValue(asset, name, (AssetPropertyDouble p) => p.Value, out value);
        }

        bool GetValueFromInteger(Asset asset, string name, out int value)
        {
            return GetValue(asset, name, (AssetPropertyInteger p) => p.Value, out value);
        }

        bool GetValueFromDistance(Asset asset, string name, out double value)
        {
            return GetValue(asset, name, (AssetPropertyDistance p) => p.Value, out value);
        }

        // the value of the named property where it is of that kind
        static bool GetValue<TProperty, TValue>(Asset asset, string name, Func<TProperty, TValue> read, out TValue value) where TProperty : AssetProperty
        {
            var property = asset[name] as TProperty;
            value = property == null ? default(TValue) : read(property);
            return property != null;
        }

        // the bitmap's file in the texture library; false where no file is there
        bool GetTextureFilePath(Asset asset, string name, out string path)
        {
            var property = asset[name] as AssetPropertyString;
            path = property == null ? null : ParseTextureFilePath(property.Value);
            return path != null;
        }
    }
}
