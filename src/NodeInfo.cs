/*
 * Holds a node's pipe type, type name and visibility strings; nodeIndex stays -1 until assigned.
 */
namespace GarveVo
{
    // info to determine the nodes
    public class NodeInfo
    {
        public string sPipeType, sPipeTypeName;
        public string sVisibility;
        public int nodeIndex = -1;

        public NodeInfo(string strPipeType, string strPipeTypeName, string strVisibility)
        {
            sPipeType = strPipeType; sPipeTypeName = strPipeTypeName; sVisibility = strVisibility;
        }
    };
}
