/*
 * Runs the importer's command line: Main turns the result of Run, or an exception it is allowed to
 * catch, into the process exit code. Run picks a command from the first argument. For devices and
 * import it opens the project through the GenericImporter, runs the command, and closes the
 * project in a finally block. Import first builds one ordered list of units for all kinds, placing
 * each unit after the units the GenericResolver names for it. It then hands the units to the
 * importer one at a time and stops at the first failure.
 */
using GenericUnits.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GenericUnits.CodeImporters
{
    /// <summary>
    /// The command line: openness, devices PROJECT, import PROJECT DEVICE UNITS_FOLDER. The exit
    /// code is 0 when the command succeeded, closing the project included, and 1 otherwise.
    /// </summary>
    public static class DefaultEntryPoint
    {
        public static void Main(string[] args, GenericImporter importer, GenericResolver resolver)
        {
            // The filter below catches only when GenericDefaultEntryPoint.ReportFailures is set;
            // otherwise the exception leaves Main uncaught and this method sets no exit code.
            try
            {
                Environment.ExitCode = Run(args, importer, resolver) ? 0 : 1;
            }
            catch (Exception e) when (GenericDefaultEntryPoint.ReportFailures)
            {
                OutputFormatter.OutputException(e);
                Environment.ExitCode = 1;
            }
        }

        static bool Run(string[] args, GenericImporter importer, GenericResolver resolver)
        {
            // With no arguments the command is null, matches no branch and ends in the usage
            // message.
            string command = args.Length > 0 ? args[0] : null;
            if (command == "openness" && args.Length == 1)
            {
                string folder = importer.GetOpennessSetupFolder();
                if (folder == null)
                {
                    OutputFormatter.OutputFatalError("TIA Portal Openness is not installed.");
                    return false;
                }
                Console.WriteLine(folder);
                return true;
            }
            // && binds tighter than ||, so the argument count must match exactly for its own
            // command: devices takes 2 and import takes 4; anything else gets the usage message.
            if (command == "devices" && args.Length == 2 || command == "import" && args.Length == 4)
            {
                object project = importer.OpenProject(args[1]);
                // A null project means opening failed, so there is nothing to close.
                if (project == null)
                {
                    return false;
                }
                bool done = false;
                try
                {
                    done = command == "devices" ? ListDevices(importer, project) : Import(importer, resolver, project, args[2], args[3]);
                }
                finally
                {
                    // CloseProject is called before done is tested, so the project is closed even
                    // after a failed or throwing command. A failed close turns a successful
                    // command into false.
                    done = importer.CloseProject(project) && done;
                }
                return done;
            }
            OutputFormatter.OutputFatalError("Usage: V13SP1Importer openness | devices PROJECT | import PROJECT DEVICE UNITS_FOLDER");
            return false;
        }

        public static bool ListDevices(GenericImporter importer, object project)
        {
            foreach (string name in importer.ListDevices(project))
            {
                Console.WriteLine(name);
            }
            return true;
        }

        /// <summary>
        /// Imports the units under unitsFolder into the device, kind by kind in UnitType's order, each
        /// unit after the units of its kind that the resolver names for it.
        /// </summary>
        public static bool Import(GenericImporter importer, GenericResolver resolver, object project, string device, string unitsFolder)
        {
            // The device must equal one of the listed names, and its index in that list is passed
            // on to GetDevice.
            int position = Array.IndexOf(importer.ListDevices(project), device);
            if (position < 0)
            {
                OutputFormatter.OutputFatalError("Device " + device + " is not in the project.");
                return false;
            }
            object deviceInstance = importer.GetDevice(device, position, project);

            List<(string File, string Scl, UnitType Type)> units = new List<(string, string, UnitType)>();
            // Enum.GetValues yields the values in numeric order, so every UDT comes before every
            // TagTable and every Code unit.
            foreach (UnitType type in Enum.GetValues(typeof(UnitType)))
            {
                string typeFolder = Path.Combine(unitsFolder, type.ToString());
                string[] files = Directory.Exists(typeFolder) ? Directory.GetFiles(typeFolder, "*.xml", SearchOption.AllDirectories) : new string[0];
                // A file is marked before its dependencies are visited, so a cycle ends. If A
                // names B and B names A, visiting A adds B first and then A.
                HashSet<string> visited = new HashSet<string>();
                void Visit(string file)
                {
                    if (visited.Add(file))
                    {
                        string scl = SclFile(file);
                        foreach (string name in resolver.ResolveImplementation(file, scl, type))
                        {
                            // Names are matched only against files of the same kind, without
                            // extension. Every file with that name in any subfolder is visited,
                            // and a name with no file is skipped.
                            Array.ForEach(files.Where(f => Path.GetFileNameWithoutExtension(f) == name).ToArray(), Visit);
                        }
                        units.Add((file, scl, type));
                    }
                }
                Array.ForEach(files, Visit);
            }

            for (int i = 0; i < units.Count; i++)
            {
                string file = units[i].File;
                // The folders between the units folder and the file become the hierarchy:
                // units/Code/Motors/StartMotor.xml gives ["Code", "Motors"]. RemoveEmptyEntries
                // drops the empty part left by a leading separator.
                string[] hierarchy = Path.GetDirectoryName(file).Substring(unitsFolder.Length).Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
                // Code, and any kind that is neither UDT nor TagTable, goes to the code root
                // folder.
                object rootFolder = units[i].Type == UnitType.UDT ? importer.GetUDTRootFolder(deviceInstance)
                    : units[i].Type == UnitType.TagTable ? importer.GetTagTablesRootFolder(deviceInstance)
                    : importer.GetCodeRootFolder(deviceInstance);
                if (!importer.ImportImplementation(rootFolder, hierarchy, file, units[i].Scl))
                {
                    OutputFormatter.OutputFatalError("Cannot import " + file);
                    return false;
                }
                // Integer percent of units done so far: with 3 units the lines show 33, 66 and
                // 100.
                OutputFormatter.OutputProgressIndication("Imported " + file, (i + 1) * 100 / units.Count);
            }
            return true;
        }

        static string SclFile(string xmlFile)
        {
            // The SCL source is the file beside the XML with the same base name. Without it, null
            // is passed on.
            string sclFile = Path.ChangeExtension(xmlFile, ".scl");
            return File.Exists(sclFile) ? sclFile : null;
        }
    }
}
