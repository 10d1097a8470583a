// Stand-in for the engine's error library SFErrLib (a native COM server): the conversion result
// and its errors, as plain objects that Converter and PubCoreResult fill and read.
using System;
using System.Collections.Generic;

namespace SFErrLib
{
    public class SFError : ISFError
    {
        public Int32 Code { get; set; }
        public Int32 Type { get; set; }
        public String ModuleName { get; set; }
        public String Title { get; set; }
        public String Description { get; set; }
    }

    public class SFResult
    {
        public List<SFError> Errors { get; } = new List<SFError>();
        public Int32 ProcessedFiles { get; set; }
        public Double AvgSizeModelIn { get; set; }
        public Double AvgSizeModelOut { get; set; }
        public Double StorageSize { get; set; }
        public Double SizeModelIn { get; set; }
        public Double SizeModelOut { get; set; }

        public void AddError(SFError error)
        {
            Errors.Add(error);
        }
    }
}
