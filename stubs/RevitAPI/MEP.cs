// Stand-in for the Revit API (RevitAPI.dll), which only Revit ships: pipes, conduits and the
// connectors that join them to fittings.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Connectors here are plain objects, joined both ways by ConnectTo, and AllRefs lists only
    /// those links.
    /// </summary>
    public class Location { }

    public class LocationCurve : Location
    {
        internal LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; }
    }

    public enum ConnectorType { End, Curve }

    public class Connector
    {
        internal readonly List<Connector> m_Refs = new List<Connector>();

        internal Connector(Element owner, XYZ origin) { Owner = owner; Origin = origin; }

        public Element Owner { get; }
        public XYZ Origin { get; }
        /// <summary>
        /// Always End in this stub, unlike Revit, where a connector can also be of other types such
        /// as Curve.
        /// </summary>
        public ConnectorType ConnectorType => ConnectorType.End;
        public ConnectorSet AllRefs => new ConnectorSet(m_Refs);

        public void ConnectTo(Connector other)
        {
            m_Refs.Add(other);
            other.m_Refs.Add(this);
        }
    }

    public class ConnectorSet : IEnumerable<Connector>
    {
        readonly List<Connector> m_Connectors;
        internal ConnectorSet(IEnumerable<Connector> connectors) { m_Connectors = connectors.ToList(); }
        public IEnumerator<Connector> GetEnumerator() => m_Connectors.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ConnectorManager
    {
        readonly List<Connector> m_Connectors = new List<Connector>();
        internal ConnectorManager(Element owner) { Owner = owner; }

        public Element Owner { get; }
        public ConnectorSet Connectors => new ConnectorSet(m_Connectors);

        /// <summary>Stand-in: a connector of the owner at this model point.</summary>
        public Connector AddConnector(XYZ origin)
        {
            var connector = new Connector(Owner, origin);
            m_Connectors.Add(connector);
            return connector;
        }
    }

    public class MEPModel
    {
        internal MEPModel(Element owner) { ConnectorManager = new ConnectorManager(owner); }
        public ConnectorManager ConnectorManager { get; }
    }

    /// <summary>A straight run from start to end with a connector at each end; its solid is an
    /// octagonal prism of the given diameter along the run.</summary>
    public abstract class MEPCurve : Element
    {
        const int ProfileSides = 8;
        readonly double m_Diameter;

        protected MEPCurve(Document document, BuiltInCategory category, BuiltInParameter diameterParameter, XYZ start, XYZ end, double diameter)
            : base(document, category)
        {
            Location = new LocationCurve(Line.CreateBound(start, end));
            m_Diameter = diameter;
            SetParameter(diameterParameter, diameter);
            ConnectorManager = new ConnectorManager(this);
            ConnectorManager.AddConnector(start);
            ConnectorManager.AddConnector(end);
        }

        public ConnectorManager ConnectorManager { get; }

        /// <summary>
        /// The solid built here has flat sides, unlike Revit, where pipe and conduit solids have
        /// cylindrical faces.
        /// </summary>
        public override GeometryElement get_Geometry(Options options)
        {
            Curve curve = ((LocationCurve)Location).Curve;
            XYZ start = curve.GetEndPoint(0), run = curve.GetEndPoint(1) - start;
            XYZ axis = run.Normalize();
            XYZ side = axis.CrossProduct(System.Math.Abs(axis.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX).Normalize() * (m_Diameter / 2);
            var points = Enumerable.Range(0, ProfileSides)
                .Select(i => Transform.CreateRotationAtPoint(axis, 2 * System.Math.PI * i / ProfileSides, start).OfPoint(start + side)).ToList();
            var loop = new CurveLoop();
            for (int i = 0; i < ProfileSides; i++)
                loop.Append(Line.CreateBound(points[i], points[(i + 1) % ProfileSides]));
            Solid solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, axis, run.GetLength());
            return new GeometryElement(new[] { solid.Transformed(Transform.Identity, options) });
        }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve
    {
        /// <summary>Stand-in.</summary>
        public Pipe(Document document, XYZ start, XYZ end, double diameter)
            : base(document, BuiltInCategory.OST_PipeCurves, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, start, end, diameter) { }
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class Conduit : MEPCurve
    {
        /// <summary>Stand-in.</summary>
        public Conduit(Document document, XYZ start, XYZ end, double diameter)
            : base(document, BuiltInCategory.OST_Conduit, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, start, end, diameter) { }
    }
}
