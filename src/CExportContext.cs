using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Autodesk.Revit.DB;

using RvtExportFormat;
using GarveVo.Helpers;


namespace GarveVo
{
    /// <summary>
    /// Revit export context that streams only pipes and their connecting nodes to CExporter; every
    /// Begin callback that pushes onto a stack must be matched by its End callback popping it.
    /// </summary>
    public class CExportContext : IExportContext
    {
        // Only need to collect all pipe and nodes information


        #region // varibles to store pipes, modelbuffer, nodes, document, output path, view3d, material, remodel, etc
        string                          m_sDocumentPath;
        /// <summary>
        /// The top of this stack is the document currently being traversed; links push their own
        /// document and OnLinkEnd pops it, so the host document stays at the bottom.
        /// </summary>
        Stack<Document>                 m_StackDocument     = new Stack<Document>();
        private View3D                  m_CurView;
        private Element                 m_CurElement;
        /// <summary>
        /// Set once the remodeled geometry of the current element has been written, so later
        /// polymeshes of that element are not written again; reset in OnElementBegin.
        /// </summary>
        private bool                    m_bIsElementRemodeled = false; // avoid to duplicate adding geometry model
        CModel                          m_ModelBuffer       = new CModel();
        MaterialHelper                  m_Material          = new MaterialHelper( true );
        CProperty                       m_Property          = null;
        CExporter                       m_Exporter          = new CExporter();
        CPipeRemodel                    m_Remodel           = new CPipeRemodel();

        /// <summary>
        /// One entry per open instance, true when the exporter reported the instance as already
        /// written; the bottom false entry covers geometry outside any instance.
        /// </summary>
        Stack<bool>                     m_StackIsInstanceRepeated = new Stack<bool>();
        /// <summary>
        /// Cumulative world transform; Start seeds it with Identity and each link or instance
        /// pushes parent times its own transform.
        /// </summary>
        private readonly Stack<Transform> _transformStack = new Stack<Transform>();
        #endregion

        #region // LOD
        /// <summary>
        /// Level of detail handed to Revit in OnViewBegin; the constructor overwrites this default.
        /// </summary>
        int m_LOD = 8;
        #endregion

        #region //constructor
        public CExportContext( Document document, string filePath, int LOD )
        {
            m_StackDocument.Push(document);
            // The remodeler must know the host document before any element is visited.
            m_Remodel.OnChangeDocument( m_StackDocument.Peek()); // each export, only execute once

            m_sDocumentPath             = filePath;
            // Base entry so Peek in OnPolymesh works for elements not nested in an instance.
            m_StackIsInstanceRepeated.Push( false );
            m_LOD                       = LOD;
        }
        #endregion

