/*
 * Converts triangulated geometry from three sources into one reusable DataModel of flat arrays: a
 * Revit PolymeshTopology, parallel lists of triangle corners, normals and UVs, or the mesh inside
 * an RPC element. The vertex, normal, UV and face buffers only grow; the count fields mark how
 * much of each buffer belongs to the current mesh. OnPolymesh, OnPolymeshCustom and OnRPC reset
 * the counts first, so empty or missing input leaves a model with zero counts. Each call
 * overwrites the previous mesh, so a caller must consume m_Model before filling it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;

using RvtExportFormat;

namespace GarveVo
{
    // get the vertex, normal, and face index buffer
    class CModel
    {
        /// <summary>
        /// The single output shared by every fill method; its arrays are reused across calls, so
        /// data from a previous mesh may remain past the current counts.
        /// </summary>
        public DataModel m_Model = new DataModel();
        public CModel() { }

        // Reset the element counts of the data model, the buffers are kept for reuse
        public void ResetModel()
        {
            // Only the counts are cleared, not the arrays. For example, a 100-point mesh followed
            // by a 10-point mesh leaves VertexBuffer at 300 doubles with nVertexCount 10.
            m_Model.nVertexCount = 0;
            m_Model.nFaceCount = 0;
            m_Model.nNormalCount = 0;
            m_Model.nUVCount = 0;
        }
        // The function to get polygon data, then compared with the buffer are exist or not,
        // Because of the reuse of buffer in data model, if they are not exist, first of all, New Buffer.
        public void OnPolymesh( PolymeshTopology node )
        {
            ResetModel();
            // With no points or no facets the method returns with all counts at zero and the
            // buffers untouched.
            if (node.NumberOfPoints == 0 || node.NumberOfFacets == 0)
                return;
            
            // Three doubles per point (X, Y, Z), so 8 points need 24 slots.
            int nPointCount = 3 * node.NumberOfPoints;
            // A new array is allocated only when the existing one is too short; a smaller mesh
            // reuses the larger array.
            if (m_Model.VertexBuffer == null || nPointCount > m_Model.VertexBuffer.Length)
            {
                m_Model.VertexBuffer = new double[nPointCount];
                if (m_Model.VertexBuffer == null)
                {
                    new System.OutOfMemoryException("memory not enough");
                }
            }
            m_Model.nVertexCount = node.NumberOfPoints;

            // Normals are narrowed to float, still three components each.
            int nNormalCount = 3 * node.NumberOfNormals;
            if (m_Model.NormalBuffer == null || nNormalCount > m_Model.NormalBuffer.Length)
            {
                m_Model.NormalBuffer = new float[nNormalCount];
                if (m_Model.VertexBuffer == null)
                {
                    new System.OutOfMemoryException("memory not enough");
                }
            }
            m_Model.nNormalCount = node.NumberOfNormals;

            // Two floats per UV (U, V).
            int nUVCount = 2 * node.NumberOfUVs;
            if (m_Model.UVBuffer == null || nUVCount > m_Model.UVBuffer.Length)
            {
                m_Model.UVBuffer = new float[nUVCount];
                if (m_Model.VertexBuffer == null)
                {
                    new System.OutOfMemoryException("memory not enough");
                }
            }
            m_Model.nUVCount = node.NumberOfUVs;

            // Three vertex indices per triangular facet, so 12 facets need 36 ints.
            int nFaceCountTotal = 3 * node.NumberOfFacets;
            if (m_Model.FaceBuffer == null || nFaceCountTotal > m_Model.FaceBuffer.Length)
            {
                m_Model.FaceBuffer = new int[nFaceCountTotal];
                if (m_Model.VertexBuffer == null)
                {
                    new System.OutOfMemoryException("memory not enough");
                }
            }
            m_Model.nFaceCount = node.NumberOfFacets;


            int nCurPointCount = 0;
            // Points are written in enumeration order, so the facet indices copied below refer
            // directly to positions in this buffer.
            foreach ( XYZ curPoint in node.GetPoints())
            {
                int nCurOffSet = nCurPointCount * 3;
                m_Model.VertexBuffer[nCurOffSet] = curPoint.X; m_Model.VertexBuffer[nCurOffSet + 1] = curPoint.Y;
                m_Model.VertexBuffer[nCurOffSet + 2] = curPoint.Z;
                nCurPointCount++;
            }

            // Records Revit's normal distribution so a reader knows how the normal buffer maps
            // onto points or facets.
            m_Model.NormalType = (int)node.DistributionOfNormals;

            int nNormalCountTmp = 0;
            foreach ( XYZ curNormal in node.GetNormals())
            {
                int nTmNormalOffset = nNormalCountTmp * 3;
                m_Model.NormalBuffer[nTmNormalOffset] = (float)curNormal.X; m_Model.NormalBuffer[nTmNormalOffset + 1] = (float)curNormal.Y;
                m_Model.NormalBuffer[nTmNormalOffset + 2] = (float)curNormal.Z; nNormalCountTmp++;
            }

            int nUVCountTmp = 0;
            foreach (UV curUV in node.GetUVs())
            {
                int nUVOffset = nUVCountTmp * 2;
                m_Model.UVBuffer[nUVOffset] = (float)curUV.U; m_Model.UVBuffer[nUVOffset + 1] = (float)curUV.V;
                nUVCountTmp++;
            }
            int nFaceCount = 0;
            // Facet indices V1, V2 and V3 are copied unchanged and index into the point list
            // written above.
            foreach( PolymeshFacet curFacet in node.GetFacets() )
            {
                int nCurFaceOffset = nFaceCount * 3;
                m_Model.FaceBuffer[nCurFaceOffset] = curFacet.V1; m_Model.FaceBuffer[nCurFaceOffset + 1] = curFacet.V2; m_Model.FaceBuffer[nCurFaceOffset + 2] = curFacet.V3;
                nFaceCount++;
            }
        }

        /// <summary>
        /// The Custom's function to get data, comparing with the funciton which get by revit built-in function
        /// </summary>
        /// <param name="arrListFace">All the triangle's vertices </param>
        /// <param name="arrNormal">All the normal</param>
        /// <param name="arrUv">All the uv</param>
        public void OnPolymeshCustom( IList<XYZ> arrListFace, IList<XYZ> arrNormal,
                                      IList<UV> arrUv )
        {
            ResetModel();
            // Returns with zero counts if there are no corners or no normals, even when UVs were
            // supplied.
            if (arrListFace.Count == 0 || arrNormal.Count == 0)
                return;

            // Every triangle corner is a separate point here, so nothing is shared: 2 triangles
            // give 6 points and 18 doubles.
            int nPointCount = 3 * arrListFace.Count;
            if (m_Model.VertexBuffer == null || nPointCount > m_Model.VertexBuffer.Length)
            {
                m_Model.VertexBuffer = new double[nPointCount];
                if (m_Model.VertexBuffer == null)
                {
                    new System.OutOfMemoryException("memory not enough");
                }
            }
            m_Model.nVertexCount = arrListFace.Count;

            int nNormalCount = 3 * arrNormal.Count;
            if (m_Model.NormalBuffer == null || nNormalCount > m_Model.NormalBuffer.Length)
            {
                m_Model.NormalBuffer = new float[nNormalCount];
                if (m_Model.VertexBuffer == null)
                {
                    new System.OutOfMemoryException("memory not enough");
                }
            }
            m_Model.nNormalCount = arrNormal.Count;

            int nUVCount = 2 * arrUv.Count;
            if (m_Model.UVBuffer == null || nUVCount > m_Model.UVBuffer.Length)
            {
                m_Model.UVBuffer = new float[nUVCount];
                if (m_Model.VertexBuffer == null)
                {
                    new System.OutOfMemoryException("memory not enough");
                }
            }
            m_Model.nUVCount = arrUv.Count;

            // With one index per corner the face buffer is as long as the point list; nFaceCount
            // is that length divided by 3, so 6 corners give 2 faces. Callers supply exactly three
            // corners per triangle.
            int nFaceCountTotal = arrListFace.Count;
            if (m_Model.FaceBuffer == null || nFaceCountTotal > m_Model.FaceBuffer.Length)
            {
                m_Model.FaceBuffer = new int[nFaceCountTotal];
                if (m_Model.VertexBuffer == null)
                {
                    new System.OutOfMemoryException("memory not enough");
                }
            }
            m_Model.nFaceCount = arrListFace.Count / 3;

            int nCurPointCount = 0;
            foreach ( XYZ curPoint in arrListFace )
            {
                int nCurOffSet = nCurPointCount * 3;
                m_Model.VertexBuffer[nCurOffSet] = curPoint.X; m_Model.VertexBuffer[nCurOffSet + 1] = curPoint.Y;
                m_Model.VertexBuffer[nCurOffSet + 2] = curPoint.Z;
                nCurPointCount++;
            }
            // NormalType is set to 1 whatever the input, unlike OnPolymesh, which copies Revit's
            // distribution.
            m_Model.NormalType = 1;

            int nNormalCountTmp = 0;
            foreach ( XYZ curNormal in arrNormal)
            {
                int nTmNormalOffset = nNormalCountTmp * 3;
                m_Model.NormalBuffer[nTmNormalOffset] = (float)curNormal.X; m_Model.NormalBuffer[nTmNormalOffset + 1] = (float)curNormal.Y;
                m_Model.NormalBuffer[nTmNormalOffset + 2] = (float)curNormal.Z; nNormalCountTmp++;
            }

            int nUVCountTmp = 0;
            foreach ( UV curUV in arrUv)
            {
                int nUVOffset = nUVCountTmp * 2;
                m_Model.UVBuffer[nUVOffset] = (float)curUV.U; m_Model.UVBuffer[nUVOffset + 1] = (float)curUV.V;
                nUVCountTmp++;
            }

            // Builds an identity index list: triangle k uses corners 3k, 3k+1 and 3k+2, so the
            // second triangle gets indices 3, 4, 5.
            for(int i_t = 0; i_t < arrListFace.Count; i_t+=3)
            {
                m_Model.FaceBuffer[i_t] = i_t; m_Model.FaceBuffer[i_t + 1] = i_t + 1; m_Model.FaceBuffer[i_t + 2] = i_t + 2;
            }
        }

        // custom export: Mesh for rpc
        public void OnRPC( Element element )
        {
            // Resetting first means an element without a usable mesh yields zero counts rather
            // than stale data.
            ResetModel();
            Mesh mesh = GetMeshFromRPC(element);
            if (mesh == null)
            {
                return;
            }
            OnMesh(mesh);
        }
        private Mesh GetMeshFromRPC( Element element )
        {
            // Uses default Options and takes the first GeometryInstance; if there is none, the
            // result is null.
            var geometry = element.get_Geometry( new Options() );
            var geomInst = geometry.FirstOrDefault(x => x is GeometryInstance) as GeometryInstance;
            if( geomInst == null )
            {
                return null;
            }

            // SymbolGeometry is in the symbol's own coordinates, and only the first Mesh found
            // there is used.
            var geom = geomInst.SymbolGeometry;
            var mesh = geom.FirstOrDefault( x => x is Mesh ) as Mesh;

            return mesh;
        }

        /// <summary>
        /// Does not reset counts itself and fills only vertices and faces; normal and UV counts
        /// keep whatever values they already had, which are zero when called through OnRPC.
        /// </summary>
        public void OnMesh( Mesh mesh )
        {
            // An empty mesh returns early with the vertex and face counts unchanged.
            if( mesh.Vertices.Count == 0 || mesh.NumTriangles == 0 )
                return;

            int nPointCount = 3 * mesh.Vertices.Count;
            if( m_Model.VertexBuffer == null || nPointCount > m_Model.VertexBuffer.Length )
            {
                m_Model.VertexBuffer = new double[nPointCount];
                if( m_Model.VertexBuffer == null )
                {
                    new System.OutOfMemoryException( "顶点缓冲申请失败" );
                }
            }
            m_Model.nVertexCount = mesh.Vertices.Count;

            // Three indices per triangle, so 4 triangles need 12 ints.
            int nFaceCount = 3 * mesh.NumTriangles;
            if( m_Model.FaceBuffer == null || nFaceCount > m_Model.FaceBuffer.Length )
            {
                m_Model.FaceBuffer = new int[nFaceCount];
                if( m_Model.VertexBuffer == null )
                {
                    new System.OutOfMemoryException( "三角面缓冲申请失败" );
                }
            }
            m_Model.nFaceCount = mesh.NumTriangles;

            int nCountTmp = 0;
            foreach( XYZ point in mesh.Vertices )
            {
                int nOffset = nCountTmp * 3;
                m_Model.VertexBuffer[nOffset] = point.X; m_Model.VertexBuffer[nOffset + 1] = point.Y;
                m_Model.VertexBuffer[nOffset + 2] = point.Z; nCountTmp++;
            }

            // get_Index returns an unsigned index, which is cast to int for the face buffer.
            for( int triangleID = 0; triangleID < mesh.NumTriangles; triangleID++ ) {
                MeshTriangle curTriangle = mesh.get_Triangle( triangleID );
                int nTriOffset = triangleID * 3;
                m_Model.FaceBuffer[nTriOffset] = (int)curTriangle.get_Index( 0 );
                m_Model.FaceBuffer[nTriOffset + 1] = (int)curTriangle.get_Index( 1 );
                m_Model.FaceBuffer[nTriOffset + 2] = (int)curTriangle.get_Index( 2 );
            }
        }
    }
}
