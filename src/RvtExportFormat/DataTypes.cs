namespace RvtExportFormat
{
    /// <summary>
    /// Answers of the exporter; the values are those of Revit's RenderNodeAction, so that the
    /// context can cast them.
    /// </summary>
    public enum ExportAction
    {
        Proceed = 0,
        Skip    = 1
    }

    // a triangle mesh; the buffers may be longer than the counts say
    public class DataModel
    {
        public int      nVertexCount, nNormalCount, nUVCount, nFaceCount;
        public double[] VertexBuffer;
        public float[]  NormalBuffer;
        public float[]  UVBuffer;
        public int[]    FaceBuffer;
        public int      NormalType;     // Revit's DistributionOfNormals
    }

    // three basis vectors, then the origin
    public class DataTransform
    {
        public double[] m;
    }

    public class DataVector
    {
        public double x, y, z;
        public DataVector( double x, double y, double z )
        {
            this.x = x; this.y = y; this.z = z;
        }
    }

    public class DataTexture
    {
        public int      TextureType;    // 0 diffuse, 1 bump
        public string   TextureFilePath;
        public double   UScale, VScale, UOffset, VOffset;
        public double   maskAlpha;
    }

    public class DataMaterial
    {
        public DataVector       Color, Ambient, Specular, Emissive;
        public double           Shininess;
        public double           alpha = 1.0;
        public bool             alphaBlend;
        public DataTexture[]    Textures;

        public void Reset()
        {
            Color = Ambient = Specular = Emissive = null;
            Shininess   = 0;
            alpha       = 1.0;
            alphaBlend  = false;
            Textures    = null;
        }
    }

    // a pipe and the element indices of the nodes at its ends (-1 for none)
    public class Pipe_NodeConn
    {
        public int          nPipeIndex, nStartNodeIndex, nEndNodeIndex;
        public DataVector   StartPos, EndPos;
        public string       sPipeType, sPipeTypeName;
    }
}
