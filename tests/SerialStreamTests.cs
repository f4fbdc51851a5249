/*
 * Runs SerialStream against a socat null-modem pair: bytes written at an offset reach the device,
 * and device bytes come back into an offset buffer. A read fails once the stream is closed, or at
 * the default timeout with nothing waiting. Opening a missing path logs an error item, and a
 * UssimoTransport over the stream splits the incoming lines and sends a line with CR LF.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using VelreNor.IO;
using VelreNor.Util;
using Xunit;

namespace VelreNor.Tests
{
	public class SerialStreamTests
	{
		[Fact]
		public void WritesReadsAndCloses()
		{
			using (NullModem modem = new NullModem())
			{
				SerialStream stream = new SerialStream(modem.Near);
				stream.Open();
				// Only bytes 2 to 5 of "xxping" are sent, so the device seeing "ping" shows that
				// the offset and count are kept.
				stream.Write(Encoding.ASCII.GetBytes("xxping"), 2, 4);
				Assert.Equal("ping", modem.Receive(4));

				// Set before Send, so the read below can wait up to 5 seconds for "pong" instead
				// of failing at the default timeout.
				stream.ReadTimeout = 5000;
				modem.Send("pong");
				byte[] buffer = new byte[10];
				// All four bytes are expected from this one call, placed from index 1 of the
				// buffer.
				int read = stream.Read(buffer, 1, 9);
				Assert.Equal("pong", Encoding.ASCII.GetString(buffer, 1, read));

				stream.Close();
				Assert.Throws<IOException>(delegate { stream.Read(buffer, 0, 1); });
			}
		}

		[Fact]
		public void ReadWithNothingWaitingFailsAtTheDefaultTimeout()
		{
			using (NullModem modem = new NullModem())
			{
				SerialStream stream = new SerialStream(modem.Near);
				stream.Open();
				Assert.Throws<IOException>(delegate { stream.Read(new byte[1], 0, 1); });
				stream.Close();
			}
		}

		[Fact]
		public void OpeningAMissingPortLogsTheFailure()
		{
			// The path does not exist, so Open throws and the failure must still have reached the
			// stream's Logging subscribers.
			SerialStream stream = new SerialStream("/tmp/no-such-velrenor-port");
			List<LogItem> items = new List<LogItem>();
			stream.Logging += delegate(LogItem item) { items.Add(item); };
			Assert.Throws<IOException>(delegate { stream.Open(); });
			LogItem failure = items.Find(delegate(LogItem item) { return item.Category == "PortOpenFailure"; });
			Assert.True(failure.Error);
			// The first item that has a source path names Win32SerialPort, so items from the inner
			// port reach the stream's subscribers with their origin.
			Assert.Equal("Win32SerialPort", items.Find(delegate(LogItem item) { return item.SourcePath != null; }).SourcePath);
		}

		[Fact]
		public void TransportCarriesLinesBothWays()
		{
			using (NullModem modem = new NullModem())
			{
				SerialStream stream = new SerialStream(modem.Near);
				stream.Open();
				// With an infinite timeout the transport's reads wait through the quiet gaps
				// between the test's steps instead of closing.
				stream.ReadTimeout = SerialPort.InfiniteTimeout;
				UssimoTransport transport = new UssimoTransport(stream);
				// Lines are raised away from the test thread, and TryTake lets the test wait up to
				// 5 seconds for each one.
				BlockingCollection<string> lines = new BlockingCollection<string>();
				List<Exception> closes = new List<Exception>();
				transport.LineArrived += delegate(DateTime time, string line) { lines.Add(line); };
				transport.Closed += delegate(Exception exc) { closes.Add(exc); };
				transport.Start();

				// CR, LF and CR LF each end a line; the CR LF pair after "three" gives one line,
				// not an extra one.
				modem.Send("one\rtwo\nthree\r\n");
				string line;
				foreach (string expected in new string[] { "one", "two", "three" })
				{
					Assert.True(lines.TryTake(out line, 5000));
					Assert.Equal(expected, line);
				}

				transport.WriteLine("x");
				Assert.Equal("x\r\n", modem.Receive(3));

				transport.Dispose();
				// Dispose raises Closed exactly once, with null for a normal end.
				Assert.Equal(new Exception[] { null }, closes);
			}
		}
	}
}
