// Stand-in for the hardware part of the TIA Portal V13 SP1 Openness API: not the product. A
// <Device> element's children are its device items, <ControllerTarget/> being a PLC.
using Siemens.Engineering.SW;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Siemens.Engineering.HW
{
    public interface IDeviceItem
    {
    }

    public class DeviceItem : IDeviceItem
    {
    }

    public class Device
    {
        readonly XElement Element;

        internal Device(XElement element)
        {
            Element = element;
        }

        public string Name => (string)Element.Attribute("Name");

        public bool IsCentral => (bool)Element.Attribute("IsCentral");

        public IEnumerable<IDeviceItem> DeviceItems => Element.Elements().Select(e => e.Name == "ControllerTarget" ? new ControllerTarget(e) : (IDeviceItem)new DeviceItem());
    }

    public class DeviceAggregation : Aggregation<Device>
    {
        internal DeviceAggregation(XElement holder) : base(() => holder.Elements("Device").Select(e => new Device(e)))
        {
        }
    }

    public class DeviceUserFolder
    {
        readonly XElement Element;

        internal DeviceUserFolder(XElement element)
        {
            Element = element;
        }

        public DeviceAggregation Devices => new DeviceAggregation(Element);
    }

    public class DeviceUserFolderAggregation : Aggregation<DeviceUserFolder>
    {
        internal DeviceUserFolderAggregation(XElement holder) : base(() => holder.Elements("DeviceFolder").Select(e => new DeviceUserFolder(e)))
        {
        }
    }
}
