/*
 * Tests the importer in two ways. Run starts the built program under mono with a chosen registry
 * folder and checks the exit code, standard output and standard error. OnProject opens the stub
 * project in-process, runs a job with the console captured, saves the project and reloads its XML
 * for assertions. Every test that writes works on its own copy of stubs/sample. The tests run one
 * at a time, because they replace the process's console writers, current directory and
 * environment.
 */
using GenericUnits;
using GenericUnits.CodeImporters;
using Siemens.Engineering;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace V13SP1Importer.Tests
{
    public class ImporterTests
    {
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "V13SP1Importer.exe");
        /// <summary>
        /// Four folders up from the test binaries; the openness test expects the program to print a
        /// path relative to this folder.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        /// <summary>
        /// Passed to the child process as MONO_REGISTRY_PATH, so mono reads its registry from this
        /// folder instead of the system one.
        /// </summary>
        static readonly string Registry = Path.Combine(Root, "stubs/registry");

        /// <summary>
        /// Copies stubs/sample to a new temporary folder and returns that folder.
        /// </summary>
        static string CopySample()
        {
            // A new GUID folder per call, so a test's changes to the project never reach another
            // test.
            string sample = Path.Combine(Root, "stubs/sample"), copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                // Each file's path relative to the sample is rebuilt under the copy, and its
                // folder is created first because File.Copy does not create folders.
                Directory.CreateDirectory(Path.GetDirectoryName(copy + file.Substring(sample.Length)));
                File.Copy(file, copy + file.Substring(sample.Length));
            }
            return copy;
        }

        /// <summary>
        /// Runs the built program under mono from the repository's root.
        /// </summary>
        static (int Code, string Out, string Error) Run(string registry, string args)
        {
            // The working directory is the root, so the relative setup folder printed by openness
            // can be compared as a fixed string.
            ProcessStartInfo start = new ProcessStartInfo("mono", Exe + " " + args) { WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd(), error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, error);
            }
        }

        /// <summary>
        /// Runs the job on the sample copy's project with the console captured, then saves the
        /// project; returns the job's result, the console text and the saved project file.
        /// </summary>
        static (bool Result, string Console, XElement Project) OnProject(string sample, Func<object, bool> job)
        {
            Project project = new TiaPortal(TiaPortalMode.WithoutUserInterface).Projects.Open(Path.Combine(sample, "Plant.ap13"));
            StringWriter console = new StringWriter();
            // Both streams go to one writer, so progress, errors and fatal errors appear in the
            // order they were written.
            Console.SetOut(console);
            Console.SetError(console);
            try
            {
                bool result = job(project);
                project.Save();
                // The project is reloaded from disk, so assertions see exactly what Save wrote.
                return (result, console.ToString(), XElement.Load(Path.Combine(sample, "Plant.ap13")));
            }
            catch (Exception e)
            {
                // The exception's type name is appended to the captured text and no project is
                // returned; the culture test checks the text's ending for it.
                return (false, console + e.GetType().Name, null);
            }
            finally
            {
                // Fresh writers on the real streams replace the capture for the next test.
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()));
                Console.SetError(new StreamWriter(Console.OpenStandardError()));
            }
        }

        static Func<object, bool> Import(string sample, string device = "PLC_2")
        {
            return project => DefaultEntryPoint.Import(new Importer(), new Resolver(), project, device, Path.Combine(sample, "units"));
        }

        static XElement Child(XElement holder, string kind, string name)
        {
            // Single throws unless exactly one match exists, so a bare call works as an assertion
            // that the element is present once.
            return holder.Elements(kind).Single(e => (string)e.Attribute("Name") == name);
        }

        [Fact]
        public void OpennessPrintsTheInstalledApiFolder()
        {
            Assert.Equal((0, "stubs/TIAPortal/PublicAPI/V13SP1\n", ""), Run(Registry, "openness"));
        }

        [Fact]
        public void AssemblyResolveLoadsOpennessFromTheInstalledFolder()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
            Directory.SetCurrentDirectory(Root);
            // The resolver handler is a private static method of Program, found by reflection and
            // invoked with a null sender. A full assembly name is expected to load the stub
            // assembly, and a bare name is expected to give null.
            MethodInfo handler = typeof(Program).GetMethod("OpennessV13SP1Resolver", BindingFlags.NonPublic | BindingFlags.Static);
            string name = typeof(TiaPortal).Assembly.FullName;
            Assert.Equal(name, ((Assembly)handler.Invoke(null, new object[] { null, new ResolveEventArgs(name) })).FullName);
            Assert.Null(handler.Invoke(null, new object[] { null, new ResolveEventArgs("Siemens.Engineering") }));
        }

        [Fact]
        public void DevicesAndImportRefuseWithoutTheCustomerIdFile()
        {
            string sample = CopySample(), project = Path.Combine(sample, "Plant.ap13");
            string before = File.ReadAllText(project);
            foreach (string args in new[] { "devices " + project, "import " + project + " PLC_1 " + sample + "/units" })
            {
                var run = Run(Registry, args);
                Assert.Equal(1, run.Code);
                Assert.Contains("Cannot find SiemensTIAOpennessCustomerID.xml", run.Error);
            }
            // Refusing must leave the project file byte for byte unchanged.
            Assert.Equal(before, File.ReadAllText(project));
        }

        [Fact]
        public void ListDevicesListsOnlyCentralControllers()
        {
            Assert.Equal("PLC_1\nPLC_2\n", OnProject(CopySample(), project => DefaultEntryPoint.ListDevices(new Importer(), project)).Console);
        }

        [Fact]
        public void ImportPutsEveryUnitInItsFolderCalledBlocksFirst()
        {
            string sample = CopySample();
            var run = OnProject(sample, Import(sample));

            Assert.True(run.Result);
            // PLC_2 sits inside the Line2 device folder, so devices in folders are expected to be
            // found.
            XElement plc = Child(Child(run.Project, "DeviceFolder", "Line2"), "Device", "PLC_2").Element("ControllerTarget");
            Child(Child(plc.Element("Datatypes"), "Folder", "Types"), "Unit", "MotorData");
            Child(plc.Element("TagTables"), "Unit", "MotorTags");
            Child(plc.Element("Blocks"), "Unit", "Main");
            Assert.Contains("LAD_CLASSIC", Child(Child(plc.Element("Blocks"), "Folder", "Motors"), "Unit", "StartMotor").Value);
            // The SCL text is expected to be stored as an external source named after the block.
            Assert.Equal(File.ReadAllText(sample + "/units/Code/Motors/StartMotor.scl"), Child(plc.Element("ExternalSources"), "ExternalSource", "StartMotor").Value);
            // Progress lines follow import order, so StartMotor must be imported before Main.
            Assert.True(run.Console.IndexOf("StartMotor.xml") < run.Console.IndexOf("Main.xml"));
        }

        [Fact]
        public void ResolverGivesDistinctNamedCallsInOrderAndNothingForAMissingFile()
        {
            string file = Path.GetTempFileName();
            // The lines repeat B and split D's call over two lines after BlockType. The expected
            // result is B, A, C: duplicates dropped, first-seen order kept, and no D.
            File.WriteAllLines(file, new[] { "<CallInfo Name=\"B\" />", "<CallInfo Name=\"A\">", "<CallInfo Name=\"B\" />", "<CallInfo BlockType=\"FC\"", "Name=\"D\" />", "<CallInfo Name=\"C\" />" });
            // A missing file is expected to give an empty list and to write a line starting with
            // "Error: ".
            var run = OnProject(CopySample(), project => new Resolver().ResolveImplementation(file, null, UnitType.Code).SequenceEqual(new[] { "B", "A", "C" }) && new Resolver().ResolveImplementation(file + "x", null, UnitType.Code).Count == 0);
            Assert.True(run.Result);
            Assert.StartsWith("Error: ", run.Console);
        }

        [Fact]
        public void ImportIntoAnUnknownDeviceFails()
        {
            string sample = CopySample();
            var run = OnProject(sample, Import(sample, "PLC_9"));
            Assert.False(run.Result);
            Assert.Contains("Fatal error: Device PLC_9", run.Console);
        }

        [Fact]
        public void AMissingCultureIsReportedAndTheFailureReachesTheCaller()
        {
            string sample = CopySample();
            // A tag table with culture de-DE. The stub import throws for a culture the project
            // does not list, and the exception must reach OnProject.
            File.WriteAllText(sample + "/units/TagTable/German.xml", "<Document><Culture>de-DE</Culture></Document>");
            var run = OnProject(sample, Import(sample));
            Assert.Contains("Missing culture de-DE in the project", run.Console);
            Assert.EndsWith("InvalidOperationException", run.Console);
        }

        [Fact]
        public void ASecondImportReusesFoldersAndKeepsTheExternalSource()
        {
            string sample = CopySample(), scl = sample + "/units/Code/Motors/StartMotor.scl";
            string text = File.ReadAllText(scl);
            OnProject(sample, Import(sample));
            File.WriteAllText(scl, "changed");

            // The second controller in document order is taken as PLC_2's.
            XElement plc = OnProject(sample, Import(sample)).Project.Descendants("ControllerTarget").ElementAt(1);
            Assert.Single(plc.Element("Blocks").Elements("Folder"));
            Assert.Single(plc.Element("Datatypes").Elements("Folder"));
            Assert.Single(plc.Element("Blocks").Element("Folder").Elements("Unit"));
            // The SCL file was changed before the second import, yet the stored source must still
            // hold the first text.
            Assert.Equal(text, plc.Element("ExternalSources").Elements().Single().Value);
        }

        [Fact]
        public void CommandLineFailuresExitWithOne()
        {
            Assert.Contains("Usage: ", Run(Registry, "").Error);
            // An unknown command is expected to exit with 1.
            Assert.Equal(1, Run(Registry, "export x").Code);

            // An empty registry folder has no Openness key, so openness must report it as not
            // installed.
            string registry = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), key = registry + "/LocalMachine/software/siemens/automation/_installedsw/tiap13/tia_opns";
            Directory.CreateDirectory(registry);
            Assert.Equal((1, "", "Fatal error: TIA Portal Openness is not installed.\n"), Run(registry, "openness"));

            Directory.CreateDirectory(key);
            // The key's Path value points at the registry folder itself. The run is expected to
            // fail with an exception reported as "Error: ", not with a crash.
            File.WriteAllText(key + "/values.xml", "<values><value name=\"Path\" type=\"string\">" + registry + "/</value></values>");
            var broken = Run(registry, "openness");
            Assert.Equal(1, broken.Code);
            Assert.StartsWith("Error: ", broken.Error);
        }
    }
}
