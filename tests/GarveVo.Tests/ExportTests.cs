/*
 * Tests the add-in end to end on the example document. The constructor gives each test a fresh
 * temp folder and document and deletes the ini file beside the add-in assembly, and Dispose cleans
 * up the same way, so settings written by one test do not reach the next. Each test runs a command
 * through Program.Run, or hands a CExportContext to CustomExporter directly, then reads the
 * tab-separated export back as rows of fields whose first field is the record kind. CHookedContext
 * wraps the context's element callbacks so a test can act in the middle of an export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using GarveVo;
using GarveVo.Example;
using Microsoft.Win32;
using RvtExportFormat;
using Xunit;

// The jobs run as the add-in runs them: the example's document on the Revit stand-in, the
// commands of GarveVo.addin or CustomExporter with CExportContext, then the export file read back.
// Element indices of the example: elbow A 0, elbow B 1, pipe 1 2, pipe 2 3, conduit 4, light 5, RPC 6.
public class ExportTests : IDisposable
{
    /// <summary>
    /// Static because every test reads and writes the same ini file next to the add-in assembly;
    /// the add-in's CircleSampleCount and NeedResample settings live in it.
    /// </summary>
    static readonly string s_sIniPath = typeof(CExportContext).Assembly.Location + ".ini";
    /// <summary>
    /// A Guid-named folder per test instance, so the document, export and ini written by one test
    /// never collide with another's.
    /// </summary>
    readonly string m_sFolder = Path.Combine(Path.GetTempPath(), "GarveVoTests-" + Guid.NewGuid());
    readonly Document m_Document;

    public ExportTests()
    {
        Directory.CreateDirectory(m_sFolder);
        // Without the ini the add-in falls back to its defaults, for example 16 circle samples.
        File.Delete(s_sIniPath);
        // Runs before every test; the missing-texture test later overwrites the library path in
        // the registry itself.
        Program.RegisterTextureLibrary();
        m_Document = Program.BuildDocument(Path.Combine(m_sFolder, "Model.rvt"));
    }

    public void Dispose()
    {
        File.Delete(s_sIniPath);
        Directory.Delete(m_sFolder, true);
    }

    /// <summary>
    /// The export is expected next to the document under the same base name, Model, with the
    /// exporter's extension.
    /// </summary>
    string ExportPath => Path.Combine(m_sFolder, "Model" + CExporter.FileExtension);

    List<string[]> ExportWithCommand()
    {
        Assert.Equal(Result.Succeeded, Program.Run("Export pipes", new UIDocument(m_Document), out string message));
        return Read();
    }

    List<string[]> ExportWith(CExportContext context, bool includeFaces = false)
    {
        // IncludeGeometricObjects decides whether Face records are written; the cast requires the
        // active view to be a 3D view.
        new CustomExporter(m_Document, context) { IncludeGeometricObjects = includeFaces }.Export((View3D)m_Document.ActiveView);
        return Read();
    }

    /// <summary>
    /// File.ReadAllLines throws if the export was never written, which makes a test fail rather
    /// than pass on empty records.
    /// </summary>
    List<string[]> Read() => File.ReadAllLines(ExportPath).Select(l => l.Split('\t')).ToList();

    // the records of the element written under this index, from its Element record to its end
    static List<string[]> ElementRecords(List<string[]> records, int index)
    {
        // The slice keeps the Element record at position 0 and stops before EndElement, so
        // position 1 is the first record inside the element.
        int start = records.FindIndex(r => r[0] == "Element" && r[1] == index.ToString());
        return records.Skip(start).TakeWhile(r => r[0] != "EndElement").ToList();
    }

    static int Count(IEnumerable<string[]> records, string name) => records.Count(r => r[0] == name);

    // a node element in a material with this appearance asset
    ElementId AddNodeWithAppearance(Asset appearance)
    {
        // The material and its appearance asset element are both named after the asset's schema;
        // callers find its record as "Model_" plus the returned id.
        ElementId materialId = Material.Create(m_Document, appearance.Name);
        ((Material)m_Document.GetElement(materialId)).AppearanceAssetId = AppearanceAssetElement.Create(m_Document, appearance.Name, appearance).Id;
        var symbol = new FamilySymbol(m_Document, appearance.Name, BuiltInCategory.OST_PlumbingFixtures, Program.Box(1, materialId));
        new FamilyInstance(m_Document, symbol, Transform.Identity);
        return materialId;
    }

    [Fact]
    public void ExportPipes_WritesPipesConduitAndNodesOnly()
    {
        List<string[]> records = ExportWithCommand();

        // 2 elbows, 2 pipes, the conduit, the light and the RPC figure; not the generic model
        Assert.Equal(Enumerable.Range(0, 7).Select(i => i.ToString()), records.Where(r => r[0] == "Element").Select(r => r[1]));
        Assert.Equal(7, Count(records, "EndElement"));
        // Pipe 1 is element 2, and its Element record carries the system name and abbreviation
        // after the index.
        Assert.Equal(new[] { "Element", "2", "Domestic Cold Water", "DCW", "True" }, records.First(r => r[0] == "Element" && r[1] == "2"));
        Assert.Equal("End", records.Last()[0]);
    }

    [Theory]
    [InlineData("24", 24)]
    [InlineData("200", 128)]
    [InlineData("1", 3)]
    [InlineData(null, 16)]
    public void PipeRemodel_CylinderHasClampedCircleSampleCount(string setting, int samples)
    {
        // A null setting leaves no ini, so the default of 16 applies; 24 is kept, 200 is clamped
        // down to 128 and 1 is raised to 3.
        if (setting != null)
            new IniFile(s_sIniPath).WriteValue("ModelParam", "CircleSampleCount", setting);
        List<string[]> records = ExportWithCommand();

        foreach (int pipe in new[] { 2, 3, 4 })
        {
            string[] mesh = ElementRecords(records, pipe).Single(r => r[0] == "Mesh");
            // Elements 2, 3 and 4 are the two pipes and the conduit, each remodelled as one
            // cylinder mesh; with 24 samples the first four counts read 48, 48, 0, 48.
            Assert.Equal(new[] { 2 * samples, 2 * samples, 0, 2 * samples }, mesh.Skip(1).Take(4).Select(int.Parse));
        }
        // The clamped value is written back to the ini, and NeedResample is recorded as 1 when it
        // was not set.
        Assert.Equal(samples.ToString(), new IniFile(s_sIniPath).ReadValue("ModelParam", "CircleSampleCount"));
        Assert.Equal("1", new IniFile(s_sIniPath).ReadValue("ModelParam", "NeedResample"));
    }

    [Fact]
    public void PipeRemodel_NeedResampleOffWritesTheHostMeshes()
    {
        // With NeedResample set to 0, the pipe keeps the host's geometry instead of being
        // resampled.
        new IniFile(s_sIniPath).WriteValue("ModelParam", "NeedResample", "0");
        List<string[]> records = ExportWithCommand();

        // the host's octagonal prism: two caps and eight sides
        Assert.Equal(10, Count(ElementRecords(records, 2), "Mesh"));
        Assert.Equal("0", new IniFile(s_sIniPath).ReadValue("ModelParam", "NeedResample"));
    }

    [Fact]
    public void Instances_ARepeatedSymbolIsWrittenWithItsTransformAndNoMeshes()
    {
        List<string[]> records = ExportWithCommand();

        List<string[]> first = ElementRecords(records, 0), second = ElementRecords(records, 1);
        // Elbow A writes its symbol's six meshes; elbow B shares the symbol, so it writes none and
        // only references it.
        Assert.Equal(6, Count(first, "Mesh"));
        Assert.Equal(0, Count(second, "Mesh"));
        Assert.Equal(first[1][1], second[1][1]);
        // The last three fields of the instance record, from index 11, read 10, 10, 0 for elbow B.
        Assert.Equal(new[] { "10", "10", "0" }, second[1].Skip(11));
    }

    [Fact]
    public void Materials_WrittenOnceWithTheAssetColourAndTextureInARealisticView()
    {
        List<string[]> records = ExportWithCommand();

        List<string[]> materials = records.Where(r => r[0] == "Material").ToList();
        // Equal to its own distinct sequence only if no material key repeats.
        Assert.Equal(materials.Select(m => m[1]).Distinct(), materials.Select(m => m[1]));
        string[] steel = materials.Single(m => m[1] == "Model_3");
        Assert.Equal(new[] { "0.2", "0.4", "0.6" }, steel.Skip(2).Take(3));
        Assert.Equal("0.5", steel[14]);
        // The Texture record follows directly after the material that uses it.
        string[] texture = records[records.IndexOf(steel) + 1];
        Assert.Equal("Texture", texture[0]);
        Assert.Equal("1", texture[1]);
        Assert.True(File.Exists(texture[2]));
        Assert.Equal("2", texture[3]);
        // a material without an element is keyed by its colour
        Assert.Contains(materials, m => m[1] == "M_127_127_127_0_0_50");
    }

    [Fact]
    public void Materials_AShadedViewTakesTheNodeColourAndNoTexture()
    {
        m_Document.ActiveView.DisplayStyle = DisplayStyle.Shading;
        List<string[]> records = ExportWithCommand();

        string[] steel = records.Single(r => r[0] == "Material" && r[1] == "Model_3");
        // Shaded colours are parsed back from text, so they are compared within 1e-9; 200, 100 and
        // 50 become 200/255, 100/255 and 50/255.
        Assert.Equal(new[] { 200 / 255.0, 100 / 255.0, 50 / 255.0 }, steel.Skip(2).Take(3).Select(double.Parse).ToArray(), new ToleranceComparer());
        Assert.Equal("0", steel.Last());
    }

    [Fact]
    public void Materials_ATextureMissingFromTheLibraryGivesNoTexture()
    {
        // Writes to HKLM, so this test needs rights to create that key; it points the library at
        // the empty test folder, where the texture file cannot be found.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node\Autodesk\ADSKAdvancedTextureLibrary\1"))
            key.SetValue("LibraryPaths", m_sFolder);
        List<string[]> records = ExportWithCommand();

        Assert.Equal("0", records.Single(r => r[0] == "Material" && r[1] == "Model_3").Last());
        Assert.Equal(0, Count(records, "Texture"));
    }

    [Fact]
    public void Materials_AssetTransparencyAndThePlasticVinylSchema()
    {
        ElementId glass = AddNodeWithAppearance(new Asset("GenericSchema", new AssetPropertyDoubleArray4d("generic_diffuse", 0.9, 0.9, 1, 1),
                                                          new AssetPropertyDouble("generic_transparency", 0.25)));
        ElementId vinyl = AddNodeWithAppearance(new Asset("PlasticVinylSchema", new AssetPropertyDoubleArray4d("plasticvinyl_color", 0.1, 0.2, 0.3, 1),
                                                          new AssetPropertyInteger("plasticvinyl_type", 1)));
        List<string[]> records = ExportWithCommand();

        string[] glassRecord = records.Single(r => r[0] == "Material" && r[1] == "Model_" + glass.IntegerValue);
        // A generic_transparency of 0.25 is written as 1 - 0.25 = 0.75.
        Assert.Equal(new[] { "0.75", "1" }, glassRecord.Skip(15).Take(2));
        string[] vinylRecord = records.Single(r => r[0] == "Material" && r[1] == "Model_" + vinyl.IntegerValue);
        // For the PlasticVinylSchema the colour comes from plasticvinyl_color rather than
        // generic_diffuse.
        Assert.Equal(new[] { "0.1", "0.2", "0.3" }, vinylRecord.Skip(2).Take(3));
        Assert.Equal("0.4825", vinylRecord[15]);
    }

    [Fact]
    public void BasePoints_HeadTheFileAndShiftTheTopology()
    {
        List<string[]> records = ExportWithCommand();

        Assert.Equal(new[] { "1000", "2000", "30", "1", "2", "3" }, records[0].Skip(2));
        Assert.Equal(new[] { "ProjectBasePoint", "10", "20", "0", "0.5" }, records[1]);
        // The topology coordinates carry the same 1000, 2000, 30 as the first record: the pipe's
        // ends appear as 1000,2000,30 and 1010,2000,30.
        Assert.Equal(new[] { "1000", "2000", "30", "1010", "2000", "30" }, records.First(r => r[0] == "Topology").Skip(4).Take(6));
    }

    [Fact]
    public void Topology_NamesTheNodesThatEachPipeMeets()
    {
        List<string[]> records = ExportWithCommand();

        // the conduit meets no node; pipe 1's start meets none
        var topology = records.Where(r => r[0] == "Topology").Select(r => string.Join(" ", r.Skip(1).Take(3)));
        // Fields 1 to 3 are the pipe's index and the nodes at its two ends, with -1 for no node:
        // pipe 1 runs from nothing to elbow A, pipe 2 from elbow A to elbow B.
        Assert.Equal(new[] { "2 -1 0", "3 0 1" }, topology);
        Assert.Equal(new[] { "Domestic Cold Water", "DCW" }, records.First(r => r[0] == "Topology").Skip(10));
    }

    [Fact]
    public void FacesLightsAndRpc_AreWrittenAsTheHostReportsThem()
    {
        List<string[]> records = ExportWith(new CExportContext(m_Document, ExportPath, 8), includeFaces: true);

        // the faces of two elbows and a light (6 each), two pipes and a conduit (10 each)
        Assert.Equal(48, Count(records, "Face"));
        Assert.Equal(48, Count(records, "EndFace"));
        Assert.Equal(1, Count(ElementRecords(records, 5), "Light"));
        List<string[]> rpc = ElementRecords(records, 6);
        Assert.Equal(new[] { "Material", "rpc", "0.6" }, rpc[2].Take(3));
        Assert.Equal(new[] { "Mesh", "4", "0", "0", "2" }, rpc[3].Take(5));
    }

    // CExportContext with a hook after its OnElementBegin and OnElementEnd, as a caller of its
    // public calls would hand it to CustomExporter
    class CHookedContext : CExportContext, IExportContext
    {
        /// <summary>
        /// No-op hooks by default, so a test sets only the hook it needs.
        /// </summary>
        public Action<CHookedContext, ElementId> AfterBegin = (c, id) => { }, AfterEnd = (c, id) => { };
        public CHookedContext(Document document, string path) : base(document, path, 8) { }

        /// <summary>
        /// Re-implementing the interface makes CustomExporter, which calls through IExportContext,
        /// reach these methods; the hook runs only for elements the base context lets proceed.
        /// </summary>
        RenderNodeAction IExportContext.OnElementBegin(ElementId elementId)
        {
            RenderNodeAction action = OnElementBegin(elementId);
            if (action == RenderNodeAction.Proceed)
                AfterBegin(this, elementId);
            return action;
        }
        void IExportContext.OnElementEnd(ElementId elementId)
        {
            // The base's element end runs first, so the hook sees the element already written.
            OnElementEnd(elementId);
            AfterEnd(this, elementId);
        }
    }

    [Fact]
    public void Cancel_StopsAfterTheCurrentElementAndClosesTheFile()
    {
        var context = new CHookedContext(m_Document, ExportPath);
        context.AfterEnd = (c, id) =>
        {
            // Elbow A, element 0, is the first FamilyInstance, so Cancel is clicked after exactly
            // one element; Single also checks that only the progress form is open.
            if (m_Document.GetElement(id) is FamilyInstance)
                Application.OpenForms.Cast<Form>().Single().Controls.OfType<Button>().Single(b => b.Text == "Cancel").PerformClick();
        };
        List<string[]> records = ExportWith(context);

        Assert.Equal(1, Count(records, "Element"));
        Assert.Equal(1, Count(records, "EndElement"));
        Assert.Equal("End", records.Last()[0]);
        // Cancelling closes the progress form as well as the file.
        Assert.Empty(Application.OpenForms);
    }

    [Fact]
    public void CustomGeometry_WritesThePlanarFaceTrianglesOfAnElement()
    {
        var context = new CHookedContext(m_Document, ExportPath);
        context.AfterBegin = (c, id) =>
        {
            IList<XYZ> points = new List<XYZ>(), normals = new List<XYZ>();
            IList<UV> uvs = new List<UV>();
            bool isInstance = false;
            int symbolId = 0;
            Transform transform = null;
            Assert.True(c.GetElementGeoData(ref points, ref normals, ref uvs, ref isInstance, ref symbolId, ref transform));
            // Non-instances keep the host's geometry; only instances get their symbol's geometry
            // from GetElementGeoData re-sent through the Custom calls.
            if (!isInstance)
                return;
            c.CustomOnInstanceBegin(symbolId, transform);
            c.CustomOnPolymesh(points, normals, uvs);
            c.CustomOnInstanceEnd();
        };
        List<string[]> records = ExportWith(context);

        // elbow A: its cube's 12 triangles once, and the host's meshes of that symbol no more
        List<string[]> elbow = ElementRecords(records, 0);
        Assert.Equal(new[] { "Mesh", "36", "12", "12", "12", "1" }, elbow.Single(r => r[0] == "Mesh"));
        // Four records after the Mesh record come the 36 vertex indices, 0 to 35, in order.
        Assert.Equal(Enumerable.Range(0, 36).Select(i => i.ToString()), records[records.IndexOf(elbow.Single(r => r[0] == "Mesh")) + 4].Skip(1));
    }

    [Fact]
    public void HideAllButPipes_HidesEveryOtherElementOfTheView()
    {
        Assert.Equal(Result.Succeeded, Program.Run("Hide all but pipes", new UIDocument(m_Document), out string message));

        var view = m_Document.ActiveView;
        // Elements with no category, and element types, are left out, so only modelled elements
        // are compared.
        var shown = new FilteredElementCollector(m_Document).WhereElementIsNotElementType().Where(e => e.Category != null && !e.IsHidden(view));
        Assert.Equal(new[] { "Pipe 1", "Pipe 2" }, shown.Select(e => e.Name));

        // a view with no pipes at all: everything in it is hidden
        var document = new Document(Path.Combine(m_sFolder, "NoPipes.rvt"));
        var conduit = new Conduit(document, XYZ.Zero, new XYZ(5, 0, 0), 0.1);
        var uiDocument = new UIDocument(document) { ActiveView = new View3D(document) };
        Assert.Equal(Result.Succeeded, Program.Run("Hide all but pipes", uiDocument, out message));
        Assert.True(conduit.IsHidden(uiDocument.ActiveView));
    }

    [Theory]
    [InlineData("Export pipes")]
    [InlineData("Hide all but pipes")]
    public void Commands_RefuseAViewThatIsNot3D(string command)
    {
        var uiDocument = new UIDocument(m_Document) { ActiveView = new ViewPlan(m_Document) };
        Assert.Equal(Result.Failed, Program.Run(command, uiDocument, out string message));
        Assert.Contains("3D view", message);
        // The failure happens before any export, so no file exists.
        Assert.False(File.Exists(ExportPath));
    }

    [Fact]
    public void ExportPipes_RefusesAnUnsavedDocument()
    {
        // An empty path stands for a document never saved, which the export command refuses.
        Assert.Equal(Result.Failed, Program.Run("Export pipes", new UIDocument(Program.BuildDocument("")), out string message));
        Assert.Contains("Save", message);
    }

    [Fact]
    public void IniFile_KeepsLongValuesWhole()
    {
        var ini = new IniFile(Path.Combine(m_sFolder, "long.ini"));
        // A 300-character value with a newline and a 256-character one must both read back
        // unchanged, and a missing key reads as an empty string.
        string value = new string('x', 300) + "\nend";
        string inline = new string('y', 256);
        ini.WriteValue("Section", "Long", value);
        ini.WriteValue("Section", "Inline", inline);
        ini.WriteValue("Section", "Short", "short");

        Assert.Equal(value, ini.ReadValue("Section", "Long"));
        Assert.Equal(inline, ini.ReadValue("Section", "Inline"));
        Assert.Equal("short", ini.ReadValue("Section", "Short"));
        Assert.Equal("", ini.ReadValue("Section", "Missing"));
    }

    class ToleranceComparer : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-9;
        /// <summary>
        /// A constant hash makes every pair reach Equals, since values within the tolerance could
        /// otherwise hash apart and never be compared.
        /// </summary>
        public int GetHashCode(double value) => 0;
    }
}
