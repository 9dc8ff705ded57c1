/*
 * Finds serial-port instruments through VISA, asks each one for its *IDN? identification, and
 * stores the parsed fields in the static DeviceList. RefreshDevicesList empties the list, walks
 * every resource that matches ASRL?*INSTR, opens each one exclusively, sends the query, and passes
 * replies with at least four comma-separated fields to the four Get helpers. Each helper picks one
 * field by position. Callers read DeviceList after a refresh has finished.
 */
using System; 
using System.Collections.Generic; 
using System.Linq; 
using System.Text; 
using System.IO.Ports; 
using MiVisa;

namespace ECC_Control
{
    [Serializable]
    class Connection
    {
        [Serializable]
        public struct DeviceSCPI
        {
            public string Address;
            public string Serial;
            public string Manufacturer;
            public string Type;
            public string FirmwareRevision;
        };
        public static List<DeviceSCPI> DeviceList = new List<DeviceSCPI>();

        /// <summary>
        /// Returns the third comma-separated field. For example, "ACME,X1,1234,1.0" gives "1234".
        /// Throws IndexOutOfRangeException if the reply has fewer than three fields.
        /// </summary>
        public static string GetSerialNumber(string idn)
        {
            var words = idn.Split(',');
            return words[2];
        }
        public static string GetManufacturer(string idn)
        {
            var words = idn.Split(',');
            return words[0];
        }
        public static string GetDeviceType(string idn)
        {
            var words = idn.Split(',');
            return words[1];
        }
        /// <summary>
        /// Returns only the fourth field, so any fields after it are dropped.
        /// </summary>
        public static string GetFirmwareRevision(string idn)
        {
            var words = idn.Split(',');
            return words[3];
        }

        public static void RefreshDevicesList()
        {
            // Clearing first makes a refresh replace the list, so devices that no longer answer
            // disappear from it.
            DeviceList.Clear();
            StringBuilder findAddress = new StringBuilder(1000);
            ViSession findList, rsrc, session;
            ViStatus status = Visa.GetDefaultRM(out session);
            uint retCount;
            // findAddress is filled with the first match, and FindNext refills it on each pass.
            status = Visa.FindRsrc(session, "ASRL?*INSTR", out findList, out retCount, findAddress);
            while (status == ViStatus.VI_SUCCESS)
            {
                string resName = findAddress.ToString();
                Console.WriteLine("find address - " + resName);
                StringBuilder reply = new StringBuilder(100);
                // Uses an exclusive lock and a 500 ms open timeout, so a port held by another
                // session fails here and is skipped.
                status = Visa.Open(session, resName, ViAccessMode.VI_EXCLUSIVE_LOCK, 500, out rsrc);
                if (status == ViStatus.VI_SUCCESS)
                {
                    // A 200 ms I/O timeout makes silent ports fail the query quickly instead of
                    // stalling the scan.
                    Visa.SetAttribute(rsrc, ViAttr.VI_ATTR_TMO_VALUE, 200);
                    status = Visa.Queryf(rsrc, "*IDN?\n", "%T", reply);
                    if (status == ViStatus.VI_SUCCESS)
                    {
                        string idn = reply.ToString();
                        // Replies with fewer than four comma-separated fields are treated as non-SCPI
                        // devices and left out of DeviceList.
                        if (idn.Split(',').Length > 3)
                        {
                            DeviceSCPI tempdevice = new DeviceSCPI();
                            tempdevice.Address = resName;
                            tempdevice.Manufacturer = GetManufacturer(idn);
                            tempdevice.Serial = GetSerialNumber(idn);
                            tempdevice.Type = GetDeviceType(idn);
                            tempdevice.FirmwareRevision = GetFirmwareRevision(idn);
                            DeviceList.Add(tempdevice);
                        }
                    }
                    // The resource is closed whether or not the query succeeded.
                    Visa.Close(rsrc);
                }
                status = Visa.FindNext(findList, findAddress);
            }
            // Closes the find list before the resource manager session that created it.
            status = Visa.Close(findList);
            Visa.Close(session);
        }
    }


}
