// Stand-in for the Revit API (RevitAPI.dll), which only Revit ships: appearance assets and the
// application that holds the library of standard assets.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetType { Appearance }

    public class AssetProperty
    {
        readonly List<AssetProperty> m_Connected = new List<AssetProperty>();

        protected AssetProperty(string name) { Name = name; }

        public string Name { get; }
        public int NumberOfConnectedProperties => m_Connected.Count;
        public AssetProperty GetConnectedProperty(int index) => m_Connected[index];
        /// <summary>The connected property of this name, or null.</summary>
        public AssetProperty GetConnectedProperty(string name) => m_Connected.FirstOrDefault(p => p.Name == name);

        /// <summary>Stand-in: connects an asset, such as a bitmap, to this property.</summary>
        public void AddConnectedProperty(AssetProperty property) => m_Connected.Add(property);
    }

    /// <summary>An appearance asset, named after its schema, holding named properties.</summary>
    public class Asset : AssetProperty
    {
        readonly List<AssetProperty> m_Properties;

        /// <summary>Stand-in.</summary>
        public Asset(string name, params AssetProperty[] properties) : base(name) { m_Properties = properties.ToList(); }

        public int Size => m_Properties.Count;
        public AssetProperty this[int index] => m_Properties[index];
        /// <summary>The property of this name, or null.</summary>
        public AssetProperty this[string name] => m_Properties.FirstOrDefault(p => p.Name == name);
    }

    /// <summary>A property that only refers to the assets connected to it, such as a bump map.</summary>
    public class AssetPropertyReference : AssetProperty
    {
        public AssetPropertyReference(string name) : base(name) { }
    }

    public class AssetPropertyDouble : AssetProperty
    {
        public AssetPropertyDouble(string name, double value) : base(name) { Value = value; }
        public double Value { get; }
    }

    public class AssetPropertyDistance : AssetProperty
    {
        public AssetPropertyDistance(string name, double value) : base(name) { Value = value; }
        public double Value { get; }
    }

    public class AssetPropertyInteger : AssetProperty
    {
        public AssetPropertyInteger(string name, int value) : base(name) { Value = value; }
        public int Value { get; }
    }

    public class AssetPropertyString : AssetProperty
    {
        public AssetPropertyString(string name, string value) : base(name) { Value = value; }
        public string Value { get; }
    }

    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        readonly double[] m_Values;
        public AssetPropertyDoubleArray4d(string name, double v0, double v1, double v2, double v3) : base(name) { m_Values = new[] { v0, v1, v2, v3 }; }
        public IList<double> GetValueAsDoubles() => m_Values.ToList();
    }

    public class AssetSet : IEnumerable<Asset>
    {
        readonly List<Asset> m_Assets = new List<Asset>();
        public int Size => m_Assets.Count;
        public IEnumerator<Asset> GetEnumerator() => m_Assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        readonly AssetSet m_Appearances = new AssetSet();
        internal Application() { }
        /// <summary>The library of standard appearance assets, which the stand-in leaves empty.</summary>
        public AssetSet get_Assets(AssetType assetType) => m_Appearances;
    }
}
