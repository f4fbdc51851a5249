/*
 * Tests Win32SerialPort directly on a socat pair. Open sets 115200 baud and one stop bit. Write
 * sends a count of bytes. The port reports and reads the bytes the device sends. Waiting with
 * nothing to read fails at the read timeout. Opening a missing path fails, and so does reading
 * after Close.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using VelreNor.IO;
using Xunit;

namespace VelreNor.Tests
{
	public class Win32SerialPortTests
	{
		[Fact]
		public void WritesReachTheDeviceAndItsBytesAreRead()
		{
			using (NullModem modem = new NullModem())
			{
				Win32SerialPort port = new Win32SerialPort(modem.Near);
				port.Open();
				string settings = modem.NearSettings();
				Assert.Contains("speed 115200 baud", settings);
				// Near starts with two stop bits, so seeing -cstopb proves that Open changed it to
				// one.
				Assert.Contains(" -cstopb ", settings);
				byte[] written = Encoding.ASCII.GetBytes("ping");
				// Write takes a buffer and a byte count and returns true when the bytes went out.
				Assert.True(port.Write(written, 4));
				Assert.Equal("ping", modem.Receive(4));

				modem.Send("hello");
				port.SetReadTimeout(5000);
				// Both calls return the 5 bytes the device sent before Read takes them.
				Assert.Equal(5, port.BlockUntilBytesAvailable(10));
				Assert.Equal(5, port.BytesAvailable());
				byte[] buffer = new byte[5];
				uint read;
				// Read reports through read how many bytes it placed in the buffer.
				Assert.True(port.Read(buffer, 5, out read));
				Assert.Equal(5u, read);
				Assert.Equal("hello", Encoding.ASCII.GetString(buffer));
				port.Close();
			}
		}

		[Fact]
		public void WaitingWithNothingToReadTimesOut()
		{
			using (NullModem modem = new NullModem())
			{
				Win32SerialPort port = new Win32SerialPort(modem.Near);
				port.Open();
				port.SetReadTimeout(300);
				Stopwatch waited = Stopwatch.StartNew();
				Assert.Throws<IOException>(delegate { port.BlockUntilBytesAvailable(20); });
				// The IOException must not come before the 300 ms read timeout has passed.
				Assert.True(waited.ElapsedMilliseconds >= 300);
				port.Close();
			}
		}

		[Fact]
		public void OpeningAMissingDeviceFails()
		{
			Win32SerialPort port = new Win32SerialPort("/tmp/no-such-velrenor-port");
			IOException error = Assert.Throws<IOException>(delegate { port.Open(); });
			// Opening a missing device throws an IOException that carries this exact message.
			Assert.Equal("Could not open port.", error.Message);
		}

		[Fact]
		public void ReadingAfterCloseFails()
		{
			using (NullModem modem = new NullModem())
			{
				Win32SerialPort port = new Win32SerialPort(modem.Near);
				port.Open();
				port.Close();
				uint read;
				// Once closed, a read throws IOException.
				Assert.Throws<IOException>(delegate { port.Read(new byte[1], 1, out read); });
			}
		}
	}
}