        #region // Start: start to export pipes
        public bool Start()
        {
            // Survey and project base points are read before Begin so the exporter has the
            // coordinate data when the file starts.
            var basePoints = new FilteredElementCollector(m_StackDocument.Peek())
                    .OfClass(typeof(BasePoint))
                    .Cast<BasePoint>();
            XYZ surveyCoord = null;
            foreach (var basePoint in basePoints)
            {
                Parameter pEastWest  = basePoint.get_Parameter( BuiltInParameter.BASEPOINT_EASTWEST_PARAM );
                Parameter pNorthSouth = basePoint.get_Parameter( BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM );
                Parameter pElevation = basePoint.get_Parameter( BuiltInParameter.BASEPOINT_ELEVATION_PARAM );
                Parameter pAngle = basePoint.get_Parameter( BuiltInParameter.BASEPOINT_ANGLETON_PARAM );
                // A base point missing any of the three offset parameters is ignored entirely.
                if (pEastWest != null && pNorthSouth != null && pElevation != null) {
                    // The shared base point is the survey point; its east/west, north/south and
                    // elevation values are also kept for the survey coordinate below.
                    if (basePoint.IsShared)
                    {
                        // get_BoundingBox(null) requests model-space bounds; its Min corner is
                        // passed as the survey point's position.
                        XYZ min = basePoint.get_BoundingBox( null ).Min;
                        m_Exporter.SetSurveyPoint( basePoint.UniqueId, pEastWest.AsDouble(), pNorthSouth.AsDouble(), pElevation.AsDouble(), min.X, min.Y, min.Z );
                        surveyCoord = new XYZ(pEastWest.AsDouble(), pNorthSouth.AsDouble(), pElevation.AsDouble());
                    }
                    else if (pAngle != null)
                    {
                        m_Exporter.SetProjBasePoint(pEastWest.AsDouble(), pNorthSouth.AsDouble(), pElevation.AsDouble(), pAngle.AsDouble());
                    }
                }
            }
            // Begin must come before CProperty is built, since CProperty receives this exporter.
            m_Exporter.Begin(m_sDocumentPath);
            m_Property = new CProperty(m_StackDocument.Peek(), m_Exporter);
            // Pipes and nodes are collected up front because OnElementBegin filters every element
            // against this set.
            m_Property.CollectPipesAndNodes();
            if (surveyCoord != null)
                m_Property.SetSurveyCoord(surveyCoord);

            // Clear guards against a previous export leaving transforms behind when the context is
            // reused.
            _transformStack.Clear();
            _transformStack.Push(Transform.Identity);
            return true;
        }
        #endregion

        #region // get material information
        static public object GetAssets( Autodesk.Revit.ApplicationServices.Application app )
        {
            return app.get_Assets( Autodesk.Revit.DB.Visual.AssetType.Appearance );
        }
        #endregion

        #region // functions inheirted from IExportcontext

        // begin view 
        public RenderNodeAction OnViewBegin( ViewNode node )
        {
            // Setting LevelOfDetail here affects the tessellation of every later polymesh in this
            // view.
            node.LevelOfDetail  = m_LOD;
            m_CurView           = m_StackDocument.Peek().GetElement( node.ViewId ) as View3D;
            m_Material.OnView( m_CurView, GetAssets(m_StackDocument.Peek().Application) );
            return RenderNodeAction.Proceed;
        }

