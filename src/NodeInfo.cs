namespace GarveVo
{
    // info to determine the nodes
    public class NodeInfo
    {
        public string sPipeTpe, sPipeTpeName;
        public string sVisibility;
        public int nodeIndex = -1;

        /// <summary>
        /// nodeIndex stays -1 until assigned elsewhere.
        /// </summary>
        public NodeInfo(string strPipeTpe, string strPipeTpeName, string strVisibility)
        {
            sPipeTpe = strPipeTpe; sPipeTpeName = strPipeTpeName; sVisibility = strVisibility;
        }
    };
}
