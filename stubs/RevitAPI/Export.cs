// Stand-in for the Revit API (RevitAPI.dll), which only Revit ships: the custom export that walks
// a 3D view and hands its elements, instances, materials and meshes to an IExportContext.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// CustomExporter.Export calls Start, OnViewBegin, then OnElementBegin, any instances, faces,
    /// materials and polymeshes, and OnElementEnd for each shown element, and last OnViewEnd and
    /// Finish. This stub never calls OnLinkBegin or OnLinkEnd, unlike Revit, which reports linked
    /// models through them.
    /// </summary>
    public enum RenderNodeAction { Proceed = 0, Skip = 1 }

    public enum DistributionOfNormals { AtEachPoint, OnePerFace, OnEachFacet }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        /// <summary>
        /// Always true in this stub, unlike Revit, where a color can be invalid and IsValid then
        /// gives false.
        /// </summary>
        public bool IsValid => true;
    }

    public class ViewNode
    {
        internal ViewNode(ElementId viewId) { ViewId = viewId; }
        public ElementId ViewId { get; }
        public int LevelOfDetail { get; set; }
    }

    public class LinkNode
    {
        readonly Document m_Document;
        readonly Transform m_Transform;
        internal LinkNode(Document document, Transform transform) { m_Document = document; m_Transform = transform; }
        public Document GetDocument() => m_Document;
        public Transform GetTransform() => m_Transform;
    }

    public class InstanceNode
    {
        readonly ElementId m_SymbolId;
        readonly Transform m_Transform;
        internal InstanceNode(ElementId symbolId, Transform transform) { m_SymbolId = symbolId; m_Transform = transform; }
        public ElementId GetSymbolId() => m_SymbolId;
        public Transform GetTransform() => m_Transform;
    }

    public class FaceNode
    {
        internal FaceNode() { }
    }

    public class LightNode { internal LightNode() { } }

    public class RPCNode { internal RPCNode() { } }

    /// <summary>The material of the faces that follow: a material element's values, or the
    /// host's grey where a face has no material.</summary>
    public class MaterialNode
    {
        readonly Asset m_Appearance;

        internal MaterialNode(Document document, ElementId materialId)
        {
            MaterialId = materialId;
            var material = document.GetElement(materialId) as Material;
            if (material == null)
            {
                MaterialId = ElementId.InvalidElementId;
                Color = new Color(127, 127, 127);
                Smoothness = 50;
                m_Appearance = new Asset("");
                return;
            }
            Color = material.Color;
            Transparency = material.Transparency / 100.0;
            Glossiness = material.Shininess;
            Smoothness = material.Smoothness;
            var appearance = document.GetElement(material.AppearanceAssetId) as AppearanceAssetElement;
            m_Appearance = appearance != null ? appearance.GetRenderingAsset() : new Asset("");
        }

        public ElementId MaterialId { get; }
        public Color Color { get; }
        public double Transparency { get; }
        public int Glossiness { get; }
        public int Smoothness { get; }
        /// <summary>
        /// Fixed false in this stub, unlike Revit, where it is true when the material's appearance
        /// is overridden.
        /// </summary>
        public bool HasOverriddenAppearance => false;
        public Asset GetAppearance() => m_Appearance;
        public Asset GetAppearanceOverride() => null;
    }

    public class PolymeshFacet
    {
        internal PolymeshFacet(int v1, int v2, int v3) { V1 = v1; V2 = v2; V3 = v3; }
        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }
    }

    /// <summary>A face's triangles: its points with their face parameters, one normal for the face.</summary>
    public class PolymeshTopology
    {
        readonly Mesh m_Mesh;
        readonly PlanarFace m_Face;

        internal PolymeshTopology(PlanarFace face)
        {
            m_Face = face;
            m_Mesh = face.Triangulate();
        }

        public int NumberOfPoints => m_Mesh.Vertices.Count;
        public int NumberOfFacets => m_Mesh.NumTriangles;
        public int NumberOfNormals => 1;
        public int NumberOfUVs => NumberOfPoints;
        /// <summary>
        /// Always one normal per face here, unlike Revit, where normals can also come one per point
        /// or one per facet.
        /// </summary>
        public DistributionOfNormals DistributionOfNormals => DistributionOfNormals.OnePerFace;

        public IList<XYZ> GetPoints() => m_Mesh.Vertices;
        public IList<XYZ> GetNormals() => new List<XYZ> { m_Face.FaceNormal };
        public IList<UV> GetUVs() => m_Mesh.Vertices.Select(m_Face.Project).ToList();
        public IList<PolymeshFacet> GetFacets()
        {
            return Enumerable.Range(0, m_Mesh.NumTriangles).Select(i => m_Mesh.get_Triangle(i))
                .Select(t => new PolymeshFacet((int)t.get_Index(0), (int)t.get_Index(1), (int)t.get_Index(2))).ToList();
        }
    }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    /// <summary>The host's part of an export: walks the elements that the view shows, in the
    /// order and with the calls that Revit makes.</summary>
    public class CustomExporter
    {
        readonly Document m_Document;
        readonly IExportContext m_Context;

        public CustomExporter(Document document, IExportContext context)
        {
            m_Document = document;
            m_Context = context;
        }

        public bool IncludeGeometricObjects { get; set; }

        public void Export(View3D view)
        {
            if (!m_Context.Start())
                return;
            // The result of OnViewBegin is ignored in this stub, so Skip does not stop the walk,
            // unlike Revit, which then skips the view.
            m_Context.OnViewBegin(new ViewNode(view.Id));
            foreach (Element element in m_Document.Elements.Where(e => e.Category != null && !(e is ElementType) && !e.IsHidden(view)).ToList())
            {
                if (m_Context.IsCanceled())
                    break;
                if (m_Context.OnElementBegin(element.Id) == RenderNodeAction.Proceed)
                    ExportContent(element);
                m_Context.OnElementEnd(element.Id);
            }
            m_Context.OnViewEnd(view.Id);
            m_Context.Finish();
        }

        void ExportContent(Element element)
        {
            foreach (GeometryObject geometry in element.get_Geometry(new Options()))
            {
                var instance = geometry as GeometryInstance;
                if (instance == null)
                {
                    ExportGeometry(geometry);
                    continue;
                }
                var symbol = ((FamilyInstance)element).Symbol;
                var node = new InstanceNode(symbol.Id, instance.Transform);
                if (m_Context.OnInstanceBegin(node) == RenderNodeAction.Proceed)
                {
                    foreach (GeometryObject symbolGeometry in instance.SymbolGeometry)
                        ExportGeometry(symbolGeometry);
                    if (symbol.HasLight)
                        m_Context.OnLight(new LightNode());
                }
                m_Context.OnInstanceEnd(node);
            }
        }

        // a solid's faces, or a mesh as RPC content
        void ExportGeometry(GeometryObject geometry)
        {
            // Any mesh is reported here through OnRPC and sends no polymesh, unlike Revit, which
            // sends a mesh's triangles through OnPolymesh and calls OnRPC only for RPC content.
            if (geometry is Mesh)
                m_Context.OnRPC(new RPCNode());
            var solid = geometry as Solid;
            if (solid == null)
                return;
            foreach (PlanarFace face in solid.Faces)
            {
                var faceNode = new FaceNode();
                if (!IncludeGeometricObjects || m_Context.OnFaceBegin(faceNode) == RenderNodeAction.Proceed)
                {
                    m_Context.OnMaterial(new MaterialNode(m_Document, face.MaterialElementId));
                    m_Context.OnPolymesh(new PolymeshTopology(face));
                }
                if (IncludeGeometricObjects)
                    m_Context.OnFaceEnd(faceNode);
            }
        }
    }
}
