/*
 * Builds replacement cylinder meshes for the pipes and conduits of a Revit document, caches them,
 * and hands them out during a walk over the document's elements. Settings come from an ini file
 * beside the assembly and are written back after clamping. OnChangeDocument fills a two-level
 * cache keyed by document path and element id, once per path. OnElementBegin and OnElementEnd
 * bracket each element, so IsCurElementRemodeled and GetCurElementModel answer for the element
 * that is open. HideOther works on its own: inside its own transaction it tries to hide every
 * non-pipe instance in a 3D view. When resampling is disabled, the document and element hooks
 * return early and nothing is cached or served.
 */
using GarveVo.Helpers;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Visual;
using System.Collections.Generic;
using System.Reflection;
using System;
using Autodesk.Revit.DB.Electrical;
using System.Diagnostics;
using RvtExportFormat;
using System.Windows.Forms;

namespace GarveVo
{
    class CPipeRemodel
    {
        /// <summary>
        /// The outer key is Document.PathName and the inner key an element id. An entry for a path
        /// is created once, and later OnChangeDocument calls with the same path reuse the stored
        /// meshes as they are.
        /// </summary>
        Dictionary<string, Dictionary<ElementId, DataModel>> m_mapDoc_IDModel = new Dictionary<string, Dictionary<ElementId, DataModel>>();
        private int m_nSampleCount = 16; // default cell count of pipe/conduit
        /// <summary>
        /// Set by OnChangeDocument, and only while resampling is enabled; the query methods use its
        /// PathName to find the cache.
        /// </summary>
        private Document m_CurDoc;
        /// <summary>
        /// Holds the element between OnElementBegin and OnElementEnd and is null outside that
        /// bracket.
        /// </summary>
        private ElementId m_CurElementId;

        IniFile  m_Ini;

        /// <summary>
        /// Taken from the NeedResample ini value in the constructor and never changed afterwards.
        /// </summary>
        bool m_bIsEnabled;

        public bool IsEnabled()
        {
            return m_bIsEnabled;
        }
        private string GetAssemblyFilePathName()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().Location;
        }
        private string GetAssemblyPathName()
        {
            var path = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
            path = path.Substring(8, path.Length - 8);
            var dirs = path.Split('/');
            string site = "";
            if (dirs.Length > 1)
            {
                for (int i = 0; i < dirs.Length - 1; i++)
                {
                    site = site + dirs[i] + "/";
                }
            }
            return site;
        }
        public CPipeRemodel()
        {
            // The settings file sits next to the assembly and takes its full name plus ".ini", for
            // example "GarveVo.dll.ini".
            var iniFileName = GetAssemblyFilePathName()+".ini";

            m_Ini = new IniFile(iniFileName);

            // read count of subdevision
            if (!Int32.TryParse(m_Ini.ReadValue("ModelParam", "CircleSampleCount"), out m_nSampleCount))
            {
                m_nSampleCount = 16;   // default 
            }
            else 
            {
                // A parsed value is clamped to 3..128, so 2 becomes 3 and 200 becomes 128. A
                // missing or non-numeric value takes 16 instead, because ReadValue returns an
                // empty string for a missing key and TryParse fails on it.
                if (m_nSampleCount < 3)
                {
                    m_nSampleCount = 3;
                }
                if (m_nSampleCount > 128)
                {
                    m_nSampleCount = 128;
                }
            }
            // read if subdevided is enabled
            var strEnabled = m_Ini.ReadValue("ModelParam", "NeedResample");
            Int32 Enabled = 0;

            // A missing or non-numeric NeedResample enables resampling. Any parsed integer enables
            // it too, except one that parses to 0.
            if (!Int32.TryParse(strEnabled, out Enabled))
            {
                Enabled = 1;   // default 
            }

            m_bIsEnabled = Enabled != 0;
            //--------------------------- check end -------------------------
            // write parameter to ini.
            //----------------------------
            m_Ini.WriteValue("ModelParam", "CircleSampleCount", m_nSampleCount.ToString());
            m_Ini.WriteValue("ModelParam", "NeedResample", m_bIsEnabled?"1": "0");


        }

