/*
 * Converts a Revit Transform into a DataTransform whose 12-element array holds BasisX, BasisY,
 * BasisZ and then Origin, each as X, Y, Z. A null input gives a null result.
 */
using Autodesk.Revit.DB;
using RvtExportFormat;

namespace GarveVo
{
    // convert trasform from Revit type to export format type
    class CTools
    {
        public static DataTransform Convert( Transform RevitTrans )
        {
            DataTransform ExportTransform = null;

            // A null transform passes through as null rather than becoming an identity matrix.
            if( RevitTrans != null )
            {
                ExportTransform = new DataTransform();
                ExportTransform.m       = new double[12];
                ExportTransform.m[0]    = RevitTrans.BasisX.X;
                ExportTransform.m[1]    = RevitTrans.BasisX.Y;
                ExportTransform.m[2]    = RevitTrans.BasisX.Z;
                ExportTransform.m[3]    = RevitTrans.BasisY.X;
                ExportTransform.m[4]    = RevitTrans.BasisY.Y;
                ExportTransform.m[5]    = RevitTrans.BasisY.Z;
                ExportTransform.m[6]    = RevitTrans.BasisZ.X;
                ExportTransform.m[7]    = RevitTrans.BasisZ.Y;
                ExportTransform.m[8]    = RevitTrans.BasisZ.Z;
                // Entries 9 to 11 carry the translation; entries 0 to 8 carry the three basis
                // columns.
                ExportTransform.m[9]    = RevitTrans.Origin.X;
                ExportTransform.m[10]   = RevitTrans.Origin.Y;
                ExportTransform.m[11]   = RevitTrans.Origin.Z;
            }

            return ExportTransform;
        }
    }
}
