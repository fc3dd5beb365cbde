// Stand-in for the outside library ReflectionStudio.Core, which no registry serves: only the
// members that WPFExcelReport uses.
using System;
using System.Diagnostics;
using System.Windows.Controls;

namespace Labs.Filtering
{
    /// <summary>The window's grids; nothing beyond a DataGrid is called.</summary>
    public class FilteringDataGrid : DataGrid
    {
    }
}

namespace ReflectionStudio.Core.Events
{
    public static class Tracer
    {
        /// <summary>Logs the message and the exception to the trace listeners.</summary>
        public static void Error(string message, Exception exception)
        {
            Trace.TraceError("{0}{1}{2}", message, Environment.NewLine, exception);
        }
    }
}
