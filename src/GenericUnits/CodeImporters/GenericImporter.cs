namespace GenericUnits.CodeImporters
{
    /// <summary>
    /// What an importer for one version of the portal provides. The object arguments are its own
    /// project, device and folder instances.
    /// </summary>
    public abstract class GenericImporter
    {
        /// <summary>
        /// Imports one unit below rootFolder, into the folders of foldersHierarchy after its first
        /// entry; false when rootFolder is no folder it knows.
        /// </summary>
        public abstract bool ImportImplementation(object rootFolder, string[] foldersHierarchy, string xmlFilePath, string sclFilePath = null);

        protected abstract object OpenProjectImplementation(string ProjectPath);

        protected abstract bool CloseProjectImplementation(object projectInstance);

        protected abstract string[] ListDevicesImplementation(object projectInstance);

        protected abstract object GetDeviceImplementation(string name, int position, object projectInstance);

        protected abstract object GetCodeRootFolderImplementation(object deviceInstance);

        protected abstract object GetTagTablesRootFolderImplementation(object deviceInstance);

        protected abstract object GetUDTRootFolderImplementation(object deviceInstance);

        protected abstract string GetOpennessSetupFolderImplementation();

        public object OpenProject(string projectPath)
        {
            return OpenProjectImplementation(projectPath);
        }

        public bool CloseProject(object projectInstance)
        {
            return CloseProjectImplementation(projectInstance);
        }

        public string[] ListDevices(object projectInstance)
        {
            return ListDevicesImplementation(projectInstance);
        }

        public object GetDevice(string name, int position, object projectInstance)
        {
            return GetDeviceImplementation(name, position, projectInstance);
        }

        public object GetCodeRootFolder(object deviceInstance)
        {
            return GetCodeRootFolderImplementation(deviceInstance);
        }

        public object GetTagTablesRootFolder(object deviceInstance)
        {
            return GetTagTablesRootFolderImplementation(deviceInstance);
        }

        public object GetUDTRootFolder(object deviceInstance)
        {
            return GetUDTRootFolderImplementation(deviceInstance);
        }

        public string GetOpennessSetupFolder()
        {
            return GetOpennessSetupFolderImplementation();
        }
    }
}
