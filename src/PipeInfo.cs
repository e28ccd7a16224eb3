/*
 * Holds a pipe's type, type name and visibility strings, its index, and the ids and positions of
 * its start and end nodes.
 */
using Autodesk.Revit.DB;

namespace GarveVo
{
    // info to determine the pipes
    public class PipeInfo
    {
        public string sPipeType, sPipeTypeName;
        public string sVisibility;

        /// <summary>
        /// Defaults of -1 and null let a pipe be created before its index or end nodes are known.
        /// </summary>
        public int pipeIndex = -1;
        public ElementId startNodeId = null, endNodeId = null;
        public XYZ startNodePos = null, endNodePos = null;

        public PipeInfo(string strPipeType, string strPipeTypeName, string strVisibility, int nPipeIndex = -1, ElementId startNodeId = null, ElementId endNodeId = null,
                        XYZ posStartNode = null, XYZ posEndNode = null)
        {
            sPipeType = strPipeType; sPipeTypeName = strPipeTypeName;  sVisibility = strVisibility;
            pipeIndex = nPipeIndex; this.startNodeId = startNodeId; this.endNodeId = endNodeId;
            startNodePos = posStartNode; endNodePos = posEndNode;
        }
    };
}
