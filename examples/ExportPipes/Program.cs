// The host's part for the add-in, on the Revit stand-in: writes the texture library's registry
// value as Revit's installer does, builds a small document, makes its 3D view active and runs the
// command of GarveVo.addin named on the command line, as Revit does when the user picks it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using RvtExportFormat;

namespace GarveVo.Example
{
    public static class Program
    {
        static readonly string m_sFolder = Path.GetDirectoryName(typeof(Program).Assembly.Location);

        // ExportPipes.exe ["Export pipes" | "Hide all but pipes"] [document path] [--plan] [--unsaved]
        public static int Main(string[] args)
        {
            List<string> words = args.Where(a => !a.StartsWith("--")).ToList();
            string command = words.Count > 0 ? words[0] : "Export pipes";
            string documentPath = args.Contains("--unsaved") ? "" : Path.GetFullPath(words.Count > 1 ? words[1] : "ExportPipes.rvt");

            RegisterTextureLibrary();
            var uiDocument = new UIDocument(BuildDocument(documentPath));
            if (args.Contains("--plan"))
                uiDocument.ActiveView = new ViewPlan(uiDocument.Document);

            Result result = Run(command, uiDocument, out string message);
            Console.WriteLine(command + ": " + result + (message == "" ? "" : " - " + message));
            if (result == Result.Succeeded && command == "Export pipes")
                Console.WriteLine("Export file: " + Path.ChangeExtension(documentPath, CExporter.FileExtension));
            if (result == Result.Succeeded && command == "Hide all but pipes")
                Console.WriteLine("Hidden: " + string.Join(", ", new FilteredElementCollector(uiDocument.Document).Where(e => e.IsHidden(uiDocument.ActiveView)).Select(e => e.Name)));
            return result == Result.Succeeded ? 0 : 1;
        }

        /// <summary>Runs the command that GarveVo.addin registers under this text.</summary>
        public static Result Run(string commandText, UIDocument uiDocument, out string message)
        {
            XElement addIn = XDocument.Load(Path.Combine(m_sFolder, "GarveVo.addin")).Root.Elements("AddIn")
                .First(a => (string)a.Element("Text") == commandText);
            var command = (IExternalCommand)Assembly.LoadFrom(Path.Combine(m_sFolder, (string)addIn.Element("Assembly")))
                .CreateInstance((string)addIn.Element("FullClassName"));
            message = "";
            return command.Execute(new ExternalCommandData(new UIApplication(uiDocument)), ref message, new ElementSet());
        }

        /// <summary>Points the texture library at the stand-in library beside this program.</summary>
        public static void RegisterTextureLibrary()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node\Autodesk\ADSKAdvancedTextureLibrary\1"))
                key.SetValue("LibraryPaths", Path.Combine(m_sFolder, "TextureLibrary"));
        }

        /// <summary>
        /// Two pipes joined by an elbow, a second elbow at the far end, an unconnected conduit, a
        /// light fixture, RPC content, a generic model that the export leaves out, both base points
        /// and a material with an appearance asset; its 3D view, realistic, is active.
        /// </summary>
        public static Document BuildDocument(string documentPath)
        {
            var document = new Document(documentPath);
            new BasePoint(document, true, new XYZ(1, 2, 3), 1000, 2000, 30, 0) { Name = "Survey Point" };
            new BasePoint(document, false, XYZ.Zero, 10, 20, 0, 0.5) { Name = "Project Base Point" };

            var bitmap = new Asset("UnifiedBitmapSchema", new AssetPropertyString("unifiedbitmap_Bitmap", "1/Mats/blank.png"),
                                   new AssetPropertyDistance("unifiedbitmap_RealWorldScaleX", 2));
            var bump = new AssetPropertyReference("generic_bump");
            bump.AddConnectedProperty(bitmap);
            var appearance = new Asset("GenericSchema", new AssetPropertyDoubleArray4d("generic_diffuse", 0.2, 0.4, 0.6, 1),
                                       new AssetPropertyDouble("generic_glossiness", 0.5), bump);
            ElementId steelId = Material.Create(document, "Steel");
            var steel = (Material)document.GetElement(steelId);
            steel.Color = new Color(200, 100, 50);
            steel.Shininess = 64;
            steel.AppearanceAssetId = AppearanceAssetElement.Create(document, "Steel", appearance).Id;

            var elbow = new FamilySymbol(document, "Elbow", BuiltInCategory.OST_PipeFitting, Box(0.5, steelId));
            var elbowA = new FamilyInstance(document, elbow, Transform.CreateTranslation(new XYZ(10, 0, 0))) { Name = "Elbow A" };
            var elbowB = new FamilyInstance(document, elbow, Transform.CreateTranslation(new XYZ(10, 10, 0))) { Name = "Elbow B" };
            var supply = new Pipe(document, XYZ.Zero, new XYZ(10, 0, 0), 0.25) { Name = "Pipe 1" };
            var riser = new Pipe(document, new XYZ(10, 0, 0), new XYZ(10, 10, 0), 0.25) { Name = "Pipe 2" };
            foreach (Pipe pipe in new[] { supply, riser })
            {
                pipe.SetParameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM, "Domestic Cold Water");
                pipe.SetParameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, "DCW");
            }
            Connect(supply, 1, elbowA);
            Connect(riser, 0, elbowA);
            Connect(riser, 1, elbowB);
            new Conduit(document, new XYZ(0, 5, 0), new XYZ(5, 5, 0), 0.1) { Name = "Conduit" };

            var light = new FamilySymbol(document, "Downlight", BuiltInCategory.OST_LightingFixtures, Box(0.3, ElementId.InvalidElementId)) { HasLight = true };
            new FamilyInstance(document, light, Transform.CreateTranslation(new XYZ(5, 0, 3))) { Name = "Downlight" };
            var figure = new Mesh(new[] { XYZ.Zero, new XYZ(1, 0, 0), new XYZ(1, 0, 2), new XYZ(0, 0, 2) }, new[] { 0, 1, 2, 0, 2, 3 });
            var rpc = new FamilySymbol(document, "RPC Figure", BuiltInCategory.OST_SpecialityEquipment, figure);
            new FamilyInstance(document, rpc, Transform.CreateTranslation(new XYZ(0, 10, 0))) { Name = "RPC Figure" };
            var table = new FamilySymbol(document, "Table", BuiltInCategory.OST_GenericModel, Box(1, ElementId.InvalidElementId));
            new FamilyInstance(document, table, Transform.CreateTranslation(new XYZ(5, -5, 0))) { Name = "Table" };

            new UIDocument(document).ActiveView = new View3D(document) { DisplayStyle = DisplayStyle.Realistic };
            return document;
        }

        // a cube of this size about the origin, in one material
        public static Solid Box(double size, ElementId materialId)
        {
            double h = size / 2;
            XYZ[] corners = { new XYZ(-h, -h, -h), new XYZ(h, -h, -h), new XYZ(h, h, -h), new XYZ(-h, h, -h) };
            var loop = new CurveLoop();
            for (int i = 0; i < corners.Length; i++)
                loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % corners.Length]));
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, size, new SolidOptions(materialId, ElementId.InvalidElementId));
        }

        // joins the pipe's start (0) or end (1) to a new connector of the fitting
        static void Connect(MEPCurve pipe, int end, FamilyInstance fitting)
        {
            Connector pipeEnd = pipe.ConnectorManager.Connectors.ElementAt(end);
            pipeEnd.ConnectTo(fitting.MEPModel.ConnectorManager.AddConnector(pipeEnd.Origin));
        }
    }
}
