/*
 * Output is collected in a LoggerClass and printed only at the end. First comes one line per
 * scanned instrument: its address, then manufacturer, type, serial and firmware revision. Then
 * comes one line per command sent to the Device opened at the first argument.
 */
using System;

namespace ECC_Control
{
    static class Program
    {
        /// <summary>
        /// Lists the instruments found, sends each further argument to the one named first, prints the log.
        /// </summary>
        static void Main(string[] args)
        {
            LoggerClass logger = new LoggerClass();
            Connection.RefreshDevicesList();
            foreach (Connection.DeviceSCPI device in Connection.DeviceList)
            {
                logger.AddLog(String.Format("{0}: {1} {2} {3} {4}", device.Address, device.Manufacturer, device.Type, device.Serial, device.FirmwareRevision));
            }
            if (args.Length > 0)
            {
                Device device = new Device(args[0]);
                for (int i = 1; i < args.Length; i++)
                {
                    // A trailing '?' marks a query. "VOLT?" goes through Read and is logged with
                    // its reply as "VOLT? -> 5", while "VOLT 5" is written and logged as is.
                    if (args[i].EndsWith("?"))
                    {
                        logger.AddLog(String.Format("{0} -> {1}", args[i], device.Read(args[i])));
                    }
                    else
                    {
                        device.Write(args[i]);
                        logger.AddLog(args[i]);
                    }
                }
            }
            // If any command throws, nothing at all is printed, since the log is only written
            // here.
            foreach (string line in logger.LoggerList)
            {
                Console.WriteLine(line);
            }
        }
    }
}
