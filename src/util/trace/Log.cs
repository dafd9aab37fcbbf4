/*
 * Writes trace lines through System.Diagnostics.Trace, using the level as the category, plus the
 * ambit class's name for the generic forms. Ambit classes are empty markers used only as type
 * arguments. Log<TAmbit> and Footprint<TAmbit> both funnel into Log.Write. Footprint writes an
 * Enter line when constructed and a Leave line with the same text when disposed, so a using block
 * brackets a method's trace.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace com.sap.nw.nwbc.util.trace.ambit
{
    /// <summary>
    /// Trace areas, used as generic arguments of Log and Footprint.
    /// </summary>
    public static class Ambits
    {
        public sealed class Browser
        {
        }
    }
}

namespace com.sap.nw.nwbc.util.trace
{
    public static class Log
    {
        public static void Verbose(params object[] pieces)
        {
            Write("Verbose", null, pieces);
        }

        public static void Warn(params object[] pieces)
        {
            Write("Warning", null, pieces);
        }

        public static void LogException(Exception e, string context)
        {
            Write("Error", null, new object[] { context, ": ", e });
        }

        internal static void Write(string level, Type ambit, object[] pieces)
        {
            // Pieces join with no separator, so callers supply their own spacing; e.g. level Error
            // with ambit Browser gives the category "Error Browser", and with no ambit just
            // "Error".
            Trace.WriteLine(string.Concat(pieces), ambit == null ? level : level + " " + ambit.Name);
        }
    }

    public static class Log<TAmbit>
    {
        public static void Verbose(params object[] pieces)
        {
            Log.Write("Verbose", typeof(TAmbit), pieces);
        }

        public static void Error(params object[] pieces)
        {
            Log.Write("Error", typeof(TAmbit), pieces);
        }

        public static void LogException(Exception e, string context)
        {
            Log.Write("Error", typeof(TAmbit), new object[] { context, ": ", e });
        }
    }

    /// <summary>
    /// Traces entering a method and, at Dispose, leaving it. Slot 0 names the method (null: the
    /// caller), the rest are label and value pieces.
    /// </summary>
    public sealed class Footprint<TAmbit> : IDisposable
    {
        private readonly string _text;

        public Footprint(params object[] pieces)
        {
            pieces = pieces ?? new object[0];
            // StackFrame(1) is the constructor's caller; its method name is used when the first
            // piece is null or there are no pieces.
            object method = pieces.FirstOrDefault() ?? new StackFrame(1).GetMethod()?.Name;
            _text = method + string.Concat(pieces.Skip(1));
            Log<TAmbit>.Verbose("Enter ", _text);
        }

        public void Dispose()
        {
            Log<TAmbit>.Verbose("Leave ", _text);
        }
    }
}
