/*
 * Drives UssimoTransport over in-memory streams. RunToClose starts a transport and waits for
 * Closed, which is raised when a read reaches the end of the stream or throws, and the lines and
 * Closed value it records are checked afterwards. The other tests cover a LineArrived handler that
 * throws, the order of written lines, and a read that fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using VelreNor.IO;
using VelreNor.Util;
using Xunit;

namespace VelreNor.Tests
{
	public class UssimoTransportTests
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so these start empty and unset every time.
		/// </summary>
		List<string> lines = new List<string>();
		Exception closedWith;
		ManualResetEvent closed = new ManualResetEvent(false);

		/// <summary>
		/// A MemoryStream's Read returns 0 at its end, which is what ends the transport here.
		/// </summary>
		void RunToClose(Stream stream)
		{
			UssimoTransport transport = new UssimoTransport(stream);
			transport.LineArrived += delegate(DateTime time, string line) { lines.Add(line); };
			transport.Closed += delegate(Exception exc) { closedWith = exc; closed.Set(); };
			transport.Start();
			Assert.True(closed.WaitOne(5000), "Closed was not raised");
		}

		[Fact]
		public void SplitsLinesDropsEmptyOnesAndClosesAtTheEnd()
		{
			// The 65536-byte read buffer fills in the middle of "split", so it comes in two reads.
			string text = "a {0} b\r\n" + new string('\n', 65536 - 9 - 3) + "split\r\n";
			RunToClose(new MemoryStream(Encoding.ASCII.GetBytes(text)));
			// "a {0} b" comes through unchanged, so line text is not used as a format, and the
			// 65524 empty lines give no lines at all.
			Assert.Equal(new string[] { "a {0} b", "split" }, lines);
			Assert.Null(closedWith);
		}

		[Fact]
		public void AFailingHandlerDoesNotStopTheLines()
		{
			List<Exception> unhandled = new List<Exception>();
			Action<Exception> collect = delegate(Exception exc) { unhandled.Add(exc); };
			// The event is static and shared by every test, so the handler is removed in finally
			// even if an assertion fails.
			ThreadPooling.UnhandledThreadPoolException += collect;
			try
			{
				UssimoTransport transport = new UssimoTransport(new MemoryStream(Encoding.ASCII.GetBytes("boom\nnext\n")));
				transport.LineArrived += delegate(DateTime time, string line)
				{
					if (line == "boom") { throw new InvalidOperationException(line); }
					lines.Add(line);
				};
				transport.Closed += delegate(Exception exc) { closed.Set(); };
				transport.Start();
				Assert.True(closed.WaitOne(5000), "Closed was not raised");
			}
			finally
			{
				ThreadPooling.UnhandledThreadPoolException -= collect;
			}
			// The handler's exception reaches the event exactly once, and the line after it is
			// still delivered.
			Assert.Equal("boom", Assert.Single(unhandled).Message);
			Assert.Equal(new string[] { "next" }, lines);
		}

		/// <summary>
		/// Holds back the line "first" for a while, so that a second sender would overtake it.
		/// </summary>
		class SlowFirstLine : MemoryStream
		{
			/// <summary>
			/// The delay only happens when "first\r\n" arrives in a single Write call.
			/// </summary>
			public override void Write(byte[] buffer, int offset, int count)
			{
				if (Encoding.ASCII.GetString(buffer, offset, count) == "first\r\n") { Thread.Sleep(300); }
				base.Write(buffer, offset, count);
			}
		}

		[Fact]
		public void LinesAreSentInTheOrderWritten()
		{
			SlowFirstLine stream = new SlowFirstLine();
			UssimoTransport transport = new UssimoTransport(stream);
			transport.WriteLine("first");
			transport.WriteLine("second");
			// Polls because the writes can finish after WriteLine returns; 15 is 7 bytes for
			// "first\r\n" plus 8 for "second\r\n".
			for (int waited = 0; stream.Length < 15 && waited < 5000; waited += 10) { Thread.Sleep(10); }
			Assert.Equal("first\r\nsecond\r\n", Encoding.ASCII.GetString(stream.ToArray()));
		}

		[Fact]
		public void AFailingReadClosesWithItsException()
		{
			MemoryStream stream = new MemoryStream();
			// Reading a disposed MemoryStream throws ObjectDisposedException, which Closed must
			// pass on in place of null.
			stream.Dispose();
			RunToClose(stream);
			Assert.IsType<ObjectDisposedException>(closedWith);
		}
	}
}
