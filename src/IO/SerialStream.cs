/*
 * Adapts a Win32SerialPort to StreamAdapter's OnOpen, OnClose, OnRead, OnWrite and
 * OnReadTimeoutSet delegates, which the constructor binds. Nothing touches the port until the open
 * delegate runs DoOpen. DoOpen creates and opens the port, forwards its log items, and drains
 * stale input before returning. DoRead and DoWrite copy between the caller's buffer at an offset
 * and a temporary array, because the port methods take a whole array and a count.
 */
using System;
using System.IO;
using System.IO.Ports;
using VelreNor.Util;

namespace VelreNor.IO
{
    public class SerialStream : StreamAdapter
    {
        private string location;
        private Win32SerialPort serialPort;

        public static readonly int DefaultBaudRate = 115200;
        public static readonly Parity DefaultParity = Parity.None;
        public static readonly int DefaultDataBits = 8;
        public static readonly StopBits DefaultStopBits = StopBits.One;
        public static readonly Handshake DefaultHandshake = Handshake.None;
        private static readonly byte[] CrLn = new byte[] { 13, 10 }; // Use instead of environment newline to be actual newline.

        public string Location
        {
            get { return location; }
        }

        public SerialStream(string location)
        {
            logger.Source = this;
            this.location = location;

            #region anonymous delegate assignments

            // The port object is created only by DoOpen, so the close, read, write and
            // read-timeout delegates all need the open delegate to have run first.
            OnOpen = delegate { DoOpen(); };
            OnClose = delegate { serialPort.Close(); };
            OnRead = delegate(byte[] buffer, int pos, int len) { return DoRead(buffer, pos, len); };
            OnWrite = delegate(byte[] buffer, int pos, int len) { DoWrite(buffer, pos, len); };
            OnFlush = null;
            OnReadTimeoutSet = delegate(int value) { serialPort.SetReadTimeout(value); };

            #endregion
        }

        private void DoOpen()
        {
            try
            {
                logger.Log("OpeningPort", "PortName:\"{0}\"", location);
                // A new port object is made on every open, so its read timeout starts at 0,
                // whatever was set before.
                serialPort = new Win32SerialPort(location);
                serialPort.Logging += SerialPort_Logging;
                serialPort.Open();

                logger.Log("FlushingBuffers");
                //Watch out for the small chance of a very noisy device. We need to forcibly break out of this loop after a while.
                long bytesReadTotal = 0;
                // Each try ends after 100 ms or when a call throws. With the new port's timeout at
                // 0, a quiet port makes BlockUntilBytesAvailable sleep 50 ms once and then throw,
                // so a quiet open costs about 4 × 50 ms. A device that never stops sending is cut
                // off after about 4 × 100 ms.
                for (int trys = 0; trys < 4; trys++)
                {
                    // Timeout and zero-byte read exceptions are swallowed here, so they end only
                    // the current try and not the open.
                    try
                    {
                        int start = Environment.TickCount;
                        //for up to 0.1 seconds, keep pulling data out of the port
                        while (Environment.TickCount - start < 100)
                        {
                            //Expensive, but it's just for opening the port
                            //Block until we've got data
                            serialPort.BlockUntilBytesAvailable(50);
                            byte[] buffer = new byte[16];
                            UInt32 bytesRead;
                            serialPort.Read(buffer, (UInt32)buffer.Length, out bytesRead);
                            if (bytesRead == 0) { break; } //shouldn't happen since we checked, but don't want to do this forever.
                            bytesReadTotal += bytesRead;
                        }
                    }
                    catch (Exception) { }
                }
                logger.Log("BuffersFlushed", "BytesFlushed={0}", bytesReadTotal);
                logger.Log("PortOpened");
            }
            catch (Exception exc)
            {
                logger.LogError("PortOpenFailure", exc);
                if (serialPort != null) { serialPort.Close(); }
                throw;
            }
        }

        private void SerialPort_Logging(LogItem logItem)
        {
            logItem.AddParent("Win32SerialPort");
            logger.Log(logItem);
        }

        private void DoWrite(byte[] buffer, int pos, int len)
        {
            // The port's Write has no offset, so the slice is copied out first: pos 4 and len 3
            // send buffer[4], buffer[5] and buffer[6]. A len of 0 makes Write throw an
            // IOException.
            byte[] realBuffer = new byte[len];
            Array.Copy(buffer, pos, realBuffer, 0, len);
            bool success = serialPort.Write(realBuffer, (uint)len);
            logger.LogFine("WriteComplete", "success={0}, buffer.length={1}, pos={2}, len={3}", success, buffer.Length, pos, len);
            if (!success) { throw new IOException("Write operation failed."); }
        }

        private int DoRead(byte[] buffer, int pos, int len)
        {
            int bytesAvailable = serialPort.BlockUntilBytesAvailable(50);
            // Never asks for more than the driver reports as queued. With 40 bytes queued and len
            // 16, this call reads 16 and leaves 24 for the next call. With len 0, toRead is 0 and
            // Read throws its zero-bytes error.
            int toRead = Math.Min(bytesAvailable, len);
            byte[] realBuffer = new byte[toRead];
            uint bytesRead;
            bool success = serialPort.Read(realBuffer, (uint)toRead, out bytesRead);
            logger.LogFine("ReadComplete", "success={0}, buffer.length={1}, toRead={2}, bytesRead={3}", success, buffer.Length, toRead, bytesRead);
            if (!success) { throw new IOException("Read operation failed."); }
            // Only the bytes actually read are copied to buffer at pos, and that count is
            // returned.
            Array.Copy(realBuffer, 0, buffer, pos, bytesRead);
            return (int)bytesRead;
        }
    }
}
