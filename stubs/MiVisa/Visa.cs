// Replacement for the MiVisa VISA library, which no registry serves: the members that ECC_Control
// calls, for serial (ASRL) resources only, with real I/O through System.IO.Ports.SerialPort.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace MiVisa
{
    public enum ViStatus
    {
        VI_SUCCESS,
        VI_ERROR_INV_OBJECT,
        VI_ERROR_RSRC_NFOUND,
        VI_ERROR_RSRC_BUSY,
        VI_ERROR_TMO,
        VI_ERROR_IO
    }

    public enum ViAccessMode
    {
        VI_EXCLUSIVE_LOCK = 1
    }

    public enum ViAttr
    {
        VI_ATTR_TMO_VALUE
    }

    // Handle of a resource manager, a find list or an open resource; the default one is no open session.
    public struct ViSession
    {
        internal int Id;
    }

    public static class Visa
    {
        private static readonly object Sync = new object();
        // An open resource is a SerialPort, a find list a Queue of names, a resource manager an object.
        private static readonly Dictionary<int, object> Sessions = new Dictionary<int, object>();
        // Ports held under VI_EXCLUSIVE_LOCK, the one access mode the callers ask for.
        private static readonly HashSet<string> Locked = new HashSet<string>();
        private static int lastId;

        private static ViSession Add(object session)
        {
            lock (Sync)
            {
                Sessions[++lastId] = session;
                return new ViSession { Id = lastId };
            }
        }

        private static T Get<T>(ViSession vi) where T : class
        {
            lock (Sync)
            {
                object session;
                Sessions.TryGetValue(vi.Id, out session);
                return session as T;
            }
        }

        public static ViStatus GetDefaultRM(out ViSession session)
        {
            session = Add(new object());
            return ViStatus.VI_SUCCESS;
        }

        // ASRL<port>::INSTR for each port of VISA_ASRL_PORTS (';' between them), else of GetPortNames(),
        // whose whole name matches expr: '?' is any one char, the rest as in a regular expression.
        public static ViStatus FindRsrc(ViSession session, string expr, out ViSession findList, out uint retCount, StringBuilder desc)
        {
            string setting = Environment.GetEnvironmentVariable("VISA_ASRL_PORTS");
            string[] ports = setting != null ? setting.Split(';', StringSplitOptions.RemoveEmptyEntries) : SerialPort.GetPortNames();
            Queue<string> names = new Queue<string>(ports.Select(p => "ASRL" + p + "::INSTR").Where(n => Regex.IsMatch(n, "^(" + expr.Replace("?", ".") + ")$")));
            retCount = (uint)names.Count;
            findList = Add(names);
            return FindNext(findList, desc);
        }

        public static ViStatus FindNext(ViSession findList, StringBuilder desc)
        {
            Queue<string> names = Get<Queue<string>>(findList);
            if (names == null || names.Count == 0)
                return ViStatus.VI_ERROR_RSRC_NFOUND;
            desc.Clear().Append(names.Dequeue());
            return ViStatus.VI_SUCCESS;
        }

        // Waits up to openTimeout ms while another session holds the port.
        public static ViStatus Open(ViSession session, string name, ViAccessMode accessMode, uint openTimeout, out ViSession vi)
        {
            vi = default(ViSession);
            if (!name.StartsWith("ASRL") || !name.EndsWith("::INSTR"))
                return ViStatus.VI_ERROR_RSRC_NFOUND;
            string portName = name.Substring(4, name.Length - 11);
            DateTime end = DateTime.UtcNow.AddMilliseconds(openTimeout);
            lock (Sync)
            {
                while (!Locked.Add(portName))
                {
                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0)
                        return ViStatus.VI_ERROR_RSRC_BUSY;
                    Monitor.Wait(Sync, left);
                }
            }
            try
            {
                SerialPort port = new SerialPort(portName);
                port.ReadTimeout = port.WriteTimeout = 2000;
                port.Open();
                vi = Add(port);
                return ViStatus.VI_SUCCESS;
            }
            catch (Exception)
            {
                lock (Sync)
                {
                    Locked.Remove(portName);
                    Monitor.PulseAll(Sync);
                }
                return ViStatus.VI_ERROR_RSRC_NFOUND;
            }
        }

        private static ViStatus Io(ViSession vi, Action<SerialPort> action)
        {
            SerialPort port = Get<SerialPort>(vi);
            if (port == null)
                return ViStatus.VI_ERROR_INV_OBJECT;
            try
            {
                action(port);
                return ViStatus.VI_SUCCESS;
            }
            catch (Exception E)
            {
                return E is TimeoutException ? ViStatus.VI_ERROR_TMO : ViStatus.VI_ERROR_IO;
            }
        }

        // VI_ATTR_TMO_VALUE, the one attribute: the I/O timeout in ms.
        public static ViStatus SetAttribute(ViSession vi, ViAttr attribute, int value)
        {
            return Io(vi, port => port.ReadTimeout = port.WriteTimeout = value);
        }

        // Writes text and reads one reply line, without its "\n": "%T", the one format used.
        public static ViStatus Queryf(ViSession vi, string text, string format, StringBuilder reply)
        {
            return Io(vi, port =>
            {
                port.Write(text);
                reply.Clear().Append(port.ReadLine());
            });
        }

        public static ViStatus Write(ViSession vi, byte[] buffer, uint count, out uint retCount)
        {
            ViStatus status = Io(vi, port => port.Write(buffer, 0, (int)count));
            retCount = status == ViStatus.VI_SUCCESS ? count : 0;
            return status;
        }

        public static ViStatus Close(ViSession vi)
        {
            lock (Sync)
            {
                object session;
                if (!Sessions.Remove(vi.Id, out session))
                    return ViStatus.VI_ERROR_INV_OBJECT;
                SerialPort port = session as SerialPort;
                if (port != null)
                {
                    port.Close();
                    Locked.Remove(port.PortName);
                    Monitor.PulseAll(Sync);
                }
                return ViStatus.VI_SUCCESS;
            }
        }
    }
}