        /// <summary>
        /// Returns true whenever it completes. An exception from the collectors or from starting
        /// the transaction propagates instead.
        /// </summary>
        public bool HideOther(Document Doc, View3D view)
        {
            
            using (Transaction trans = new Transaction(Doc, "HideOhters"))
            {
                trans.Start();

                FilteredElementCollector filterAllUnits = new FilteredElementCollector(Doc).WhereElementIsNotElementType();
                FilteredElementCollector filterPipes = new FilteredElementCollector(Doc);


                ICollection<ElementId> idAllUnits = filterAllUnits.ToElementIds();
                ICollection<ElementId> idAllPipes = filterPipes.OfClass(typeof(Pipe)).ToElementIds();
                // Excluding is applied to the element-instance collector, so element types are
                // never hidden; it refuses an empty set, so with no pipes every element is hidden.
                ICollection<ElementId> idToHide = idAllPipes.Count > 0 ? filterAllUnits.Excluding(idAllPipes).ToElementIds() : idAllUnits;  // not pipe

                // Diagnostic only: writes each pipe id that also appears among the instance ids to
                // an attached debugger's output. It changes nothing in the view.
                foreach (var idPipe in idAllPipes)
                {
                    
                    if (idAllUnits.Contains(idPipe))
                    {
                        Debugger.Log(0, "", "OMGDBG - Contains ID = " + idPipe.ToString() + "\r\n");
                    }
                }

               
                {

                    // hide element
                    ICollection<ElementId> idLst = new List<ElementId>();
                    // Elements are hidden one at a time so that an element Revit refuses to hide
                    // throws only for itself and is skipped, while the rest are still hidden. A
                    // single batch call would fail as a whole.
                    foreach (var id in idToHide)
                    {
                        idLst.Clear();
                        idLst.Add(id);
                        try
                        {
                            view.HideElements(idLst);
                        }
                        catch (Exception )
                        {
                            continue;
                        }

                    }
                    trans.Commit();
                    return true;
                }
                

               
                
            }

            
        }

