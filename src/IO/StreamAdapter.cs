/*
 * Adapts a Stream to delegates that a subclass sets in its constructor. Open, Read, Write, Flush,
 * Dispose and setting ReadTimeout each pass straight to one of them, and the Logging event hands
 * its subscriptions to a Logger that subclasses log through. The stream says it can read, write
 * and time out but not seek, so Length, Position, Seek and SetLength throw NotSupportedException.
 */
using System;
using System.IO;
using VelreNor.Util;

namespace VelreNor.IO
{
	/// <summary>
	/// A Stream whose work is done by the delegates that a subclass sets in its constructor. It
	/// cannot seek.
	/// </summary>
	public class StreamAdapter : Stream
	{
		protected Logger logger = new Logger();
		public event LogHandler Logging
		{
			add { logger.Logging += value; } 
			// ReSharper disable once DelegateSubtraction
			remove { logger.Logging -= value; }
		}

		/// <summary>
		/// Open, Read, Write, Dispose and the ReadTimeout setter call their delegate with no null
		/// check, so a subclass must set all of them except OnFlush, which Flush may skip.
		/// </summary>
		protected Action OnOpen { get; set; }
		protected Action OnClose { get; set; }
		protected Func<byte[], int, int, int> OnRead { get; set; }
		protected Action<byte[], int, int> OnWrite { get; set; }
		protected Action OnFlush { get; set; }
		protected Action<int> OnReadTimeoutSet { get; set; }

		private int readTimeout;

		public void Open()
		{
			OnOpen();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return OnRead(buffer, offset, count);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			OnWrite(buffer, offset, count);
		}

		public override void Flush()
		{
			if (OnFlush != null) { OnFlush(); }
		}

		public override bool CanTimeout
		{
			get { return true; }
		}

		/// <summary>
		/// The getter returns the stored value and never asks the subclass, so it shows the last
		/// value set, starting at 0.
		/// </summary>
		public override int ReadTimeout
		{
			get { return readTimeout; }
			set
			{
				readTimeout = value;
				OnReadTimeoutSet(value);
			}
		}

		/// <summary>
		/// OnClose runs only when disposing is true, which is the case for Dispose and Close but
		/// not for a finalizer.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing) { OnClose(); }
			base.Dispose(disposing);
		}

		public override bool CanRead
		{
			get { return true; }
		}

		public override bool CanWrite
		{
			get { return true; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override long Length
		{
			get { throw new NotSupportedException(); }
		}

		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}
	}
}
