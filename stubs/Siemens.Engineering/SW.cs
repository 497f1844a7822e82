// Stand-in for the software part of the TIA Portal V13 SP1 Openness API: not the product. A
// controller's folders live in its <ControllerTarget> element: user folders as <Folder Name="…">,
// imported units as <Unit Name="…"> holding the file's XML, sources as <ExternalSource Name="…">.
using Siemens.Engineering.HW;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Siemens.Engineering.SW
{
    public class ControllerTarget : IDeviceItem
    {
        readonly XElement Element;

        internal ControllerTarget(XElement element)
        {
            Element = element;
        }

        public ProgramblockSystemFolder ProgramblockFolder => new ProgramblockSystemFolder { Element = Child("Blocks"), Parent = this };

        public ControllerTagSystemFolder ControllerTagFolder => new ControllerTagSystemFolder { Element = Child("TagTables"), Parent = this };

        public ControllerDatatypeSystemFolder ControllerDatatypeFolder => new ControllerDatatypeSystemFolder { Element = Child("Datatypes"), Parent = this };

        public ExternalSourceSystemFolder ExternalSourceFolder => new ExternalSourceSystemFolder(Child("ExternalSources"));

        XElement Child(string name)
        {
            if (Element.Element(name) == null)
            {
                Element.Add(new XElement(name));
            }
            return Element.Element(name);
        }
    }

    public class Folder
    {
        internal XElement Element;

        public string Name => (string)Element.Attribute("Name");

        public object Parent { get; internal set; }
    }

    public class FolderAggregation<T> : IEnumerable<T> where T : Folder, new()
    {
        internal Folder Holder;

        public object Parent => Holder;

        public T Create(string name)
        {
            Holder.Element.Add(new XElement("Folder", new XAttribute("Name", name)));
            return this.Last();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Holder.Element.Elements("Folder").Select(e => new T { Element = e, Parent = Holder }).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The blocks, tag tables or data types of one folder.
    /// </summary>
    public class UnitAggregation
    {
        internal XElement Holder;

        /// <summary>
        /// Stores the file's XML under its name without extension, replacing a unit of that name.
        /// A text in a culture that the project's Languages lack is refused.
        /// </summary>
        public void Import(string path, ImportOptions options)
        {
            XElement unit = XElement.Load(path);
            string[] languages = ((string)Holder.Document.Root.Attribute("Languages")).Split(',');
            foreach (XElement culture in unit.Descendants("Culture"))
            {
                if (!languages.Contains(culture.Value))
                {
                    throw new InvalidOperationException("'" + Path.GetFileName(Holder.BaseUri) + "' cannot import '" + Path.GetFileName(path) + "': Cannot import multilingual text with culture '" + culture.Value + "'.");
                }
            }
            string name = Path.GetFileNameWithoutExtension(path);
            Holder.Elements("Unit").Where(e => (string)e.Attribute("Name") == name).Remove();
            Holder.Add(new XElement("Unit", new XAttribute("Name", name), unit));
        }
    }

    public class ProgramblockUserFolder : Folder
    {
        public ProgramblockUserFolderAggregation Folders => new ProgramblockUserFolderAggregation { Holder = this };

        public UnitAggregation Blocks => new UnitAggregation { Holder = Element };
    }

    public class ProgramblockSystemFolder : ProgramblockUserFolder
    {
    }

    public class ProgramblockUserFolderAggregation : FolderAggregation<ProgramblockUserFolder>
    {
    }

    public class ControllerTagUserFolder : Folder
    {
        public ControllerTagUserFolderAggregation Folders => new ControllerTagUserFolderAggregation { Holder = this };

        public UnitAggregation TagTables => new UnitAggregation { Holder = Element };
    }

    public class ControllerTagSystemFolder : ControllerTagUserFolder
    {
    }

    public class ControllerTagUserFolderAggregation : FolderAggregation<ControllerTagUserFolder>
    {
    }

    public class ControllerDatatypeUserFolder : Folder
    {
        public ControllerDatatypeUserFolderAggregation Folders => new ControllerDatatypeUserFolderAggregation { Holder = this };

        public UnitAggregation Datatypes => new UnitAggregation { Holder = Element };
    }

    public class ControllerDatatypeSystemFolder : ControllerDatatypeUserFolder
    {
    }

    public class ControllerDatatypeUserFolderAggregation : FolderAggregation<ControllerDatatypeUserFolder>
    {
    }

    public class ExternalSourceSystemFolder
    {
        readonly XElement Element;

        internal ExternalSourceSystemFolder(XElement element)
        {
            Element = element;
        }

        public ExternalSourceAggregation ExternalSources => new ExternalSourceAggregation(Element);
    }

    public class ExternalSourceAggregation : Aggregation<ExternalSource>
    {
        readonly XElement Holder;

        internal ExternalSourceAggregation(XElement holder) : base(() => holder.Elements("ExternalSource").Select(e => new ExternalSource(e)))
        {
            Holder = holder;
        }

        public ExternalSource CreateFromFile(string name, string path)
        {
            XElement source = new XElement("ExternalSource", new XAttribute("Name", name), File.ReadAllText(path));
            Holder.Add(source);
            return new ExternalSource(source);
        }
    }

    public class ExternalSource
    {
        readonly XElement Element;

        internal ExternalSource(XElement element)
        {
            Element = element;
        }

        public string Name => (string)Element.Attribute("Name");
    }
}
