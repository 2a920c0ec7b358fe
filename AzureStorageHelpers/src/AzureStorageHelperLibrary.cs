/*
 * Holds a process-wide logger that Initialize sets and the internal Trace property returns, so
 * Initialize must run before any library code reads Trace.
 */
using LoggerInterface;
using System;

namespace AzureStorageHelpers
{
    public class AzureStorageHelperLibrary
    {
        private static ILoggerInterface trace;
        internal static ILoggerInterface Trace
        {
            get
            {
                // This throws whenever the field is null, including after Initialize(null).
                if (trace == null)
                {
                    throw new ArgumentNullException("AzureStorageHelperLibrary.Initialize() not invoked prior to Trace() call. Fix this by invoking Initialize() early on.");
                }

                return trace;
            }
        }

        public static void Initialize(ILoggerInterface logger)
        {
            trace = logger;
        }
    }
}
