using Autodesk.Revit.DB;

namespace GarveVo
{
    // info to determine the pipes
    public class PipeInfo
    {
        public string sPipeTpe, sPipeTpeName;
        public string sVisibility;

        public int pipeIndex = -1;
        public ElementId startNodeId = null, endNodeId = null;
        public XYZ startNodePos = null, endNodePos = null;

        public PipeInfo(string strPipeTpe, string strPipeTpeName, string strVisibility, int nPipeIndex = -1, ElementId startNodeId = null, ElementId endNodeId = null,
                        XYZ posStartNode = null, XYZ posEndNode = null)
        {
            sPipeTpe = strPipeTpe; sPipeTpeName = strPipeTpeName;  sVisibility = strVisibility;
            pipeIndex = nPipeIndex; this.startNodeId = startNodeId; this.endNodeId = endNodeId;
            startNodePos = posStartNode; endNodePos = posEndNode;
        }
    };
}
