// Stand-in for TIA Portal V13 SP1 and its Openness API (Siemens.Engineering): not the product. A
// project is a small XML file, <Project Languages="…"> with <Device> and <DeviceFolder> elements,
// and everything imported is kept in it.
using Siemens.Engineering.HW;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Siemens.Engineering
{
    public enum TiaPortalMode
    {
        WithoutUserInterface
    }

    public enum ImportOptions
    {
        Override
    }

    public class TiaPortal : IDisposable
    {
        public TiaPortal(TiaPortalMode mode)
        {
        }

        public ProjectComposition Projects { get; } = new ProjectComposition();

        public void Dispose()
        {
        }
    }

    public class ProjectComposition
    {
        public Project Open(string path)
        {
            return new Project(path);
        }
    }

    public class Project
    {
        readonly string Path;
        readonly XDocument Document;

        internal Project(string path)
        {
            Path = path;
            Document = XDocument.Load(path, LoadOptions.SetBaseUri);
        }

        public DeviceAggregation Devices => new DeviceAggregation(Document.Root);

        public DeviceUserFolderAggregation DeviceFolders => new DeviceUserFolderAggregation(Document.Root);

        /// <summary>
        /// Writes the project file back, with all that was imported into it.
        /// </summary>
        public void Save()
        {
            Document.Save(Path);
        }

        public void Close()
        {
        }
    }

    /// <summary>
    /// A collection read afresh from the project file each time it is enumerated.
    /// </summary>
    public class Aggregation<T> : IEnumerable<T>
    {
        readonly Func<IEnumerable<T>> Items;

        internal Aggregation(Func<IEnumerable<T>> items)
        {
            Items = items;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
