// Stand-in for the Revit API (RevitAPI.dll), which only Revit ships: geometry of elements.
// Solids are made of convex planar faces, triangulated as fans.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Options.DetailLevel is carried but never read in this stub, so geometry does not change with
    /// detail level as it can in Revit.
    /// </summary>
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
    }

    public abstract class GeometryObject
    {
        /// <summary>A copy moved by the transform, with face references when the options ask for them.</summary>
        internal virtual GeometryObject Transformed(Transform transform, Options options) => this;
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> m_Objects;
        internal GeometryElement(IEnumerable<GeometryObject> objects) { m_Objects = objects.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => m_Objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        readonly Options m_Options;

        internal GeometryInstance(Transform transform, GeometryElement symbolGeometry, Options options)
        {
            Transform = transform;
            SymbolGeometry = symbolGeometry;
            m_Options = options;
        }

        public Transform Transform { get; }
        public GeometryElement SymbolGeometry { get; }
        public GeometryElement GetInstanceGeometry() => new GeometryElement(SymbolGeometry.Select(g => g.Transformed(Transform, m_Options)));
    }

    public class Reference
    {
        internal Reference(UV uvPoint) { UVPoint = uvPoint; }
        public UV UVPoint { get; }
    }

    public class Solid : GeometryObject
    {
        internal Solid(IEnumerable<Face> faces) { Faces = new FaceArray(faces); }
        public FaceArray Faces { get; }
        internal override GeometryObject Transformed(Transform transform, Options options)
            => new Solid(Faces.Select(f => (Face)f.Transformed(transform, options)));
    }

    public class FaceArray : IEnumerable<Face>
    {
        readonly List<Face> m_Faces;
        internal FaceArray(IEnumerable<Face> faces) { m_Faces = faces.ToList(); }
        public int Size => m_Faces.Count;
        public IEnumerator<Face> GetEnumerator() => m_Faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Face : GeometryObject
    {
        public ElementId MaterialElementId { get; protected set; }
        public Reference Reference { get; protected set; }
        public abstract Mesh Triangulate();
    }

    /// <summary>A convex polygon; its normal follows the order of its corners (right hand).</summary>
    public class PlanarFace : Face
    {
        readonly List<XYZ> m_Corners;

        internal PlanarFace(IEnumerable<XYZ> corners, ElementId materialId, bool withReference)
        {
            m_Corners = corners.ToList();
            MaterialElementId = materialId;
            Origin = m_Corners[0];
            XVector = (m_Corners[1] - Origin).Normalize();
            FaceNormal = XVector.CrossProduct(m_Corners[2] - Origin).Normalize();
            YVector = FaceNormal.CrossProduct(XVector);
            if (withReference)
            {
                XYZ centre = m_Corners.Aggregate(XYZ.Zero, (sum, p) => sum + p) / m_Corners.Count;
                Reference = new Reference(Project(centre));
            }
        }

        public XYZ FaceNormal { get; }
        XYZ Origin { get; }
        XYZ XVector { get; }
        XYZ YVector { get; }

        /// <summary>The face parameters of a point on the face.</summary>
        internal UV Project(XYZ point) => new UV((point - Origin).DotProduct(XVector), (point - Origin).DotProduct(YVector));

        public override Mesh Triangulate()
        {
            var indices = new List<int>();
            for (int i = 1; i + 1 < m_Corners.Count; i++)
                indices.AddRange(new[] { 0, i, i + 1 });
            return new Mesh(m_Corners, indices);
        }

        internal override GeometryObject Transformed(Transform transform, Options options)
            => new PlanarFace(m_Corners.Select(transform.OfPoint), MaterialElementId, options.ComputeReferences);
    }

    public class Mesh : GeometryObject
    {
        readonly List<int> m_Indices;

        /// <summary>Stand-in: triangles given by three vertex indices each.</summary>
        public Mesh(IList<XYZ> vertices, IList<int> triangleIndices)
        {
            Vertices = vertices.ToList();
            m_Indices = triangleIndices.ToList();
        }

        public IList<XYZ> Vertices { get; }
        public int NumTriangles => m_Indices.Count / 3;
        public MeshTriangle get_Triangle(int index) => new MeshTriangle(this, m_Indices.Skip(3 * index).Take(3).ToArray());

        internal override GeometryObject Transformed(Transform transform, Options options)
            => new Mesh(Vertices.Select(transform.OfPoint).ToList(), m_Indices);
    }

    public class MeshTriangle
    {
        readonly Mesh m_Mesh;
        readonly int[] m_Indices;
        internal MeshTriangle(Mesh mesh, int[] indices) { m_Mesh = mesh; m_Indices = indices; }
        public uint get_Index(int index) => (uint)m_Indices[index];
        public XYZ get_Vertex(int index) => m_Mesh.Vertices[m_Indices[index]];
    }

    public abstract class Curve
    {
        public abstract XYZ GetEndPoint(int index);
    }

    public class Line : Curve
    {
        readonly XYZ[] m_Ends;
        Line(XYZ start, XYZ end) { m_Ends = new[] { start, end }; }
        /// <summary>
        /// This stub makes no length check, unlike Revit, which throws when the two points are
        /// closer than its tolerance.
        /// </summary>
        public static Line CreateBound(XYZ start, XYZ end) => new Line(start, end);
        public override XYZ GetEndPoint(int index) => m_Ends[index];
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        readonly List<Curve> m_Curves = new List<Curve>();
        public void Append(Curve curve) => m_Curves.Add(curve);
        public IEnumerator<Curve> GetEnumerator() => m_Curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SolidOptions
    {
        /// <summary>
        /// The graphics style id is dropped in this stub, unlike Revit, whose SolidOptions keeps it
        /// as GraphicsStyleId.
        /// </summary>
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId) { MaterialId = materialId; }
        public ElementId MaterialId { get; }
    }

    public static class GeometryCreationUtilities
    {
        /// <summary>A prism: the first (convex) loop, its copy moved along the direction and the
        /// sides between them.</summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist, SolidOptions options = null)
        {
            ElementId material = options?.MaterialId ?? ElementId.InvalidElementId;
            // Only the first loop is used, and each curve counts only by its start point, so inner
            // loops and arcs are lost, unlike Revit, which extrudes holes and curved edges.
            List<XYZ> bottom = profileLoops[0].Select(c => c.GetEndPoint(0)).ToList();
            XYZ offset = extrusionDir.Normalize() * extrusionDist;
            List<XYZ> top = bottom.Select(p => p + offset).ToList();
            var faces = new List<Face>
            {
                new PlanarFace(Enumerable.Reverse(bottom), material, false),
                new PlanarFace(top, material, false)
            };
            for (int i = 0; i < bottom.Count; i++)
            {
                int next = (i + 1) % bottom.Count;
                faces.Add(new PlanarFace(new[] { bottom[i], bottom[next], top[next], top[i] }, material, false));
            }
            return new Solid(faces);
        }
    }
}