        /// <summary>
        /// Produces an open cylinder from BeginPoint to EndPoint with radius diameter/2: side wall
        /// only, with no end-cap triangles. It is stored as two rings of n = m_nSampleCount
        /// vertices, the begin ring at indices 0..n-1 and the end ring at n..2n-1. With the default
        /// 16 that is 32 vertices (96 doubles), 32 normals and 32 triangles (96 indices). When
        /// disabled it returns the freshly constructed DataModel without filling any buffer.
        /// </summary>
        private DataModel BuildPipeModel(XYZ BeginPoint, XYZ EndPoint, double diameter)
        {
         
            DataModel model = new DataModel();

            if (!this.IsEnabled())
            {
                return model;
            }
             model.nVertexCount = m_nSampleCount * 2;
            model.VertexBuffer = new double[model.nVertexCount*3];


            model.nNormalCount = model.nVertexCount;

            model.NormalBuffer = new float[model.nVertexCount*3];

            // build pipe model

            var Dir = EndPoint - BeginPoint;     // move vector
            var DirUnit = Dir.Normalize();
            var axis = Math.Abs(DirUnit.DotProduct(XYZ.BasisX)) < Math.Abs(DirUnit.DotProduct(XYZ.BasisY))  // 计算一个不与给定向量平行的法线
                    ? XYZ.BasisX : XYZ.BasisY;

            XYZ circleDir = DirUnit.CrossProduct(axis).Normalize();  // 一个切向量，以此开始构造圆柱体的轮廓

            // Example: for a pipe along +X, the dot product is 1 with X and 0 with Y, so Y is
            // chosen. X×Y gives +Z, and the first ring point sits one radius above BeginPoint.
            XYZ  initialCircleOrg = BeginPoint + circleDir * diameter / 2;

            // Example: 16 samples give 2π/16, that is 22.5°, between neighbouring vertices.
            double angleBetweenVertex = Math.PI * 2.0f / m_nSampleCount;

            // Offset in the vertex and normal arrays where the end ring starts: n vertices × 3
            // components, which is 48 for 16 samples.
            var indexEnd = m_nSampleCount * 3;

            for (int i = 0; i < m_nSampleCount; i++)
            {
                // Vertex i rotates the first ring point about the pipe axis through BeginPoint by
                // i steps. Its end point is that point shifted by the whole pipe vector, which
                // keeps the two rings aligned.
                var transform = Transform.CreateRotationAtPoint(DirUnit,  i*angleBetweenVertex, BeginPoint);

                var pointBegin = transform.OfPoint(initialCircleOrg);
              
                var pointEnd = pointBegin + Dir;
                
                model.VertexBuffer[i*3] = pointBegin.X;
                model.VertexBuffer[i * 3+1] = pointBegin.Y;
                model.VertexBuffer[i * 3+2] = pointBegin.Z;

                model.VertexBuffer[indexEnd + i*3] = pointEnd.X;
                model.VertexBuffer[indexEnd + i * 3 + 1] = pointEnd.Y;
                model.VertexBuffer[indexEnd + i * 3 + 2] = pointEnd.Z;

                // The normal is the rotated radial direction, of unit length because circleDir is
                // normalized. The begin and end vertex share it, so shading is smooth around the
                // wall.
                var normal = transform.OfVector(circleDir);

                model.NormalBuffer[i * 3] = (float)normal.X;
                model.NormalBuffer[i * 3 + 1] = (float)normal.Y;
                model.NormalBuffer[i * 3 + 2] = (float)normal.Z;

                model.NormalBuffer[indexEnd + i * 3] = (float)normal.X;
                model.NormalBuffer[indexEnd + i * 3 + 1] = (float)normal.Y;
                model.NormalBuffer[indexEnd + i * 3 + 2] = (float)normal.Z;

            }

            model.nFaceCount = m_nSampleCount *2;
            model.FaceBuffer = new int[model.nFaceCount*3];

            int nHalfVertex = m_nSampleCount;

            // Segment i, between ring positions i and i+1, writes two triangles starting at index
            // 6*i: (i, n+i, n+i+1) and (i, n+i+1, i+1).
            for (int i = 0; i < m_nSampleCount; i++)                      
            {
                if (m_nSampleCount-1 != i)
                {
                    model.FaceBuffer[i * 2 * 3 + 0] = i;      // A
                    model.FaceBuffer[i * 2 * 3 + 1] = nHalfVertex + i;      // B 
                    model.FaceBuffer[i * 2 * 3 + 2] = nHalfVertex + i + 1;  // B + 1

                    model.FaceBuffer[i * 2 * 3 + 3] = i;        // A
                    model.FaceBuffer[i * 2 * 3 + 4] = nHalfVertex + i + 1;  // B + 1
                    model.FaceBuffer[i * 2 * 3 + 5] = i + 1;      // A + 1
                }
                else
                {
                    
                    // The last segment wraps back to ring position 0. With 16 samples, i = 15
                    // gives (15, 31, 16) and (15, 16, 0).
                    model.FaceBuffer[i * 2 * 3 + 0] = i;      // A
                    model.FaceBuffer[i * 2 * 3 + 1] = nHalfVertex + i;      // B 
                    model.FaceBuffer[i * 2 * 3 + 2] = nHalfVertex;  // B + 1

                    model.FaceBuffer[i * 2 * 3 + 3] = i;        // A
                    model.FaceBuffer[i * 2 * 3 + 4] = nHalfVertex;  // B + 1
                    model.FaceBuffer[i * 2 * 3 + 5] = 0;      // A + 1
                }

               
            }
            
            return model;
        }
        /// <summary>
        /// Meshes every Pipe and Conduit in Doc the first time its PathName is seen, and returns
        /// true on every completed call. Each element needs a curve location and its diameter
        /// parameter; otherwise the cast or the parameter lookup throws and nothing is stored for
        /// that document.
        /// </summary>
        public bool OnChangeDocument(Document Doc)
        {
            if (!IsEnabled())
            {
                return true;
            }
            m_CurDoc = Doc;
            if (!m_mapDoc_IDModel.ContainsKey(m_CurDoc.PathName))
            {
                Dictionary<ElementId, DataModel> mapID2Model = new Dictionary<ElementId, DataModel>();
                // pipes
                var vElementPipes = new List<Element>();
                {
                    FilteredElementCollector collectorPipes = new FilteredElementCollector(Doc);
                    vElementPipes.AddRange(collectorPipes.OfClass(typeof(Pipe)).ToElements());
                    foreach (var elementPipe in vElementPipes)
                    {
                        // get position 

                        Pipe pipe = elementPipe as Pipe;

                        // Only the two endpoints of the location curve are used, so any location
                        // is meshed as a straight segment between them.
                        var line = (elementPipe.Location as LocationCurve).Curve;

                        var pipePS = line.GetEndPoint(0);
                        var pipePE = line.GetEndPoint(1);
                        
                        var pipe_diameter = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble();

                        DataModel model = BuildPipeModel(pipePS, pipePE, pipe_diameter);
                        mapID2Model.Add(pipe.Id, model);
                        
                    }


                    // conduits

                    var vElementConduits = new List<Element>();
                    FilteredElementCollector collectorConduits = new FilteredElementCollector(Doc);
                    vElementConduits.AddRange(collectorConduits.OfClass(typeof(Conduit)).ToElements());
                    foreach (var elementConduit in vElementConduits)
                    {
                        // get position 

                        Conduit conduit = elementConduit as Conduit;

                        var line = (elementConduit.Location as LocationCurve).Curve;

                        var pipePS = line.GetEndPoint(0);
                        var pipePE = line.GetEndPoint(1);

                        var pipe_diameter = conduit.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM).AsDouble();

                        DataModel model = BuildPipeModel(pipePS, pipePE, pipe_diameter);
                        mapID2Model.Add(conduit.Id, model);

                    }
                    // The entry is added only after all pipes and conduits are meshed, so a
                    // failure part-way leaves no partial entry for this path.
                    m_mapDoc_IDModel.Add(Doc.PathName, mapID2Model);

                }
            }
            return true;
        }
        /// <summary>
        /// Sets the element that IsCurElementRemodeled and GetCurElementModel answer for.
        /// OnChangeDocument must have run first so that m_CurDoc names the cache to search.
        /// </summary>
        public bool OnElementBegin(ElementId elementId)
        {
            if (!IsEnabled())
            {
                return true;
            }
            m_CurElementId = elementId;
            return true;
        }

        /// <summary>
        /// Clears the current element, so queries between elements return false or null. The
        /// elementId argument is not compared with the element that was opened.
        /// </summary>
        public bool OnElementEnd(ElementId elementId)
        {

            if (!IsEnabled())
            {
                return true;
            }
           
            m_CurElementId = null;
            return true;
        }

        /// <summary>
        /// True only when resampling is enabled, an element is open, and the current document's
        /// cache holds a mesh for that element.
        /// </summary>
        public bool IsCurElementRemodeled()
        {
            if (!IsEnabled())
            {
                return false;
            }
            if (null != m_CurElementId && m_mapDoc_IDModel.ContainsKey(m_CurDoc.PathName))
            {
                Dictionary<ElementId, DataModel> mapID2Model = m_mapDoc_IDModel[m_CurDoc.PathName];
                if (mapID2Model.ContainsKey(m_CurElementId))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns the cached mesh for the open element. It returns null when no element is open,
        /// resampling is disabled, the document has no cache, or the element is not one of the
        /// cached pipes or conduits.
        /// </summary>
        public DataModel GetCurElementModel()
        {
            if (null != m_CurElementId)
            {

                if (!IsEnabled() || !m_mapDoc_IDModel.ContainsKey(m_CurDoc.PathName))
                {
                    return null;
                }
                Dictionary<ElementId, DataModel> mapID2Model = m_mapDoc_IDModel[m_CurDoc.PathName];
                
                if (mapID2Model.ContainsKey(m_CurElementId))
                {
                    return mapID2Model[m_CurElementId];
                }
            }
            return null;
        }

    }
}
