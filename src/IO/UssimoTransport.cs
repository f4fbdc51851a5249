/*
 * Turns a byte stream into text lines and back. Start queues one thread-pool read, and
 * ProcessBuffer queues the next read only after it has split the current one into lines. As a
 * result, one read is pending at a time, and the shared buffer and StringBuilder are used by one
 * read at a time. WriteLine queues lines that a single work item sends as UTF-8 with CRLF. End of
 * stream, any read or write failure, or Dispose closes the stream once and raises Closed with the
 * exception or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using VelreNor.Util;

namespace VelreNor.IO
{
	public class UssimoTransport : IDisposable
	{
		protected Logger logger = new Logger();
		public event LogHandler Logging
		{
			add { logger.Logging += value; } 
			// ReSharper disable once DelegateSubtraction
			remove { logger.Logging -= value; }
		}


		public event Action<DateTime, string> LineArrived;
		public event Action<Exception> Closed;

		object locker = new object();
		byte[] buffer = new byte[65536];
		StringBuilder sb = new StringBuilder();
		Queue<string> lineQueue = new Queue<string>();
		// Set while a work item is sending lineQueue; guarded by lineQueue.
		bool sending;

		bool disposed;
		Stream stream;

		public UssimoTransport(Stream stream)
		{
			logger.Source = this;
			this.stream = stream;
		}

		public void Start()
		{
			logger.Log("Start");
			DoRead();
		}

		void DoRead()
		{
			lock (locker)
			{
				//Make sure it's not disposed
				if (disposed) { return; }

				ThreadPooling.QueueUserWorkItem(delegate
				{
					try
					{
						int bytesRead = stream.Read(buffer, 0, buffer.Length);
						// A zero-byte read means the stream ended. ProcessBuffer(0) then does
						// nothing, and its DoRead call returns because disposed is set.
						if (bytesRead <= 0) { DoDispose(null); }

						//Do whatever you do with the data
						ProcessBuffer(bytesRead);
					}
					catch (Exception exc)
					{
						DoDispose(exc);
					}
				});
			}
		}
		void ProcessBuffer(int bytesRead)
		{
			lock (locker)
			{
				for (int i = 0; i < bytesRead; i++)
				{
					// Each byte becomes one char, so a multi-byte UTF-8 character arrives as
					// several chars, unlike the UTF-8 that WriteLine sends.
					char c = (char)(buffer[i]);

					if (c == '\r' || c == '\n')
					{
						// CR and LF each end a line, and empty lines are dropped. AB followed by
						// CR LF raises the single line AB. Text with no terminator stays in sb
						// until a later read ends it.
						if (sb.Length > 0)
						{
							string msg = sb.ToString();
							logger.LogFine("LineArrived", msg);
							if (LineArrived != null)
							{
								// Handlers run on the reading thread while locker is held, and
								// their exceptions go to ThreadPooling's event.
								ThreadPooling.ExecuteSynchronously(delegate
								{
									LineArrived(DateTime.Now, msg);
								});
							}
							sb.Length = 0;
						}
					}
					else
					{
						sb.Append(c);
					}
				}
			}

			DoRead();
		}

		public void WriteLine(string nextLine)
		{
			lock (lineQueue)
			{
				lineQueue.Enqueue(nextLine);
				// One work item at a time sends the queued lines, in order.
				if (sending) { return; }
				sending = true;
			}
			ThreadPooling.QueueUserWorkItem(delegate
				{
					while (true)
					{
						string transmitting;
						lock (lineQueue)
						{
							if (lineQueue.Count == 0) { sending = false; return; }
							transmitting = lineQueue.Dequeue();
						}
						logger.LogFine("SendingLine", transmitting);
						byte[] bytes = Encoding.UTF8.GetBytes(transmitting + "\r\n");
						try
						{
							stream.Write(bytes, 0, bytes.Length);
						}
						catch (Exception exc)
						{
							DoDispose(exc);
						}
					}
				});
		}
		void DoDispose(Exception exc)
		{
			lock (locker)
			{
				if (disposed) { return; }
				disposed = true;
				stream.Dispose();
				if (Closed != null) { Closed(exc); }
			}
		}

		public void Dispose()
		{
			DoDispose(null);
		}
	}
}
