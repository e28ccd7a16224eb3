/*
 * Gathers the pipes, conduits and MEP nodes of a document, then matches them with the element
 * indices the exporter writes them under, and turns them into topology records.
 * CollectPipesAndNodes reads each element's system classification, piping system type and
 * visibility in the active view, and for each pipe end it records the connected node and the end's
 * position. As the exporter begins each element, OnElement hands that data to the exporter and
 * stores the index it answers. GetPipeTopology reads those indices, so it gives pipe index -1
 * unless OnElement ran for that pipe.
 */
using System.Collections.Generic;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;

using RvtExportFormat;

namespace GarveVo
{
    /// <summary>
    /// The pipes and nodes of a document: which elements are exported, the index each is written
    /// under, and which nodes each pipe's ends meet.
    /// </summary>
    class CProperty
    {
        Document                            m_Document;
        CExporter                           m_Exporter;
        /// <summary>
        /// Conduits are kept here as well as pipes, keyed by element id; each entry's index is -1
        /// until OnElement sets it.
        /// </summary>
        Dictionary<ElementId, PipeInfo>     m_mapPipes      = new Dictionary<ElementId, PipeInfo>();
        /// <summary>
        /// Also serves as the test for which connected owners count as a node, so it must be filled
        /// before pipe ends are examined.
        /// </summary>
        Dictionary<ElementId, NodeInfo>     m_mapNodes      = new Dictionary<ElementId, NodeInfo>();
        /// <summary>
        /// Added to every topology position; it stays zero unless SetSurveyCoord is called before
        /// GetPipeTopology.
        /// </summary>
        XYZ                                 m_SurveyCoord   = XYZ.Zero;

        public CProperty( Document document, CExporter exporter )
        {
            m_Document  = document;
            m_Exporter  = exporter;
        }

        public void CollectPipesAndNodes()
        {
            // Element types are left out, so only placed instances of the categories that
            // MEPCategories.listCat gives become nodes.
            var nodes = new FilteredElementCollector( m_Document ).WherePasses( new LogicalOrFilter( MEPCategories.listCat() ) ).WhereElementIsNotElementType();
            foreach( Element node in nodes )
            {
                m_mapNodes[node.Id] = new NodeInfo( GetParameter( node, BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM ),
                                                    GetParameter( node, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM ), GetVisibility( node ) );
            }

            // pipes and conduits, the two kinds that CPipeRemodel rebuilds
            var pipes = new List<Element>( new FilteredElementCollector( m_Document ).OfClass( typeof( Pipe ) ).ToElements() );
            pipes.AddRange( new FilteredElementCollector( m_Document ).OfClass( typeof( Conduit ) ).ToElements() );
            foreach( MEPCurve pipe in pipes )
            {
                // index 0 for the end at the curve's start point, 1 for the other
                ElementId[] nodeIds = new ElementId[2];
                XYZ[] positions = new XYZ[2];
                // The curve's two end points decide which slot each connector fills.
                Curve curve = ( pipe.Location as LocationCurve ).Curve;
                foreach( Connector connector in pipe.ConnectorManager.Connectors )
                {
                    // Connectors of other types are skipped, so only ends are matched to nodes.
                    if( connector.ConnectorType != ConnectorType.End )
                        continue;
                    // For a curve from (0,0,0) to (10,0,0), a connector at (10,0,0) is 10 from the
                    // start and 0 from the end, so it fills slot 1. An exact tie goes to slot 0.
                    int nEnd = connector.Origin.DistanceTo( curve.GetEndPoint( 0 ) ) <= connector.Origin.DistanceTo( curve.GetEndPoint( 1 ) ) ? 0 : 1;
                    positions[nEnd] = connector.Origin;
                    foreach( Connector other in connector.AllRefs )
                    {
                        // Owners that are not collected nodes, such as another pipe, are ignored,
                        // which leaves that end null. If several refs are nodes, the last one
                        // wins.
                        if( m_mapNodes.ContainsKey( other.Owner.Id ) )
                            nodeIds[nEnd] = other.Owner.Id;
                    }
                }
                // The index starts at -1 and is set only when the exporter reaches this element
                // through OnElement.
                m_mapPipes[pipe.Id] = new PipeInfo( GetParameter( pipe, BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM ),
                                                    GetParameter( pipe, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM ), GetVisibility( pipe ),
                                                    -1, nodeIds[0], nodeIds[1], positions[0], positions[1] );
            }
        }

        // the survey coordinates that the topology positions are given in
        public void SetSurveyCoord( XYZ coord )
        {
            m_SurveyCoord = coord;
        }

        public bool IsElementPipeOrNode( ElementId elementId )
        {
            return m_mapPipes.ContainsKey( elementId ) || m_mapNodes.ContainsKey( elementId );
        }

        // called just before the exporter begins the element
        public void OnElement( Element element )
        {
            PipeInfo pipe;
            NodeInfo node;
            // Pipes are looked up first, so an id found in both maps is treated as a pipe.
            if( m_mapPipes.TryGetValue( element.Id, out pipe ) )
                pipe.pipeIndex = m_Exporter.SetElementProperty( pipe.sPipeType, pipe.sPipeTypeName, pipe.sVisibility );
            else if( m_mapNodes.TryGetValue( element.Id, out node ) )
                node.nodeIndex = m_Exporter.SetElementProperty( node.sPipeType, node.sPipeTypeName, node.sVisibility );
        }

        // one entry per pipe that meets at least one node
        public List<Pipe_NodeConn> GetPipeTopology()
        {
            var topology = new List<Pipe_NodeConn>();
            foreach( PipeInfo pipe in m_mapPipes.Values )
            {
                // A pipe joined to a node at one end only still gets a record, with -1 for the
                // missing node.
                if( pipe.startNodeId == null && pipe.endNodeId == null )
                    continue;
                topology.Add( new Pipe_NodeConn
                {
                    nPipeIndex      = pipe.pipeIndex,
                    nStartNodeIndex = GetNodeIndex( pipe.startNodeId ),
                    nEndNodeIndex   = GetNodeIndex( pipe.endNodeId ),
                    StartPos        = ToSurvey( pipe.startNodePos ),
                    EndPos          = ToSurvey( pipe.endNodePos ),
                    sPipeType       = pipe.sPipeType,
                    sPipeTypeName   = pipe.sPipeTypeName
                } );
            }
            return topology;
        }

        int GetNodeIndex( ElementId nodeId )
        {
            // A non-null id was taken from m_mapNodes in CollectPipesAndNodes, so this lookup
            // finds it.
            return nodeId == null ? -1 : m_mapNodes[nodeId].nodeIndex;
        }
        DataVector ToSurvey( XYZ position )
        {
            // With a connector at (10,0,0) and a survey coordinate of (1000,2000,30), the written
            // position is (1010,2000,30).
            XYZ survey = position + m_SurveyCoord;
            return new DataVector( survey.X, survey.Y, survey.Z );
        }
        static string GetParameter( Element element, BuiltInParameter parameterId )
        {
            Parameter parameter = element.get_Parameter( parameterId );
            // Both a missing parameter and a null value string give "".
            return parameter == null ? "" : parameter.AsValueString() ?? "";
        }
        string GetVisibility( Element element )
        {
            // Gives "True" or "False", judged by the document's active view at the time of
            // collection.
            return ( !element.IsHidden( m_Document.ActiveView ) ).ToString();
        }
    }
}
