/*
 * Writes the export as tab-separated text records. The base point records set before Begin are
 * held and written at the head of the file. Begin opens the file and shows a cancel window, the
 * context's callbacks then append element, instance, material, face, mesh, link and topology
 * records, and End writes "End" and closes both the file and the window. Element indices come from
 * one counter: SetElementProperty reports its value and the next BeginElement writes it and then
 * increments it. The cancel button only sets a flag, which the caller reads through IsCanceled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace RvtExportFormat
{
    /// <summary>
    /// Writes the export file: UTF-8 text, one record a line, the record's name then its fields,
    /// separated by tabs, numbers in the invariant culture. From Begin to End a small window
    /// offers to cancel the export.
    /// </summary>
    public class CExporter
    {
        /// <summary>
        /// The command replaces the document's extension with this one, so the file is written
        /// beside the document.
        /// </summary>
        public const string FileExtension = ".rxf";

        StreamWriter            m_Writer;
        // base point records, kept until Begin writes them at the head of the file
        string                  m_sSurveyPoint, m_sProjBasePoint;
        /// <summary>
        /// The index of the next Element record. It starts at 0 and only BeginElement advances it.
        /// </summary>
        int                     m_nElementCount = 0;
        /// <summary>
        /// The three fields of the next Element record. They are reset to empty strings after each
        /// element, so an element begun without SetElementProperty gets empty fields.
        /// </summary>
        object[]                m_ElementProperty = { "", "", "" };
        /// <summary>
        /// Symbol ids for which an Instance has already been begun in this export.
        /// </summary>
        HashSet<int>            m_WrittenSymbols = new HashSet<int>();
        Form                    m_CancelWindow;
        /// <summary>
        /// Nothing here clears this flag, so once the button is clicked it stays true for the life
        /// of this exporter.
        /// </summary>
        bool                    m_bIsCanceled = false;

        public void SetSurveyPoint( string uniqueId, double eastWest, double northSouth, double elevation, double x, double y, double z )
        {
            // Only takes effect in the file if it is called before Begin, which is where the held
            // record is written.
            m_sSurveyPoint = Record( "SurveyPoint", uniqueId, eastWest, northSouth, elevation, x, y, z );
        }
        public void SetProjBasePoint( double eastWest, double northSouth, double elevation, double angle )
        {
            m_sProjBasePoint = Record( "ProjectBasePoint", eastWest, northSouth, elevation, angle );
        }

        public void Begin( string filePath )
        {
            // An existing file is overwritten, and UTF-8 is written without a byte order mark.
            m_Writer = new StreamWriter( filePath, false, new UTF8Encoding( false ) );
            foreach( string head in new[] { m_sSurveyPoint, m_sProjBasePoint } )
            {
                // A base point whose setter was never called writes no line.
                if( head != null )
                    m_Writer.WriteLine( head );
            }

            Button cancel = new Button { Text = "Cancel", Dock = DockStyle.Fill };
            cancel.Click += ( sender, e ) => m_bIsCanceled = true;
            m_CancelWindow = new Form { Text = "Exporting pipes", Width = 260, Height = 90, FormBorderStyle = FormBorderStyle.FixedToolWindow };
            m_CancelWindow.Controls.Add( cancel );
            // Show rather than ShowDialog, so Begin returns and the export continues while the
            // window is open.
            m_CancelWindow.Show();
        }
        public bool IsCanceled()
        {
            return m_bIsCanceled;
        }
        public void End()
        {
            // Needs Begin to have run, since the writer and the window are created there.
            Write( "End" );
            m_Writer.Close();
            m_CancelWindow.Close();
        }

        public ExportAction BeginLink( DataTransform transform )
        {
            // Every value of the transform follows the record name: the three basis vectors, then
            // the origin.
            Write( "Link", transform.m.Cast<object>().ToArray() );
            return ExportAction.Proceed;
        }
        public void EndLink()
        {
            Write( "EndLink" );
        }

        /// <summary>
        /// Hands over the type, type name and visibility of the element that BeginElement writes
        /// next, and answers the index under which it is written.
        /// </summary>
        public int SetElementProperty( string sType, string sTypeName, string sVisibility )
        {
            m_ElementProperty = new object[] { sType, sTypeName, sVisibility };
            // Answers the counter without advancing it. After two elements it answers 2, and the
            // next BeginElement writes "Element", 2 and these three fields.
            return m_nElementCount;
        }
        public void BeginElement()
        {
            Write( "Element", new object[] { m_nElementCount++ }.Concat( m_ElementProperty ).ToArray() );
            m_ElementProperty = new object[] { "", "", "" };
        }
        public void EndElement()
        {
            Write( "EndElement" );
        }

        // Skip for a symbol already written in this export: its meshes are not written again
        public ExportAction BeginInstance( int nSymbolId, DataTransform transform )
        {
            Write( "Instance", new object[] { nSymbolId }.Concat( transform.m.Cast<object>() ).ToArray() );
            // The Instance record is written for every placement. With two elbows of one symbol,
            // the first answers Proceed and the second answers Skip, since the set already holds
            // the id.
            return m_WrittenSymbols.Add( nSymbolId ) ? ExportAction.Proceed : ExportAction.Skip;
        }
        public void EndInstance()
        {
            Write( "EndInstance" );
        }

        // a null material only names a material written before
        public void Material( string sId, DataMaterial material )
        {
            if( material == null )
            {
                Write( "MaterialRef", sId );
                return;
            }
            // Null textures are written as a count of 0, with no Texture records after it.
            DataTexture[] textures = material.Textures ?? new DataTexture[0];
            // Each Vector adds three fields, empty when the vector is null, and alphaBlend is
            // written as 1 or 0; Texture records follow, as many as the count.
            Write( "Material", sId, Vector( material.Color ), Vector( material.Ambient ), Vector( material.Specular ), Vector( material.Emissive ),
                   material.Shininess, material.alpha, material.alphaBlend ? 1 : 0, textures.Length );
            foreach( DataTexture texture in textures )
            {
                Write( "Texture", texture.TextureType, texture.TextureFilePath, texture.UScale, texture.VScale, texture.UOffset, texture.VOffset, texture.maskAlpha );
            }
        }

        public ExportAction BeginFace()
        {
            Write( "Face" );
            return ExportAction.Proceed;
        }
        public void EndFace()
        {
            Write( "EndFace" );
        }
        public void Light()
        {
            Write( "Light" );
        }

        public void Polymesh( DataModel model )
        {
            Write( "Mesh", model.nVertexCount, model.nNormalCount, model.nUVCount, model.nFaceCount, model.NormalType );
            // The counts limit each buffer, because buffers can be longer than the data they hold.
            Write( "Vertices", Take( model.VertexBuffer, 3 * model.nVertexCount ) );
            Write( "Normals", Take( model.NormalBuffer, 3 * model.nNormalCount ) );
            Write( "UVs", Take( model.UVBuffer, 2 * model.nUVCount ) );
            Write( "Faces", Take( model.FaceBuffer, 3 * model.nFaceCount ) );
        }

        public void SetPipeTopology( List<Pipe_NodeConn> topology )
        {
            foreach( Pipe_NodeConn pipe in topology )
            {
                Write( "Topology", pipe.nPipeIndex, pipe.nStartNodeIndex, pipe.nEndNodeIndex, Vector( pipe.StartPos ), Vector( pipe.EndPos ),
                       pipe.sPipeType, pipe.sPipeTypeName );
            }
        }

        #region // record writing
        void Write( string sName, params object[] fields )
        {
            m_Writer.WriteLine( Record( sName, fields ) );
        }
        static string Record( string sName, params object[] fields )
        {
            return Fields( new object[] { sName }.Concat( fields ).ToArray() );
        }
        static string Fields( params object[] fields )
        {
            // The invariant culture keeps "." as the decimal point whatever the machine's locale.
            // A null field is written as an empty string.
            return string.Join( "\t", fields.Select( f => Convert.ToString( f, CultureInfo.InvariantCulture ) ) );
        }
        // a vector as three fields, empty when it is not set
        static string Vector( DataVector v )
        {
            // Two tabs, once joined with the fields around them, make three empty fields, so every
            // record keeps the same column count.
            return v == null ? "\t\t" : Fields( v.x, v.y, v.z );
        }
        // only the first count values of a reused buffer
        static object[] Take( IList buffer, int count )
        {
            object[] values = new object[count];
            // Requires the buffer to hold at least count values.
            for( int i = 0; i < count; i++ )
                values[i] = buffer[i];
            return values;
        }
        #endregion
    }
}