        // begin link( group of families)
        public RenderNodeAction OnLinkBegin( LinkNode node )
        {
            // For the link cases where the document (revit project) is different with can source part, we need to update the document
            m_StackDocument.Push(node.GetDocument());
            // Elements inside a link resolve against the link's document, so the remodeler must
            // switch with it.
            m_Remodel.OnChangeDocument(m_StackDocument.Peek());

            // The cumulative transform value (X link has many objects)
            var transf = _transformStack.Peek();
            // Links can nest, so the pushed transform composes with the parent; the exporter still
            // receives only the link's local transform.
            _transformStack.Push(transf.Multiply(node.GetTransform()));

            // convert the transform info from revit type to our export format
            return (RenderNodeAction)m_Exporter.BeginLink(CTools.Convert( node.GetTransform() ));
        }
        public bool IsCanceled()
        {
            return m_Exporter.IsCanceled();
        }
        // begin element
        public RenderNodeAction OnElementBegin( ElementId elementId )
        {
            // Reset before filtering so a skipped element cannot inherit the previous element's
            // state.
            m_bIsElementRemodeled = false;
            m_Remodel.OnElementBegin( elementId );

            // Anything that is not a collected pipe or node is skipped, and Revit then sends no
            // geometry for it.
            if( !m_Property.IsElementPipeOrNode( elementId ) )
            {
                return RenderNodeAction.Skip;
            }
            m_CurElement = m_StackDocument.Peek().GetElement( elementId );
            
            if( m_CurElement == null )
                return RenderNodeAction.Skip;

            m_Property.OnElement(m_CurElement);
            // Only reached for exported elements, so BeginElement and EndElement calls stay
            // balanced for these.
            m_Exporter.BeginElement();
            return RenderNodeAction.Proceed;
        }
        public RenderNodeAction OnInstanceBegin( InstanceNode node )
        {
            RenderNodeAction action = RenderNodeAction.Proceed;
            int nInstanceId = node.GetSymbolId().IntegerValue;

            // The cumulative transform value (instances have nest each other)
            var transf = _transformStack.Peek();
            _transformStack.Push(transf.Multiply(node.GetTransform()));

            // The exporter returns Skip for a symbol it has already written; the traversal still
            // proceeds, but its polymeshes are suppressed through the pushed flag.
            RenderNodeAction resultInstance = (RenderNodeAction)m_Exporter.BeginInstance( nInstanceId, CTools.Convert( node.GetTransform() ) );
            if( RenderNodeAction.Skip == resultInstance ) {
                m_StackIsInstanceRepeated.Push( true );
                return action;
            }
            else {
                m_StackIsInstanceRepeated.Push( false );
                return action;
            }
        }
        public void OnLight( LightNode node )
        {
            m_Exporter.Light();
        }
        public void OnMaterial( MaterialNode node )
        {
            m_Material.OnMaterial( m_StackDocument.Peek(), node );
            m_Exporter.Material( m_Material.m_MtlID, m_Material.m_Mtl );
        }
        public RenderNodeAction OnFaceBegin( FaceNode node )
        {
            return (RenderNodeAction)m_Exporter.BeginFace();
        }
        public void OnPolymesh( PolymeshTopology node )
        {
            // Geometry is written only when the enclosing instance is new and the element's
            // remodeled model has not already been sent.
            if( !m_StackIsInstanceRepeated.Peek() && !m_bIsElementRemodeled )
            {
                DataModel currentPolymesh = null;
                // whether current element or something its element is remodeled
                if( m_Remodel.IsCurElementRemodeled() )
                {
                    // A remodeled element replaces all of its Revit meshes with one model, sent
                    // once; the flag blocks the rest.
                    currentPolymesh = m_Remodel.GetCurElementModel();
                    m_bIsElementRemodeled = true;
                }
                if( currentPolymesh == null ) {
                    // m_ModelBuffer is reused across calls, so the exporter must consume the model
                    // before the next polymesh overwrites it.
                    m_ModelBuffer.OnPolymesh( node );
                    currentPolymesh = m_ModelBuffer.m_Model;
                }
                m_Exporter.Polymesh( currentPolymesh );
            }
        }
        public void OnRPC( RPCNode node )
        {
            m_Material.OnMaterialForRPC();
            m_Exporter.Material( m_Material.m_MtlID, m_Material.m_Mtl );
            m_ModelBuffer.OnRPC( m_CurElement );
            m_Exporter.Polymesh( m_ModelBuffer.m_Model );
        }
        #endregion

