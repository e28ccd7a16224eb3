using System.IO;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using RvtExportFormat;

namespace GarveVo
{
    /// <summary>
    /// "Export pipes": writes the pipes and nodes of the active 3D view to a file beside the
    /// document, named after it.
    /// </summary>
    [Transaction( TransactionMode.Manual )]
    public class CExportCommand : IExternalCommand
    {
        public Result Execute( ExternalCommandData commandData, ref string message, ElementSet elements )
        {
            UIDocument uiDocument = commandData.Application.ActiveUIDocument;
            Document document = uiDocument.Document;
            View3D view = uiDocument.ActiveView as View3D;
            if( view == null )
            {
                message = "Open a 3D view to export its pipes.";
                return Result.Failed;
            }
            if( string.IsNullOrEmpty( document.PathName ) )
            {
                message = "Save the document first: the export file is written beside it.";
                return Result.Failed;
            }
            string filePath = Path.ChangeExtension( document.PathName, CExporter.FileExtension );
            CExportContext context = new CExportContext( document, filePath, 8 );
            new CustomExporter( document, context ).Export( view );
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// "Hide all but pipes": hides every element of the active 3D view that is not a pipe.
    /// </summary>
    [Transaction( TransactionMode.Manual )]
    public class CHideOtherCommand : IExternalCommand
    {
        public Result Execute( ExternalCommandData commandData, ref string message, ElementSet elements )
        {
            UIDocument uiDocument = commandData.Application.ActiveUIDocument;
            View3D view = uiDocument.ActiveView as View3D;
            if( view == null )
            {
                message = "Open a 3D view to hide all but its pipes.";
                return Result.Failed;
            }
            return new CPipeRemodel().HideOther( uiDocument.Document, view ) ? Result.Succeeded : Result.Failed;
        }
    }
}
