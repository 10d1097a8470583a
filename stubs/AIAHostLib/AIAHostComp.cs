// Stand-in for the AIAHost conversion engine (AIAHostLib, a native COM server that imports CAD files
// and writes .3D files). The engine is not rebuilt: this plain stand-in lets Converter's code run.
// The imports read the source file, Save writes what was imported to the destination.
using System;
using System.Collections.Generic;
using System.IO;

namespace AIAHostLib
{
    public class AIAHostError : ISFError
    {
        public Int32 Code { get; set; }
        public Int32 Type { get; set; }
        public String ModuleName { get; set; }
        public String Title { get; set; }
        public String Description { get; set; }
    }

    public class AIAHostComp
    {
        #region Members

        private String m_destination;
        private List<Byte[]> m_imported = new List<Byte[]>();

        #endregion

        #region Properties

        public String TempFolder { get; set; }
        public Int32 ProductID { get; set; }
        public String AppKey { get; set; }
        public String ImporterCLSID { get; set; }
        public Boolean ErrorState { get { return LastError != null; } }
        public ISFError LastError { get; private set; }

        #endregion

        #region Functions

        public void AddOutput(String outputXml)
        {
        }

        public void SetImportProperty(String name, String value)
        {
        }

        public Boolean Create(String destination)
        {
            m_destination = destination;
            return true;
        }

        public Boolean Open(String destination)
        {
            m_destination = destination;
            return Import(destination);
        }

        public Boolean Import(String source)
        {
            try
            {
                m_imported.Add(File.ReadAllBytes(source));
                return true;
            }
            catch (Exception ex)
            {
                LastError = new AIAHostError { Code = ex.HResult, Title = "Import failed", Description = ex.Message };
                return false;
            }
        }

        public Boolean ImportNativeByImporter(String source, String importerClsid)
        {
            return Import(source);
        }

        public Boolean Save()
        {
            try
            {
                String file = Directory.Exists(m_destination) ? Path.Combine(m_destination, "model.3D") : m_destination;
                using (FileStream fs = File.Create(file))
                {
                    foreach (Byte[] data in m_imported)
                        fs.Write(data, 0, data.Length);
                }
                return true;
            }
            catch (Exception ex)
            {
                LastError = new AIAHostError { Code = ex.HResult, Title = "Save failed", Description = ex.Message };
                return false;
            }
        }

        public void Abort()
        {
        }

        #endregion
    }
}
