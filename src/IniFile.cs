using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;


namespace GarveVo
{
    /// <summary>
    /// Settings store backed by the Win32 profile-string calls; values longer than
    /// GetCfgStringMaxLen are kept in a temp file and the key holds the flag plus that file's path.
    /// </summary>
    public class IniFile
    {
        string sPath;

        [DllImport("kernel32")]
        static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// INIFile Constructor.
        /// </summary>
        public IniFile(string path)
        {
            sPath = path;
        }
        public string GetFileName()
        { 
            return sPath; 
        }
        /// <summary>
        /// Write Data to the INI File
        /// </summary>
        public void WriteValue(string section, string key, string value)
        {
            string storedValue = value;
            // Values over 256 characters go to a temp file, because ReadValue only reads back 256
            // characters and would cut them off.
            if (value.Length > GetCfgStringMaxLen())
            {
                string tmpFile = System.IO.Path.GetTempFileName();

                // Write file using StreamWriter
                using (StreamWriter writer = new StreamWriter(tmpFile, false, Encoding.Default))
                {
                    writer.Write(value);
                }

                // Stored as the flag followed by the temp path, which ReadValue recognises and
                // follows.
                storedValue = GetStringFileFlag() + tmpFile;
            }

            WritePrivateProfileString(section, key, storedValue, this.sPath);

            // flush the cached ini file
            WritePrivateProfileString(null, null, null, null);
        }

        /// <summary>
        /// Read Data Value From the Ini File
        /// </summary>
        public string ReadValue(string section, string key)
        {
            StringBuilder temp = new StringBuilder(GetCfgStringMaxLen() + 1);
            // The buffer holds 256 characters and the terminating null; a missing key comes back as
            // an empty string.
            GetPrivateProfileString(section, key, "", temp, temp.Capacity, this.sPath);
            var stringValue = temp.ToString();
            if (stringValue.StartsWith(GetStringFileFlag()))
            {
                // value is path to file with long string
                using (StreamReader reader = new StreamReader(stringValue.Substring(GetStringFileFlag().Length), Encoding.Default))
                    stringValue = reader.ReadToEnd();
            }

            return stringValue;

        }

       public int GetCfgStringMaxLen()
        {
            return 256;
        }
        public string GetUnexistFlag()
        {
            return "<UnexistFlag!>";
        }

        public string GetStringFileFlag()
        {
            return "<StringFileFlag!>";
        }
    }
}
