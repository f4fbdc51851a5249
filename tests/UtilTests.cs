/*
 * Checks the Util pieces on their own. Log items from Win32SerialPort reach its subscribers, and a
 * LogItem builds its source path from the parents added to it and prints itself on one line.
 * Tracer.Serialise writes each kind of value as JSON-like text, and ThreadPooling passes
 * exceptions thrown by synchronous and queued work to its static event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using VelreNor.IO;
using VelreNor.Util;
using Xunit;

namespace VelreNor.Tests
{
	public class UtilTests
	{
		[Fact]
		public void PortLogsReachItsSubscribers()
		{
			// The port is never opened; SetReadTimeout alone is enough to produce a log item.
			Win32SerialPort port = new Win32SerialPort("unused");
			List<LogItem> items = new List<LogItem>();
			port.Logging += delegate(LogItem item) { items.Add(item); };
			port.SetReadTimeout(250);
			LogItem logged = Assert.Single(items);
			Assert.Same(port, logged.Source);
			Assert.Equal("ReadTimeoutAdjusted", logged.Category);
			Assert.Equal("value:250", logged.Message);
		}

		[Fact]
		public void LogItemPathsAndText()
		{
			LogItem item = new LogItem();
			// Each AddParent goes in front of the path, so adding Valve, Pump, then Plant reads
			// Plant.Pump.Valve.
			item.AddParent("Valve");
			item.AddParent("Pump");
			item.AddParent("Plant");
			Assert.Equal("Plant.Pump.Valve", item.SourcePath);

			item.Timestamp = new DateTime(2010, 3, 5, 14, 7, 9, 123);
			item.Category = "Opened";
			item.Message = "ok";
			// The line is the time as HH:mm:ss.fff, the path padded to 35 columns, the category in
			// quotes, then the message.
			Assert.Equal("14:07:09.123 " + "Plant.Pump.Valve".PadRight(35) + " \"Opened\" ok", item.ToString());
		}

		/// <summary>
		/// Hidden is marked DoNotTrace, Broken throws from its getter, and Other lets the test
		/// build a cycle.
		/// </summary>
		public class Sample
		{
			public int X { get { return 1; } }
			[DoNotTrace]
			public string Hidden { get { return "h"; } }
			public string Broken { get { throw new InvalidOperationException(); } }
			public Sample Other { get; set; }
		}

		[Fact]
		public void SerialiseCoversEachKindOfValue()
		{
			Assert.Equal("null", Tracer.Serialise(null));
			Assert.Equal("\"a\"", Tracer.Serialise("a"));
			Assert.Equal("[ ]", Tracer.Serialise(new int[0]));
			Assert.Equal("[ 1, \"b\" ]", Tracer.Serialise(new ArrayList { 1, "b" }));
			Assert.Equal("{ }", Tracer.Serialise(new Hashtable()));
			Assert.Equal("{ \"k\" : 2 }", Tracer.Serialise(new Dictionary<string, int> { { "k", 2 } }));
			Assert.Equal("42", Tracer.Serialise(42));
			// The milliseconds are dropped: 14:07:09.123 is written as 14:07:09.
			Assert.Equal("\"2010-03-05T14:07:09\"", Tracer.Serialise(new DateTime(2010, 3, 5, 14, 7, 9, 123)));
			Sample parent = new Sample();
			parent.Other = new Sample();
			parent.Other.Other = parent;
			// Hidden is left out and Broken shows as null. Inner Other points back to parent, and
			// that back-reference is written as null, so the cycle does not recurse.
			Assert.Equal("{ \"X\" : 1, \"Broken\" : null, \"Other\" : { \"X\" : 1, \"Broken\" : null, \"Other\" : null } }", Tracer.Serialise(parent));
		}

		[Fact]
		public void ThrownWorkReachesTheEvent()
		{
			List<Exception> unhandled = new List<Exception>();
			ManualResetEvent queuedFailed = new ManualResetEvent(false);
			// The lock is needed because the queued failure arrives on a pool thread; the event
			// lets the test wait for it.
			Action<Exception> collect = delegate(Exception exc) { lock (unhandled) { unhandled.Add(exc); } if (exc.Message == "queued") { queuedFailed.Set(); } };
			ThreadPooling.UnhandledThreadPoolException += collect;
			try
			{
				ThreadPooling.ExecuteSynchronously(delegate { throw new InvalidOperationException("synchronous"); });
				// The synchronous failure has reached the event before ExecuteSynchronously
				// returns, so it can be checked at once.
				Assert.Equal("synchronous", Assert.Single(unhandled).Message);
				ThreadPooling.QueueUserWorkItem(delegate { throw new InvalidOperationException("queued"); });
				Assert.True(queuedFailed.WaitOne(5000));
			}
			finally
			{
				ThreadPooling.UnhandledThreadPoolException -= collect;
			}
		}
	}
}