        #region  // custom geometry process
        /*------------------------------------------------------------------------------------------
         * store vertex, normal, and uv information in different array lists
         * ---------------------------------------------------------------------------------------*/
        public Face CollectPlanarFaces( Solid solid, Transform transFormIn, ref IList<XYZ> arrListFace,
                                        ref IList<XYZ> arrNormal, ref IList<UV> arrUv )
        {
            PlanarFace planarFace = null;
            foreach (var face in solid.Faces)
            {
                planarFace = face as PlanarFace;
                if (null == planarFace)
                {
                    continue;
                }
                int nCurTriCount = planarFace.Triangulate().NumTriangles;

                for (int i=0; i< nCurTriCount; i++)
                {
                    arrNormal.Add(planarFace.FaceNormal);

                    arrUv.Add( planarFace.Reference.UVPoint );
                    XYZ pointCur; XYZ pointTransformed; 
                    if ( transFormIn!=null )
                    {
                       // transFormIn maps each vertex into the target space; with null the
                       // vertices stay in the solid's own coordinates.
                       pointCur = planarFace.Triangulate().get_Triangle(i).get_Vertex(0);
                       pointTransformed = transFormIn.OfPoint(pointCur); arrListFace.Add(pointTransformed);

                       pointCur = planarFace.Triangulate().get_Triangle(i).get_Vertex(1);
                       pointTransformed = transFormIn.OfPoint(pointCur); arrListFace.Add(pointTransformed);

                       pointCur = planarFace.Triangulate().get_Triangle(i).get_Vertex(2);
                       pointTransformed = transFormIn.OfPoint(pointCur); arrListFace.Add(pointTransformed);
                    }
                    else
                    {
                        arrListFace.Add(planarFace.Triangulate().get_Triangle(i).get_Vertex(0));
                        arrListFace.Add(planarFace.Triangulate().get_Triangle(i).get_Vertex(1));
                        arrListFace.Add(planarFace.Triangulate().get_Triangle(i).get_Vertex(2));
                    }
                }
            }
            return planarFace;
        }
        /// <summary>
        /// Custom polymesh export
        /// </summary>
        /// <param name="arrListFace">Polymesh's triangle vertices (3 consecutive points per triangle)</param>
        /// <param name="arrNormal">Polymesh's normal buffer (one normal per triangle).</param>
        /// <param name="arrUv">Polymesh's uv buffer (container for 2-element UV instances)</param>
        public void CustomOnPolymesh( IList<XYZ> arrListFace, IList<XYZ> arrNormal,
                                      IList<UV> arrUv )
        {
            if( !m_StackIsInstanceRepeated.Peek() && !m_bIsElementRemodeled )
            {
                DataModel currentPolymesh = null;
                // whether current element or something its element is remodeled
                if( m_Remodel.IsCurElementRemodeled() )
                {
                    currentPolymesh = m_Remodel.GetCurElementModel();
                    m_bIsElementRemodeled = true;
                }
                if( currentPolymesh == null ) {
                    m_ModelBuffer.OnPolymeshCustom( arrListFace, arrNormal, arrUv );
                    currentPolymesh = m_ModelBuffer.m_Model;
                }
                m_Exporter.Polymesh( currentPolymesh );
            }
        }

        /// <summary>
        /// Custom Instance export
        /// </summary>
        /// <param name="nInstanceId">Instance's id</param>
        /// <param name="transForm">Instance's transform information</param>
        /// <returns>The value determining whether the object is affected by Context actions,
        /// Skip or Proceed. Please note that if the action is Skip,
        /// all nested nodes as of current node will be skipped by the traversal process.</returns>
        public RenderNodeAction CustomOnInstanceBegin( int nInstanceId, Transform transForm )
        {
            RenderNodeAction action = (RenderNodeAction)m_Exporter.BeginInstance( nInstanceId, CTools.Convert( transForm ) );
            if( RenderNodeAction.Skip == action ) {
                m_StackIsInstanceRepeated.Push( true );
            }
            else {
                m_StackIsInstanceRepeated.Push( false );
            }
            return action;
        }
        // Custom Instance End
        public void CustomOnInstanceEnd()
        {
            // Pops the entry pushed by CustomOnInstanceBegin; an unmatched call would remove the
            // base entry.
            m_StackIsInstanceRepeated.Pop();
            m_Exporter.EndInstance();
        }

