/*
 * Adapts the generic importer to the TIA Portal V13 SP1 Openness API. Opening a project starts a
 * portal with no user interface, and the project is scanned for devices that have a central
 * controller target. Their names are returned, and a name's position indexes back into the cached
 * Devices list. For a chosen device, the root-folder methods return its block, tag-table or
 * data-type system folder, which ImportImplementation receives as rootFolder. It walks or creates
 * the named user folders, imports the XML there, and for SCL also adds the source file as an
 * external source. ListDevicesImplementation must run before GetDeviceImplementation, and open
 * before close.
 */
using GenericUnits;
using GenericUnits.CodeImporters;
using GenericUnits.Utils;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace V13SP1Importer
{
    class Importer : GenericImporter
    {
        /// <summary>
        /// Portal instance created by OpenProjectImplementation; it is disposed by
        /// CloseProjectImplementation, or at once when opening fails.
        /// </summary>
        TiaPortal Tia;
        /// <summary>
        /// Rebuilt by each ListDevicesImplementation call; GetDeviceImplementation indexes it by
        /// position, so its order must match the names last returned.
        /// </summary>
        List<Device> Devices;

        public Importer()
        {
        }

        protected override object GetCodeRootFolderImplementation(object deviceInstance)
        {
            Device d = deviceInstance as Device;
            // Devices listed by this class were kept only when GetTarget found a controller
            // target, so for such a device the folder lookup has a target to read.
            return GetTarget(d).ProgramblockFolder;
        }

        protected override object GetTagTablesRootFolderImplementation(object deviceInstance)
        {
            Device d = deviceInstance as Device;
            return GetTarget(d).ControllerTagFolder;
        }

        protected override object GetUDTRootFolderImplementation(object deviceInstance)
        {
            Device d = deviceInstance as Device;
            return GetTarget(d).ControllerDatatypeFolder;
        }

        private void HandleMissingCultureInFile(Exception e)
        {
            // Only the missing-culture error gets an extra progress message; every exception is
            // rethrown afterwards, so callers never continue after a failed import.
            if (e.ToString().Contains("Cannot import multilingual text with culture"))
            {
                string stringWithCultureInfo = e.Message;
                // The message is split on single quotes and index 5 is printed. For example, "x
                // 'a' y 'b' z 'c' w" splits into seven parts, and index 5 is c, the third quoted
                // value; with fewer parts, "Unknown" is printed.
                string[] splittedInfos = stringWithCultureInfo.Split('\'');
                OutputFormatter.OutputProgressIndication("Missing culture " + (splittedInfos.Length > 5 ? splittedInfos[5] : "Unknown") + " in the project", 255);
            }
            throw e;
        }

        public override bool ImportImplementation(
            object rootFolder,
            string[] foldersHierarchy,
            string xmlFilePath,
            string sclFilePath = null)
        {
            // The branch is chosen by the runtime type of rootFolder; any other type, including
            // null, falls through to return false.
            if (rootFolder is ProgramblockSystemFolder)
            {
                ProgramblockSystemFolder pbsf = rootFolder as ProgramblockSystemFolder;
                ProgramblockUserFolderAggregation uf = pbsf.Folders;
                if (foldersHierarchy.Length > 0)
                {
                    // The first hierarchy entry is skipped and the rest are matched level by level
                    // with exact, case-sensitive names, creating any that are missing. For
                    // example, {"X","A","B"} ends in subfolder B of A, and the import goes there.
                    foreach (string folderName in foldersHierarchy.Skip(1).ToArray())
                    {
                        ProgramblockUserFolder found = null;
                        foreach (ProgramblockUserFolder f in uf)
                        {
                            if (f.Name.Equals(folderName))
                            {
                                found = f;
                                break;
                            }
                        }
                        if (found == null)
                        {
                            found = uf.Create(folderName);
                        }
                        uf = found.Folders;
                    }
                }

                // Parent is the last folder reached, or the system folder when no subfolder was
                // walked; dynamic lets the same Blocks call serve either.
                dynamic parentForUserFolder = uf.Parent;

                //import scl files from xml
                if (!String.IsNullOrEmpty(sclFilePath))
                {
                    //change the language in order to put it in the scl files folder in TIA
                    string xmlString = File.ReadAllText(xmlFilePath);
                    // The edited text is written back to xmlFilePath, so the caller's file stays
                    // changed after the call. Only this exact element text is replaced.
                    xmlString = xmlString.Replace("<ProgrammingLanguage>SCL</ProgrammingLanguage>", "<ProgrammingLanguage>LAD_CLASSIC</ProgrammingLanguage>");
                    File.WriteAllText(xmlFilePath, xmlString);
                }
                try
                {
                    parentForUserFolder.Blocks.Import(xmlFilePath, ImportOptions.Override);
                }
                catch (Exception e)
                {
                    // Because the handler always rethrows, the code after this try runs only when
                    // the block import succeeded.
                    HandleMissingCultureInFile(e);
                }

                if (!String.IsNullOrEmpty(sclFilePath))
                {
                    //import the scl file
                    ExternalSourceSystemFolder ESsf = (pbsf.Parent as ControllerTarget).ExternalSourceFolder;
                    ExternalSource existingES = null;
                    foreach (ExternalSource ES in ESsf.ExternalSources)
                    {
                        // Sources are matched by file name without extension, so
                        // "C:\src\Motor.scl" matches a source named Motor. An existing match is
                        // left as is and is not re-read from the file.
                        if (ES.Name.Equals(Path.GetFileNameWithoutExtension(sclFilePath)))
                        {
                            existingES = ES;
                            break;
                        }
                    }
                    if (existingES == null)
                    {
                        existingES = ESsf.ExternalSources.CreateFromFile(Path.GetFileNameWithoutExtension(sclFilePath), sclFilePath);
                    }
                }
                return true;
            }
            else if (rootFolder is ControllerTagSystemFolder)
            {
                ControllerTagSystemFolder ctsf = rootFolder as ControllerTagSystemFolder;
                ControllerTagUserFolderAggregation uf = ctsf.Folders;
                if (foldersHierarchy.Length > 0)
                {
                    foreach (string folderName in foldersHierarchy.Skip(1).ToArray())
                    {
                        ControllerTagUserFolder found = null;
                        foreach (ControllerTagUserFolder f in uf)
                        {
                            if (f.Name.Equals(folderName))
                            {
                                found = f;
                                break;
                            }
                        }
                        if (found == null)
                        {
                            found = uf.Create(folderName);
                        }
                        uf = found.Folders;
                    }
                }

                // Same walk as for blocks; the tag tables are imported into the folder reached, or
                // into the system folder when the hierarchy has at most one entry.
                dynamic parentForUserFolder = uf.Parent;
                try
                {
                    parentForUserFolder.TagTables.Import(xmlFilePath, ImportOptions.Override);
                }
                catch (Exception e)
                {
                    HandleMissingCultureInFile(e);
                }
                return true;

            }
            else if (rootFolder is ControllerDatatypeSystemFolder)
            {
                ControllerDatatypeSystemFolder cdsf = rootFolder as ControllerDatatypeSystemFolder;
                ControllerDatatypeUserFolderAggregation uf = cdsf.Folders;
                // There is no length check here, but Skip on an empty array yields nothing, so an
                // empty hierarchy imports into the system folder as in the other branches.
                foreach (string folderName in foldersHierarchy.Skip(1).ToArray())
                {
                    ControllerDatatypeUserFolder found = null;
                    foreach (ControllerDatatypeUserFolder f in uf)
                    {
                        if (f.Name.Equals(folderName))
                        {
                            found = f;
                            break;
                        }
                    }
                    if (found == null)
                    {
                        found = uf.Create(folderName);
                    }
                    uf = found.Folders;
                }
                dynamic parentForUserFolder = uf.Parent;
                try
                {
                    parentForUserFolder.Datatypes.Import(xmlFilePath, ImportOptions.Override);
                }
                catch (Exception e)
                {
                    HandleMissingCultureInFile(e);
                }
                return true;

            }
            return false;
        }

        

        /// <summary>
        /// Returns null, and never starts the portal, when the customer ID file is absent. The
        /// portal instance is kept so that closing can dispose it, and is disposed at once when
        /// opening fails.
        /// </summary>
        protected override object OpenProjectImplementation(string ProjectPath)
        {
            if (!GenericDefaultEntryPoint.EnsurePresenceOfCustomerIDFile())
            {
                OutputFormatter.OutputFatalError("Cannot find SiemensTIAOpennessCustomerID.xml file and therefore unable to proceed. Please set it up using the GUI.");
                return null;
            }

            Tia = new TiaPortal(TiaPortalMode.WithoutUserInterface);
            try
            {
                // The opened project is the projectInstance later passed to
                // ListDevicesImplementation and CloseProjectImplementation.
                return Tia.Projects.Open(ProjectPath);
            }
            catch
            {
                Tia.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The project is saved before it is closed. Any failure in save, close or dispose is
        /// reported and gives false. A failed save skips the close; the portal is always disposed.
        /// </summary>
        protected override bool CloseProjectImplementation(object projectInstance)
        {
            try
            {
                // A non-Project argument gives null, so Save throws; the outer catch reports it
                // and returns false after the finally has disposed the portal.
                Project proj = projectInstance as Project;
                try
                {
                    proj.Save();
                    proj.Close();
                }
                finally
                {
                    Tia.Dispose();
                }
            }
            catch (Exception e)
            {
                OutputFormatter.OutputException(e);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Returns the first device item that is a ControllerTarget. Since IsCentral does not
        /// change inside the loop, a non-central device scans all items and returns null.
        /// </summary>
        private ControllerTarget GetTarget(Device d)
        {
            foreach (IDeviceItem item in d.DeviceItems)
            {
                ControllerTarget target = item as ControllerTarget;
                if (d.IsCentral && target != null)
                {
                    return target;
                }
            }
            return null;
        }

        /// <summary>
        /// Devices directly in an aggregation are tested. For a folder aggregation, each folder's
        /// Devices collection is explored recursively. Matches are appended to the Devices field.
        /// </summary>
        private void retrieveAllDevices(ref List<Device> plcs, dynamic elementToExplore)
        {
            if (elementToExplore is DeviceAggregation)
            {
                foreach (Device plc in (DeviceAggregation)elementToExplore)
                {
                    if (GetTarget(plc) != null)
                    {
                        Devices.Add(plc);
                    }
                }
            }
            else if (elementToExplore is DeviceUserFolderAggregation)
            {
                foreach (dynamic deviceFolder in (DeviceUserFolderAggregation)elementToExplore)
                {
                    retrieveAllDevices(ref plcs, deviceFolder.Devices);
                }
            }
        }

        protected override string[] ListDevicesImplementation(object projectInstance)
        {
            Project proj = projectInstance as Project;
            Devices = new List<Device>();
            // Ungrouped devices come first, then those in folders; names[i] always belongs to
            // Devices[i], which GetDeviceImplementation relies on.
            retrieveAllDevices(ref Devices, proj.Devices);
            retrieveAllDevices(ref Devices, proj.DeviceFolders);
            string[] devicesNames = new string[Devices.Count];
            for (int i=0; i< Devices.Count; i++)
            {
                devicesNames[i] = Devices[i].Name;
            }
            return devicesNames;
        }

        protected override object GetDeviceImplementation(string name, int position, object projectInstance)
        {
            // The name is not used; position must be a valid index into the list from the latest
            // ListDevicesImplementation call.
            return Devices[position];
        }



        /// <summary>
        /// Returns the first subdirectory of the installed Openness PublicAPI folder, or null when
        /// the registry key is missing or that folder has no subdirectories.
        /// </summary>
        public static string GetOpennessFolder()
        {
            Microsoft.Win32.RegistryKey apiRegKey;

            // Try HKLM for 64Bit OS
            apiRegKey =
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Siemens\\Automation\\_InstalledSW\\TIAP13\\TIA_Opns");

            // Try HKLM for 32Bit OS
            if (apiRegKey == null)
            {
                apiRegKey =
                    Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Siemens\\Automation\\_InstalledSW\\TIAP13\\TIA_Opns");
            }

            // Failed, abort
            if (apiRegKey == null)
            {
                return null;
            }

            // Read API path
            string opennessPath = apiRegKey.GetValue("Path") + "PublicAPI";
            apiRegKey.Close();
            // Directory.EnumerateDirectories throws when the folder does not exist, so a stale
            // registry path surfaces as an exception rather than null.
            IEnumerable<string> apiVersions = Directory.EnumerateDirectories(opennessPath);

            if (apiVersions.Count() < 1)
            {
                return null;
            }
            // The first directory the enumeration yields is taken as the API folder.
            return apiVersions.ElementAt(0);
        }
        
        protected override string GetOpennessSetupFolderImplementation()
        {
            return Importer.GetOpennessFolder();
        }

    }
}
