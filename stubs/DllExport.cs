// Stand-in for the DllExport attribute. On Windows a post-build step turns the marked methods
// into native exports; here the attribute only marks them.
using System;
using System.Runtime.InteropServices;

namespace DllExport
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class DllExportAttribute : Attribute
    {
        public string ExportName { get; }
        public CallingConvention CallingConvention { get; }

        public DllExportAttribute(string exportName, CallingConvention callingConvention)
        {
            ExportName = exportName;
            CallingConvention = callingConvention;
        }
    }
}
