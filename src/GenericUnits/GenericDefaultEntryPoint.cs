using System;
using System.IO;

namespace GenericUnits
{
    public static class GenericDefaultEntryPoint
    {
        internal static bool ReportFailures;

        /// <summary>
        /// From now on a failure inside DefaultEntryPoint.Main is reported and ends with exit code 1,
        /// instead of escaping to the system's crash report.
        /// </summary>
        public static void NoCrashReportOnFailure()
        {
            ReportFailures = true;
        }

        /// <summary>
        /// True when the customer ID file, which the set-up GUI writes, is in the program's folder.
        /// </summary>
        public static bool EnsurePresenceOfCustomerIDFile()
        {
            return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SiemensTIAOpennessCustomerID.xml"));
        }
    }
}
