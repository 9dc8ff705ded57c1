/*
 * Tests scanning, Device I/O and Main against instrument.py processes, each exposing a serial path
 * inside a per-test temporary directory. VISA_ASRL_PORTS points the scan at those paths instead of
 * the system port list. Dispose kills every started process and deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

namespace ECC_Control
{
    /// <summary>
    /// One class, so that its tests run one after another: a Device holds its port until it is
    /// finalized, and DeviceList is static. Each test starts its own instrument stand-ins.
    /// </summary>
    public class InstrumentTests : IDisposable
    {
        /// <summary>
        /// Four comma-separated fields map in order to manufacturer, type, serial and firmware
        /// revision. The two-field "ACME,PSU" reply in the scan test is left out of the list.
        /// </summary>
        private const string Idn = "ACME,PSU-3000,SN42,1.2";
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;
        private readonly List<Process> instruments = new List<Process>();

        /// <summary>
        /// Starts stubs/instrument.py and returns the path of its serial end.
        /// </summary>
        private string Start(string idn)
        {
            string link = Path.Combine(dir, "tty" + instruments.Count);
            ProcessStartInfo info = new ProcessStartInfo("python3");
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "instrument.py"));
            info.ArgumentList.Add(link);
            info.ArgumentList.Add(idn);
            instruments.Add(Process.Start(info));
            for (int i = 0; i < 100 && !File.Exists(link); i++)
                Thread.Sleep(50);
            return link;
        }

        private static string Address(string port)
        {
            return String.Format("ASRL{0}::INSTR", port);
        }

        public void Dispose()
        {
            foreach (Process instrument in instruments)
                instrument.Kill();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ScanListsOnlyScpiInstrumentsOnce()
        {
            string scpi = Start(Idn);
            // Lists three ports: a full reply, a reply with too few fields, and a path nothing
            // serves. Scanning twice and still expecting one entry shows the list is rebuilt, not
            // appended to.
            Environment.SetEnvironmentVariable("VISA_ASRL_PORTS", String.Join(";", scpi, Start("ACME,PSU"), Path.Combine(dir, "none")));
            Connection.RefreshDevicesList();
            Connection.RefreshDevicesList();
            Connection.DeviceSCPI device = Assert.Single(Connection.DeviceList);
            Assert.Equal(Address(scpi), device.Address);
            Assert.Equal(Idn.Split(','), new[] { device.Manufacturer, device.Type, device.Serial, device.FirmwareRevision });
        }

        [Fact]
        public void ReplyWithFewerThanFourFieldsThrows()
        {
            Assert.Throws<IndexOutOfRangeException>(() => Connection.GetFirmwareRevision("ACME,PSU-3000,SN42"));
        }

        [Fact]
        public void DeviceWritesAndReadsBack()
        {
            Device device = new Device(Address(Start(Idn)));
            device.Write("VOLT 5");
            Assert.Equal("5", device.Read("VOLT?"));
            // When nothing serves the path, the Device reports itself unopened and Read returns
            // null instead of throwing.
            Device none = new Device(Address(Path.Combine(dir, "none")));
            Assert.False(none.IsOpened);
            Assert.Null(none.Read("VOLT?"));
        }

        /// <summary>
        /// NoInlining keeps the Device in this frame, so it is unreachable once the method returns.
        /// GC.KeepAlive holds the port through the scan, which then finds it busy and lists
        /// nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int ScanWhileHeld(string address)
        {
            Device device = new Device(address);
            Connection.RefreshDevicesList();
            GC.KeepAlive(device);
            return Connection.DeviceList.Count;
        }

        [Fact]
        public void HeldPortIsListedAgainOnceItsDeviceIsFinalized()
        {
            string port = Start(Idn);
            Environment.SetEnvironmentVariable("VISA_ASRL_PORTS", port);
            Assert.Equal(0, ScanWhileHeld(Address(port)));
            // Running finalizers releases the port held by that Device, so the next scan lists it.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Connection.RefreshDevicesList();
            Assert.Single(Connection.DeviceList);
        }

        [Fact]
        public void MainListsDevicesAndLogsEachCommand()
        {
            string port = Start(Idn);
            Environment.SetEnvironmentVariable("VISA_ASRL_PORTS", port);
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            typeof(Connection).Assembly.EntryPoint.Invoke(null, new object[] { new[] { Address(port), "VOLT 5", "VOLT?" } });
            string[] expected = { Address(port) + ": ACME PSU-3000 SN42 1.2", "VOLT 5", "VOLT? -> 5" };
            // Filtering keeps only the expected lines, and Assert.Equal also checks their order.
            Assert.Equal(expected, output.ToString().Split(Environment.NewLine).Where(expected.Contains));
        }
    }
}