        /// <summary>
        /// Custom geometry export,
        /// Get planar faces of solid type
        /// Get symbol geometry of instance type
        /// Get vertex and normal of the solid model through iterate all planar faces
        /// </summary>
        /// <param name="arrListFace">All the triangle vertices by 3 consecutive numbers in an array list</param>
        /// <param name="arrNormal">Parallel array with arrListFace to describe normal information in an array list</param>
        /// <param name="arrUv">Parallel array with arrListFace to describe texture coordinate in an array list</param>
        /// <param name="bIsInstance">The value representing whether current object is a family instance</param>
        /// <param name="nInstanceId">The value representing the instance's symbol id</param>
        /// <param name="transForm">Current transform matrix</param>
        /// <returns> successfully to get geometry data then return true, else return false </returns>
        public bool GetElementGeoData( ref IList<XYZ> arrListFace, ref IList<XYZ> arrNormal,
                                       ref IList<UV> arrUv, ref bool bIsInstance, ref int nInstanceId, ref Transform transForm )
        {
            Options options = new Options();
            // ComputeReferences is required because CollectPlanarFaces reads each face's Reference.
            options.ComputeReferences = true; options.DetailLevel = ViewDetailLevel.Fine;

            GeometryElement geometryElem;
            if (m_CurElement is FamilyInstance)
            {
                FamilyInstance myInstance = m_CurElement as FamilyInstance;
                geometryElem = myInstance.get_Geometry(options);

                bIsInstance = true;
                nInstanceId = myInstance.Symbol.Id.IntegerValue;
                transForm = myInstance.GetTransform();
            }
            else
            {
                geometryElem = m_CurElement.get_Geometry(options);
            }
            
            Transform instTransform = null;
            foreach (GeometryObject geomObj in geometryElem)
            {
                if (geomObj is Solid)
                {
                    Solid solid = geomObj as Solid;
                    // Solids are passed with a null transform, so vertices stay in the coordinates
                    // the geometry was returned in.
                    CollectPlanarFaces(solid, null, ref arrListFace, ref arrNormal, ref arrUv);
                }
                else if (geomObj is GeometryInstance)
                {
                    GeometryInstance geomInstance = geomObj as GeometryInstance;
                    instTransform = geomInstance.Transform;

                    foreach (GeometryObject geomSymbol in geomInstance.GetInstanceGeometry())
                    {
                        if (geomSymbol is Solid)
                        {
                            Solid solid = geomSymbol as Solid;
                            // Instance solids with no faces are skipped.
                            if (solid.Faces.Size > 0)
                                CollectPlanarFaces(solid, null, ref arrListFace, ref arrNormal, ref arrUv);
                        }
                    }
                }
            }
            // Only the last GeometryInstance transform found is considered here.
            if (transForm != null && instTransform != null)
                transForm = transForm.Multiply(instTransform);

            return true;
        }

        #endregion


        #region // FaceNode, InstanceNode, ElementNode, LinkNode, ViewNode end

        // end face
        public void OnFaceEnd( FaceNode node )
        {
            m_Exporter.EndFace();
        }
        // end instance
        public void OnInstanceEnd( InstanceNode node )
        {
            // Balances the pushes in OnInstanceBegin.
            m_StackIsInstanceRepeated.Pop();
            _transformStack.Pop();
            m_Exporter.EndInstance();
        }

        // end element
        public void OnElementEnd( ElementId elementId )
        {
            m_Remodel.OnElementEnd( elementId );
            if( m_CurElement != null && m_CurElement.Id == elementId )
                m_Exporter.EndElement();
            // Pumps the message loop after each element so a cancel action in the UI can be
            // processed during the export.
            System.Windows.Forms.Application.DoEvents(); // for cancelling export progress
        }
        // end link 
        public void OnLinkEnd( LinkNode node )
        {
            // Pop first so the remodeler switches back to the parent document.
            m_StackDocument.Pop();
            m_Remodel.OnChangeDocument(m_StackDocument.Peek());
            _transformStack.Pop();

            m_Exporter.EndLink();
        }
        // end view
        public void OnViewEnd( ElementId elementId )
        {
            m_CurView = null;
        }
        #endregion

        #region // Finish
        public void Finish()
        {
            List<Pipe_NodeConn> pipeTopology = m_Property.GetPipeTopology();
            // The pipe topology is written only if some connections were found, and always before
            // End closes the export.
            if( pipeTopology != null && pipeTopology.Count > 0 )
            {
                m_Exporter.SetPipeTopology( pipeTopology );
            }
            m_Exporter.End();
        }
        #endregion
    }
}
