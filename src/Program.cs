/*
 * Starts the importer: it hooks an assembly resolver that loads missing assemblies from the
 * Openness API folder, turns off crash reports, then passes the arguments with an Importer and a
 * Resolver to the shared entry point.
 */
using GenericUnits;
using GenericUnits.CodeImporters;
using System;
using System.IO;
using System.Reflection;

namespace V13SP1Importer
{
    class Program
    {
        static void Main(string[] args)
        {
            // Registered before anything else, so that the first use of a Siemens type can be
            // resolved.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OpennessV13SP1Resolver);

            GenericDefaultEntryPoint.NoCrashReportOnFailure();
            DefaultEntryPoint.Main(args, new Importer(), new Resolver());
        }

        static private Assembly OpennessV13SP1Resolver(object sender, ResolveEventArgs args)
        {
            int commaIndex;
            // "Siemens.Engineering, Version=..." becomes "Siemens.Engineering.dll"; names without
            // a comma or files not found return null.
            if ((commaIndex = args.Name.IndexOf(',')) > -1)
            {
                string dll = args.Name.Substring(0, commaIndex) + ".dll";
                string BasePath = Importer.GetOpennessFolder();
                string f_path = Path.GetFullPath(BasePath + Path.AltDirectorySeparatorChar + dll);
                if (File.Exists(f_path))
                {
                    return Assembly.LoadFrom(f_path);
                }
            }
            return null;
        }
    }
}
