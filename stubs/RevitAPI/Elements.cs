// Stand-in for the Revit API (RevitAPI.dll), which only Revit ships: documents, elements,
// parameters, views and element filters. Constructors marked "stand-in" replace Revit's own
// creation calls so that a host program can build a document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    public enum BuiltInParameter
    {
        BASEPOINT_EASTWEST_PARAM, BASEPOINT_NORTHSOUTH_PARAM, BASEPOINT_ELEVATION_PARAM, BASEPOINT_ANGLETON_PARAM,
        RBS_PIPE_DIAMETER_PARAM, RBS_CONDUIT_DIAMETER_PARAM, RBS_SYSTEM_CLASSIFICATION_PARAM, RBS_PIPING_SYSTEM_TYPE_PARAM
    }

    public enum BuiltInCategory
    {
        OST_CableTrayFitting, OST_ConduitFitting, OST_DuctFitting, OST_DuctTerminal, OST_ElectricalEquipment,
        OST_ElectricalFixtures, OST_LightingDevices, OST_LightingFixtures, OST_MechanicalEquipment, OST_PipeFitting,
        OST_PlumbingFixtures, OST_SpecialityEquipment, OST_Sprinklers, OST_PipeCurves, OST_Conduit, OST_GenericModel,
        OST_ProjectBasePoint, OST_SharedBasePoint
    }

    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public static ElementId InvalidElementId => new ElementId(-1);

        public bool Equals(ElementId other) => !ReferenceEquals(other, null) && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(ElementId a, ElementId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => IntegerValue.ToString();
    }

    public class Category
    {
        /// <summary>
        /// Here a category's id is the position of its name in the enum, counting from 0, while
        /// Revit's built-in category ids are negative.
        /// </summary>
        internal Category(BuiltInCategory category) { Id = new ElementId((int)category); }
        public ElementId Id { get; }
    }

    public class Parameter
    {
        internal object m_Value;
        public double AsDouble() => Convert.ToDouble(m_Value);
        /// <summary>
        /// Gives the stored value's ToString, while Revit formats a numeric value in the document's
        /// display units.
        /// </summary>
        public string AsValueString() => m_Value?.ToString();
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
    }

    public class Element
    {
        readonly Dictionary<BuiltInParameter, Parameter> m_Parameters = new Dictionary<BuiltInParameter, Parameter>();

        protected Element(Document document, BuiltInCategory? category)
        {
            Document = document;
            Category = category.HasValue ? new Category(category.Value) : null;
            Id = document.Add(this);
        }

        public Document Document { get; }
        public ElementId Id { get; }
        public string UniqueId { get; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public Category Category { get; }
        public Location Location { get; protected set; }

        public Parameter get_Parameter(BuiltInParameter id) => m_Parameters.TryGetValue(id, out Parameter p) ? p : null;

        /// <summary>Stand-in: gives the element the parameter, with this value.</summary>
        public void SetParameter(BuiltInParameter id, object value)
        {
            if (!m_Parameters.ContainsKey(id))
                m_Parameters[id] = new Parameter();
            m_Parameters[id].m_Value = value;
        }

        /// <summary>The element's solids, meshes and instances, in model coordinates.</summary>
        public virtual GeometryElement get_Geometry(Options options) => new GeometryElement(Enumerable.Empty<GeometryObject>());

        /// <summary>
        /// Every element but a base point gives null here, whereas Revit gives a box for elements
        /// with geometry, such as pipes and family instances.
        /// </summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view) => null;

        public bool IsHidden(View view) => view.m_HiddenIds.Contains(Id);
        public bool CanBeHidden(View view) => Category != null;
    }

    public class ElementType : Element
    {
        protected ElementType(Document document, BuiltInCategory? category) : base(document, category) { }
    }

    /// <summary>A family type: its geometry (solids, and meshes for RPC content) in its own coordinates.</summary>
    public class FamilySymbol : ElementType
    {
        internal readonly List<GeometryObject> m_Geometry;

        /// <summary>Stand-in.</summary>
        public FamilySymbol(Document document, string name, BuiltInCategory category, params GeometryObject[] geometry)
            : base(document, category)
        {
            Name = name;
            m_Geometry = geometry.ToList();
        }

        /// <summary>Stand-in: the family carries a light source.</summary>
        public bool HasLight { get; set; }
    }

    public class FamilyInstance : Element
    {
        readonly Transform m_Transform;

        /// <summary>Stand-in: an instance of the symbol placed by the transform.</summary>
        public FamilyInstance(Document document, FamilySymbol symbol, Transform transform)
            : base(document, (BuiltInCategory)symbol.Category.Id.IntegerValue)
        {
            Symbol = symbol;
            m_Transform = transform;
            MEPModel = new MEPModel(this);
        }

        public FamilySymbol Symbol { get; }
        public MEPModel MEPModel { get; }
        public Transform GetTransform() => m_Transform;

        public override GeometryElement get_Geometry(Options options)
        {
            var symbolGeometry = new GeometryElement(Symbol.m_Geometry.Select(g => g.Transformed(Transform.Identity, options)));
            return new GeometryElement(new[] { new GeometryInstance(m_Transform, symbolGeometry, options) });
        }
    }

    /// <summary>The project base point, or the survey point when shared; a point in the model.</summary>
    public class BasePoint : Element
    {
        readonly XYZ m_Position;

        /// <summary>Stand-in.</summary>
        public BasePoint(Document document, bool isShared, XYZ position, double eastWest, double northSouth, double elevation, double angle)
            : base(document, isShared ? BuiltInCategory.OST_SharedBasePoint : BuiltInCategory.OST_ProjectBasePoint)
        {
            IsShared = isShared;
            m_Position = position;
            SetParameter(BuiltInParameter.BASEPOINT_EASTWEST_PARAM, eastWest);
            SetParameter(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM, northSouth);
            SetParameter(BuiltInParameter.BASEPOINT_ELEVATION_PARAM, elevation);
            SetParameter(BuiltInParameter.BASEPOINT_ANGLETON_PARAM, angle);
        }

        public bool IsShared { get; }
        /// <summary>
        /// Only Min is set, as this stub's box has no Max; Revit's box also has Max and a
        /// transform.
        /// </summary>
        public override BoundingBoxXYZ get_BoundingBox(View view) => new BoundingBoxXYZ { Min = m_Position };
    }

    public class Material : Element
    {
        Material(Document document, string name) : base(document, null) { Name = name; }

        public static ElementId Create(Document document, string name) => new Material(document, name).Id;

        public Color Color { get; set; } = new Color(127, 127, 127);
        /// <summary>0..100</summary>
        public int Transparency { get; set; }
        /// <summary>0..128</summary>
        public int Shininess { get; set; }
        /// <summary>0..100</summary>
        public int Smoothness { get; set; } = 50;
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
    }

    public class AppearanceAssetElement : Element
    {
        readonly Asset m_Asset;
        AppearanceAssetElement(Document document, string name, Asset asset) : base(document, null) { Name = name; m_Asset = asset; }

        public static AppearanceAssetElement Create(Document document, string name, Asset asset) => new AppearanceAssetElement(document, name, asset);
        public Asset GetRenderingAsset() => m_Asset;
    }

    public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Rendering, Realistic, FlatColors, RealisticWithEdges }

    public class View : Element
    {
        internal readonly HashSet<ElementId> m_HiddenIds = new HashSet<ElementId>();

        protected View(Document document) : base(document, null) { }

        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.Shading;

        public void HideElements(ICollection<ElementId> elementIds)
        {
            if (!Document.m_bModifiable)
                throw new InvalidOperationException("The document is not in a transaction.");
            if (elementIds.Any(id => !Document.GetElement(id).CanBeHidden(this)))
                throw new ArgumentException("An element cannot be hidden in this view.");
            m_HiddenIds.UnionWith(elementIds);
        }
    }

    public class View3D : View
    {
        /// <summary>Stand-in.</summary>
        public View3D(Document document) : base(document) { }
    }

    public class ViewPlan : View
    {
        /// <summary>Stand-in.</summary>
        public ViewPlan(Document document) : base(document) { }
    }

    public class Document
    {
        readonly List<Element> m_Elements = new List<Element>();
        internal bool m_bModifiable;

        /// <summary>Stand-in: a document saved at this path, or never saved when it is empty.</summary>
        public Document(string pathName) { PathName = pathName; }

        public string PathName { get; }
        public string Title => PathName == "" ? "Project1" : Path.GetFileNameWithoutExtension(PathName);
        public Application Application { get; } = new Application();
        public View ActiveView { get; internal set; }

        public Element GetElement(ElementId id) => id.IntegerValue > 0 && id.IntegerValue <= m_Elements.Count ? m_Elements[id.IntegerValue - 1] : null;

        internal IEnumerable<Element> Elements => m_Elements;

        internal ElementId Add(Element element)
        {
            m_Elements.Add(element);
            return new ElementId(m_Elements.Count);
        }
    }

    public class Transaction : IDisposable
    {
        readonly Document m_Document;
        public Transaction(Document document, string name) { m_Document = document; }
        /// <summary>
        /// The name is ignored here, where Revit shows it in the undo list.
        /// </summary>
        public void Start() => m_Document.m_bModifiable = true;
        public void Commit() => m_Document.m_bModifiable = false;
        /// <summary>
        /// Only clears the flag, so changes made after Start stay in place, while Revit rolls back
        /// a transaction that is disposed without Commit.
        /// </summary>
        public void Dispose() => m_Document.m_bModifiable = false;
    }

    public class ElementSet { }

    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        readonly BuiltInCategory m_Category;
        public ElementCategoryFilter(BuiltInCategory category) { m_Category = category; }
        public override bool PassesFilter(Element element) => element.Category != null && element.Category.Id.IntegerValue == (int)m_Category;
    }

    public class LogicalOrFilter : ElementFilter
    {
        readonly IList<ElementFilter> m_Filters;
        public LogicalOrFilter(IList<ElementFilter> filters) { m_Filters = filters; }
        public override bool PassesFilter(Element element) => m_Filters.Any(f => f.PassesFilter(element));
    }

    /// <summary>Each call narrows this collector and returns it, as Revit's does.</summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        readonly Document m_Document;
        readonly List<Func<Element, bool>> m_Conditions = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document) { m_Document = document; }

        FilteredElementCollector Where(Func<Element, bool> condition)
        {
            m_Conditions.Add(condition);
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public FilteredElementCollector Excluding(ICollection<ElementId> ids)
        {
            if (ids.Count == 0)
                throw new ArgumentException("The input collection of ids was empty.", nameof(ids));
            var excluded = new HashSet<ElementId>(ids);
            return Where(e => !excluded.Contains(e.Id));
        }

        public IList<Element> ToElements() => this.ToList();
        public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();

        public IEnumerator<Element> GetEnumerator() => m_Document.Elements.Where(e => m_Conditions.All(c => c(e))).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
