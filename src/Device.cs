/*
 * Wraps one VISA session to the instrument at the given address. The constructor opens it and sets
 * IsOpened, Read sends a query and returns the text reply, and Write sends a command with no
 * reply. Read and Write do nothing while IsOpened is false, and the finalizer releases the
 * session. Writes from all instances share one static lock.
 */
using System; 
using System.Text; 
using System.Threading; 
using System.IO.Ports; 
using MiVisa;
 
namespace ECC_Control 
{ 
    [Serializable]
    class Device
    {
        public bool IsOpened;
 
        private static object WriteLock = new object();

        ViSession rsrc, session;
        ViStatus status;

        public Device(String address)
        {
            IsOpened = false; 
            // IsOpened was set to false on the line above, so this check always passes.
            if (!IsOpened)
            {
                try
                {
                    StringBuilder reply = new StringBuilder(100);
                    status = Visa.GetDefaultRM(out session);
                    // Allows 3000 ms to obtain the exclusive lock.
                    status = Visa.Open(session, address, ViAccessMode.VI_EXCLUSIVE_LOCK, 3000, out rsrc);
                    IsOpened = status == ViStatus.VI_SUCCESS;
                    status = Visa.Queryf(rsrc, "*IDN?\n", "%T", reply);
                }
                catch (Exception E)
                {
                    Console.WriteLine(string.Format("get an exception when open com port: {0}", E));
                }
            }
                
        }
        /// <summary>
        /// Closes the resource and the session only if opening succeeded. This runs when the object
        /// is garbage collected, not at a predictable time.
        /// </summary>
        ~Device()
        {
            if (IsOpened)
            {
                Console.WriteLine("Port closed");
                Visa.Close(rsrc);
                Visa.Close(session);
                IsOpened = false;
            }
        }
        /// <summary>
        /// A newline is appended to s. Returns null if the device is not open, if the query fails,
        /// or if it throws.
        /// </summary>
        public string Read( string s)
        {
            if (!IsOpened)
                return null;
            string msg = null;
            try
            {
                StringBuilder reply = new StringBuilder(100);
                status = Visa.Queryf(rsrc, s+"\n", "%T", reply);
                if (status == ViStatus.VI_SUCCESS)
                    msg = reply.ToString();
            }
            catch (Exception E)
            {
                Console.WriteLine(String.Format("Read device catch exception: {0}", E));
                msg = null;
            }
            return msg;
        }
        public void Write(string s)
        {
            if (!IsOpened)
                return;

            uint retCount;

            // The lock is static, so writes from every Device are serialized, each one after a 5
            // ms pause.
            lock(WriteLock)
            {
                Thread.Sleep(5);
                s = s + "\n";
                try
                {
                    // The ASCII encoding yields one byte per character, so s.Length equals the
                    // byte count.
                    status = Visa.Write(rsrc, Encoding.ASCII.GetBytes(s), (uint)s.Length, out retCount);
                }
                catch (Exception E)
                {
                    Console.WriteLine(String.Format("Write device exception: {0}", E));
                }
            }
        }

    }

}
