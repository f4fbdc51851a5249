/*
 * Opens and drives a serial port directly through kernel32 calls. Open must run first. It opens
 * the device exclusively and sets 115200 baud, no parity, eight data bits and one stop bit with
 * RTS and DTR off. It then logs the port's existing timeouts and purges both buffers. Input is
 * taken by polling the driver's input-queue count in BlockUntilBytesAvailable and then calling
 * ReadFile. Writes go through WriteFile and must complete in full. Close marks the object closed,
 * after which Read and BlockUntilBytesAvailable throw.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using VelreNor.Util;

namespace VelreNor.IO
{
	public class Win32SerialPort
	{

		protected Logger logger = new Logger();
		/// <summary>
		/// Subscriptions pass straight to the internal logger, so handlers receive every item this
		/// object logs.
		/// </summary>
		public event LogHandler Logging
		{
			add { logger.Logging += value; } 
			// ReSharper disable once DelegateSubtraction
			remove { logger.Logging -= value; }
		}



		#region Kernel32 Interop


		/// <summary>
		/// Mirrors the native device-control block field by field in sequential layout, so
		/// GetCommState and SetCommState can fill and read it. The native bit-field word is held in
		/// Flags and reached through the properties below.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct DCB
		{
			internal UInt32 DCBLength;
			internal UInt32 BaudRate;
			/// <summary>
			/// A single 32-bit word holds every boolean and multi-bit setting. The static masks and
			/// sections below give each setting its bit position.
			/// </summary>
			System.Collections.Specialized.BitVector32 Flags;
			[CLSCompliant(false)]
			private UInt16 wReserved;
			internal UInt16 XonLim;
			internal UInt16 XoffLim;
			internal Byte ByteSize;
			internal Byte Parity;
			internal Byte StopBits;
			internal Char XonChar;
			internal Char XoffChar;
			internal Char ErrorChar;
			internal Char EofChar;
			internal Char EvtChar;
			[CLSCompliant(false)]
			private UInt16 wReserved1;
			private static readonly int fBinary;
			private static readonly int fParity;
			private static readonly int fOutxCtsFlow;
			private static readonly int fOutxDsrFlow;
			private static readonly System.Collections.Specialized.BitVector32.Section fDtrControl;
			private static readonly int fDsrSensitivity;
			private static readonly int fTXContinueOnXoff;
			private static readonly int fOutX;
			private static readonly int fInX;
			private static readonly int fErrorChar;
			private static readonly int fNull;
			private static readonly System.Collections.Specialized.BitVector32.Section fRtsControl;
			private static readonly int fAbortOnError;

			/// <summary>
			/// Masks are built in bit order: Binary bit 0, CheckParity 1, OutxCtsFlow 2,
			/// OutxDsrFlow 3, then bits 4 and 5 skipped for DTR. DsrSensitivity takes 6, followed
			/// by TxContinueOnXoff, OutX, InX, ReplaceErrorChar and Null through 11. Bits 12 and 13
			/// are skipped for RTS, and AbortOnError takes 14. Each CreateMask call returns the
			/// next bit above the mask it is given, so an extra or missing call shifts every later
			/// flag.
			/// </summary>
			static DCB()
			{
				// Bool fields.
				fBinary = System.Collections.Specialized.BitVector32.CreateMask();
				fParity = System.Collections.Specialized.BitVector32.CreateMask(fBinary);
				fOutxCtsFlow = System.Collections.Specialized.BitVector32.CreateMask(fParity);
				fOutxDsrFlow = System.Collections.Specialized.BitVector32.CreateMask(fOutxCtsFlow);
				int previousMask = System.Collections.Specialized.BitVector32.CreateMask(fOutxDsrFlow);
				previousMask = System.Collections.Specialized.BitVector32.CreateMask(previousMask);
				fDsrSensitivity = System.Collections.Specialized.BitVector32.CreateMask(previousMask);
				fTXContinueOnXoff = System.Collections.Specialized.BitVector32.CreateMask(fDsrSensitivity);
				fOutX = System.Collections.Specialized.BitVector32.CreateMask(fTXContinueOnXoff);
				fInX = System.Collections.Specialized.BitVector32.CreateMask(fOutX);
				fErrorChar = System.Collections.Specialized.BitVector32.CreateMask(fInX);
				fNull = System.Collections.Specialized.BitVector32.CreateMask(fErrorChar);
				previousMask = System.Collections.Specialized.BitVector32.CreateMask(fNull);
				previousMask = System.Collections.Specialized.BitVector32.CreateMask(previousMask);
				fAbortOnError = System.Collections.Specialized.BitVector32.CreateMask(previousMask);

				// Section fields.
				System.Collections.Specialized.BitVector32.Section previousSection =
					System.Collections.Specialized.BitVector32.CreateSection(1);
				previousSection = System.Collections.Specialized.BitVector32.CreateSection(1, previousSection);
				previousSection = System.Collections.Specialized.BitVector32.CreateSection(1, previousSection);
				previousSection = System.Collections.Specialized.BitVector32.CreateSection(1, previousSection);
				// Sections are laid over the same word. Four one-bit sections cover bits 0 to 3,
				// so this section, with maximum 2 and therefore two bits wide, lands on bits 4 and
				// 5, the gap left in the masks.
				fDtrControl = System.Collections.Specialized.BitVector32.CreateSection(2, previousSection);
				previousSection = System.Collections.Specialized.BitVector32.CreateSection(1, fDtrControl);
				previousSection = System.Collections.Specialized.BitVector32.CreateSection(1, previousSection);
				previousSection = System.Collections.Specialized.BitVector32.CreateSection(1, previousSection);
				previousSection = System.Collections.Specialized.BitVector32.CreateSection(1, previousSection);
				previousSection = System.Collections.Specialized.BitVector32.CreateSection(1, previousSection);
				previousSection = System.Collections.Specialized.BitVector32.CreateSection(1, previousSection);
				// Six one-bit sections cover bits 6 to 11, so this two-bit section with maximum 3
				// sits on bits 12 and 13. Its values 0 to 3 match the four RtsControl members.
				fRtsControl = System.Collections.Specialized.BitVector32.CreateSection(3, previousSection);
				previousSection = System.Collections.Specialized.BitVector32.CreateSection(1, fRtsControl);
			}


			public bool Binary
			{
				get { return Flags[fBinary]; }
				set { Flags[fBinary] = value; }
			}
			public bool CheckParity
			{
				get { return Flags[fParity]; }
				set { Flags[fParity] = value; }
			}
			public bool OutxCtsFlow
			{
				get { return Flags[fOutxCtsFlow]; }
				set { Flags[fOutxCtsFlow] = value; }
			}
			public bool OutxDsrFlow
			{
				get { return Flags[fOutxDsrFlow]; }
				set { Flags[fOutxDsrFlow] = value; }
			}
			/// <summary>
			/// The two-bit section is read as a plain integer, so only 0 to 2 map to named
			/// DtrControl members. A stored 3 comes back as an unnamed value.
			/// </summary>
			public DtrControl DtrControl
			{
				get { return (DtrControl)Flags[fDtrControl]; }
				set { Flags[fDtrControl] = (int)value; }
			}
			public bool DsrSensitivity
			{
				get { return Flags[fDsrSensitivity]; }
				set { Flags[fDsrSensitivity] = value; }
			}
			public bool TxContinueOnXoff
			{
				get { return Flags[fTXContinueOnXoff]; }
				set { Flags[fTXContinueOnXoff] = value; }
			}
			public bool OutX
			{
				get { return Flags[fOutX]; }
				set { Flags[fOutX] = value; }
			}
			public bool InX
			{
				get { return Flags[fInX]; }
				set { Flags[fInX] = value; }
			}
			public bool ReplaceErrorChar
			{
				get { return Flags[fErrorChar]; }
				set { Flags[fErrorChar] = value; }
			}
			public bool Null
			{
				get { return Flags[fNull]; }
				set { Flags[fNull] = value; }
			}
			public RtsControl RtsControl
			{
				get { return (RtsControl)Flags[fRtsControl]; }
				set { Flags[fRtsControl] = (int)value; }
			}
			public bool AbortOnError
			{
				get { return Flags[fAbortOnError]; }
				set { Flags[fAbortOnError] = value; }
			}
		}

		/// <summary>
		/// These are Win32 file flag values passed to CreateFile. Open uses only Normal.
		/// </summary>
		[Flags]
		public enum EFileAttributes : uint
		{
			Readonly = 0x00000001,
			Hidden = 0x00000002,
			System = 0x00000004,
			Directory = 0x00000010,
			Archive = 0x00000020,
			Device = 0x00000040,
			Normal = 0x00000080,
			Temporary = 0x00000100,
			SparseFile = 0x00000200,
			ReparsePoint = 0x00000400,
			Compressed = 0x00000800,
			Offline = 0x00001000,
			NotContentIndexed = 0x00002000,
			Encrypted = 0x00004000,
			Write_Through = 0x80000000,
			Overlapped = 0x40000000,
			NoBuffering = 0x20000000,
			RandomAccess = 0x10000000,
			SequentialScan = 0x08000000,
			DeleteOnClose = 0x04000000,
			BackupSemantics = 0x02000000,
			PosixSemantics = 0x01000000,
			OpenReparsePoint = 0x00200000,
			OpenNoRecall = 0x00100000,
			FirstPipeInstance = 0x00080000
		}

		[Flags]
		public enum EFileAccess : uint
		{
			GenericRead = 0x80000000,
			GenericWrite = 0x40000000,
			GenericExecute = 0x20000000,
			GenericAll = 0x10000000,
		}

		[Flags]
		public enum EFileShare : uint
		{
			None = 0x00000000,
			Read = 0x00000001,
			Write = 0x00000002,
			Delete = 0x00000004,
		}

		/// <summary>
		/// Open uses OpenExisting, so a port name that does not exist fails instead of creating
		/// anything.
		/// </summary>
		public enum ECreationDisposition : uint
		{
			New = 1,
			CreateAlways = 2,
			OpenExisting = 3,
			OpenAlways = 4,
			TruncateExisting = 5,
		}

		/// <summary>
		/// Values stored in the DCB's two-bit DTR section. Open sets Disable.
		/// </summary>
		public enum DtrControl
		{
			Disable,
			Enable,
			Handshake,
		}

		public enum RtsControl
		{
			Disable,
			Enable,
			Handshake,
			Toggle,
		}

		#region Struct Definitions


		/// <summary>
		/// Open reads this only to log the port's current timeouts; it never writes them back.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct COMMTIMEOUTS
		{
			public UInt32 ReadIntervalTimeout;         // Maximum time between read chars.
			public UInt32 ReadTotalTimeoutMultiplier;  // Multiplier of characters.
			public UInt32 ReadTotalTimeoutConstant;    // Constant in milliseconds.
			public UInt32 WriteTotalTimeoutMultiplier; // Multiplier of characters.
			public UInt32 WriteTotalTimeoutConstant;   // Constant in milliseconds.
		}

		/// <summary>
		/// Filled by ClearCommError. Only cbInQue, the count of bytes waiting in the input queue,
		/// is used.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct COMSTAT
		{
			public const uint fCtsHold = 0x1;
			public const uint fDsrHold = 0x2;
			public const uint fRlsdHold = 0x4;
			public const uint fXoffHold = 0x8;
			public const uint fXoffSent = 0x10;
			public const uint fEof = 0x20;
			public const uint fTxim = 0x40;

			public uint Flags;
			public uint cbInQue;
			public uint cbOutQue;
		}

		#endregion


		//DCB struct defined further up.
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool ReadFile(
			IntPtr hFile,                      // handle to file
			[Out] byte[] lpBuffer,          // data buffer
			UInt32 nNumberOfBytesToRead,  // number of bytes to read
			out UInt32 lpNumberOfBytesRead,  // number of bytes read
			IntPtr lpOverlapped    // overlapped buffer
			);

		[DllImport("kernel32.dll")]
		private static extern bool WriteFile(
			IntPtr hFile,                      // handle to file
			byte[] lpBuffer,                // data buffer
			UInt32 nNumberOfBytesToWrite,  // number of bytes to write
			out UInt32 lpNumberOfBytesWritten,  // number of bytes written
			IntPtr lpOverlapped    // overlapped buffer
			);

		//For getting the DCB struct from a COM port.
		[DllImport("kernel32.dll")]
		private static extern bool GetCommState(
			IntPtr hFile,      // handle to communications device
			ref DCB lpDCB     // device-control block
			);


		//For setting the DCB struct of a COM port.
		[DllImport("kernel32.dll")]
		private static extern bool SetCommState(
			IntPtr hFile,     // handle to communications device
			[In] ref DCB lpDCB    // device-control block
			);


		//Closes a generic handle.
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool CloseHandle(IntPtr handle);


		//For raising or lowering control lines.
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool EscapeCommFunction(IntPtr hFile, int dwFunc);


		[DllImport("kernel32", SetLastError = true)]
		public static extern IntPtr CreateFile(
			String lpFileName,            // file name
			EFileAccess dwDesiredAccess,           // access mode
			EFileShare dwShareMode,                // share mode
			IntPtr lpSecurityAttributes,  // SD
			ECreationDisposition dwCreationDisposition,           // how to create
			EFileAttributes dwFlagsAndAttributes,                 // file attributes
			IntPtr hTemplateFile          // handle to template file
			);


		[DllImport("kernel32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]    // Not strictly necessary in this case since bool is the default for the 
		// return type.
		private static extern bool ClearCommError(
			[In] IntPtr hFile,                  // handle to communications device
			[Out, Optional] out UInt32 lpErrors,  // error codes
			[Out, Optional] out COMSTAT lpStat          // communications status
			);


		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool SetCommTimeouts(
			IntPtr hFile,                        // handle to comm device
			ref COMMTIMEOUTS lpCommTimeouts            // time-out values
			);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool GetCommTimeouts(
			IntPtr hFile,                        // handle to comm device
			ref COMMTIMEOUTS lpCommTimeouts            // time-out values
			);

		/// <summary>
		/// Open passes both together to PurgeComm to discard pending output and input.
		/// </summary>
		private static readonly UInt32 PURGE_TXCLEAR = 0x4;
		private static readonly UInt32 PURGE_RXCLEAR = 0x8;

		/// <summary>
		/// The function discards all of the characters from the output or input buffer of a specified serial port. It can
		/// also terminate pending read or write operations on the serial port.
		/// http://msdn.microsoft.com/en-us/library/aa363428.aspx
		/// </summary>
		/// <returns>true if the functions succeeds.</returns>
		[DllImport("kernel32.dll", SetLastError = false)]
		private static extern bool PurgeComm(IntPtr hFile, UInt32 dwFlags);


		#endregion

		// constants for EscapeCommFunction
		private const int SETDTR = 5;
		/// <summary>
		/// SETDTR and CLRDTR are the EscapeCommFunction codes that On and Off use to raise and
		/// lower DTR.
		/// </summary>
		private const int CLRDTR = 6;
		// The native DCB's code for one stop bit; StopBits.One is 1, which natively means 1.5.
		private const Byte ONESTOPBIT = 0;

		/// <summary>
		/// Set only by Open and used by every later native call, so Open must succeed first.
		/// </summary>
		private IntPtr portHandle;
		/// <summary>
		/// Milliseconds that BlockUntilBytesAvailable waits before throwing. It starts at 0 and
		/// changes only through SetReadTimeout. SerialPort.InfiniteTimeout, which is -1, removes
		/// the limit.
		/// </summary>
		private int timeout;
		/// <summary>
		/// Set by Close. Once it is set, Read and BlockUntilBytesAvailable throw.
		/// </summary>
		private bool disposed;

		//Instantiated by some methods.
		DCB dcb = new DCB();
		/// <summary>
		/// dcb and commtimeouts are filled in place by Open's GetCommState and GetCommTimeouts
		/// calls.
		/// </summary>
		COMMTIMEOUTS commtimeouts = new COMMTIMEOUTS();
		private string port = String.Empty;


		/// <summary>
		/// The constructor to use to create a SerialPort instance for the given port string.
		/// </summary>
		/// <param name="portString"></param>
		public Win32SerialPort(string portString)
		{
			logger.Source = this;
			
			// Only stores the name; no device is touched until Open.
			port = portString;
		}

		public void Open()
		{
			// Adds the Win32 device-namespace prefix, so COM3 becomes \\.\COM3.
			string portName = @"\\.\" + port;
			logger.LogFine("OpeningPort", "PortName:\"{0}\"", portName);
			//These need to be set
			portHandle = CreateFile(
				portName,
				EFileAccess.GenericRead | EFileAccess.GenericWrite,    // read/write access
				EFileShare.None,    // Not shared
				IntPtr.Zero,              // default security attributes
				ECreationDisposition.OpenExisting,       // disposition
				EFileAttributes.Normal,  // file attributes
				IntPtr.Zero);              // do not copy file attributes
			// Either zero or -1, the Win32 invalid-handle value, means the open failed.
			if (portHandle == IntPtr.Zero || portHandle.ToString() == "-1") { throw new IOException("Could not open port."); }

			//Get state, change baud rate and parameters.
			GetCommState(portHandle, ref dcb);

			// Only these fields of the state read from the driver are changed, and the rest keep
			// the port's values. DTR and RTS are held off instead of being used for handshaking.
			dcb.RtsControl = RtsControl.Disable;
			dcb.DtrControl = DtrControl.Disable;

			dcb.BaudRate = 115200;
			// Parity.None is 0, which is also the native code for no parity, so a direct cast
			// works. StopBits needs its own constant, as noted above.
			dcb.Parity = (Byte)Parity.None;
			dcb.StopBits = ONESTOPBIT;
			dcb.ByteSize = 8;

			if (!SetCommState(portHandle, ref dcb))
			{
				throw new IOException("SetCommState failed.");
			}
			logger.LogFine("SerialParameters", "PortHandle:{0}, RtsControl:{1}, DtrControl:{2}, BaudRate:{3}, Parity:{4}, StopBits:{5}, ByteSize:{6}", 
				portHandle, dcb.RtsControl, dcb.DtrControl, dcb.BaudRate, dcb.Parity, dcb.StopBits, dcb.ByteSize);

			// Get timeouts.
			if (!GetCommTimeouts(portHandle, ref commtimeouts))
			{
				throw new IOException("GetCommsTimeouts failed");
			}
			logger.LogFine("SerialTimeoutParameters", "ReadIntervalTimeout:{0}, ReadTotalTimeoutConstant:{1}, ReadTotalTimeoutMultiplier:{2}, WriteTotalTimeoutConstant:{3}, WriteTotalTimeoutMultiplier:{4}", 
				commtimeouts.ReadIntervalTimeout, commtimeouts.ReadTotalTimeoutConstant, commtimeouts.ReadTotalTimeoutMultiplier, commtimeouts.WriteTotalTimeoutConstant, commtimeouts.WriteTotalTimeoutMultiplier);

			// Discards anything the driver buffered before this open, so the first read sees only
			// new data.
			if (!PurgeComm(portHandle, PURGE_RXCLEAR | PURGE_TXCLEAR))
			{
				throw new IOException("PurgeComm failed.");
			}
			logger.LogFine("BufferPurge", "Read and write buffers purged.");

		} // end Open()

		public IntPtr PortHandle
		{
			get { return portHandle; }
		}

		/// <summary>
		/// Changes only BlockUntilBytesAvailable's polling limit; the driver's COMMTIMEOUTS stay as
		/// Open found them.
		/// </summary>
		public void SetReadTimeout(int value)
		{
			timeout = value;
			logger.Log("ReadTimeoutAdjusted", "value:{0}", value);
		}
		public void On()
		{
			EscapeCommFunction(portHandle, SETDTR);
		}
		public void Off()
		{
			EscapeCommFunction(portHandle, CLRDTR);
		}

		/// <summary>
		/// disposed is set before the handle closes, so polling loops on other threads throw at
		/// their next check.
		/// </summary>
		public void Close()
		{
			disposed = true;
			CloseHandle(portHandle);
		}

		/// <summary>
		/// Calls ReadFile synchronously on the handle. A read that returns no data is reported by
		/// throwing, so a zero count never reaches the caller.
		/// </summary>
		public bool Read(Byte[] buffer, UInt32 bytesToRead, out UInt32 bytesRead)
		{
			if (disposed) { throw new IOException("This port is already closed."); }
			bool result = ReadFile(portHandle, buffer, bytesToRead, out bytesRead, IntPtr.Zero);
			if (bytesRead == 0) { throw new IOException("Zero bytes were read."); }
			return result;
		} // End Read()



		/// <summary>
		/// ClearCommError returns the queue status and also clears the port's error state. The
		/// error bits land in errors and are not examined.
		/// </summary>
		public int BytesAvailable()
		{
			COMSTAT status = new COMSTAT();
			uint errors = 0;
			if (!ClearCommError(portHandle, out errors, out status)) { throw new IOException("Port query failed."); }
			return (int)status.cbInQue;
		}


		/// <summary>
		/// Polls every sleepResolution ms until input is queued, then returns the count. With
		/// timeout 200 and resolution 50, checks fall at about 0, 50, 100, 150, 200 and 250 ms, and
		/// the throw comes at 250 because only elapsed &gt; 200 fails. With timeout 0, it throws
		/// after a single sleep. The timeout is re-read on each pass, and TickCount subtraction
		/// stays correct across its wraparound in unchecked arithmetic.
		/// </summary>
		public int BlockUntilBytesAvailable(int sleepResolution)
		{
			int start = Environment.TickCount;
			while (true)
			{
				if (disposed) { throw new IOException("This port is already closed."); }
				int bytesAvailable = BytesAvailable();
				if (bytesAvailable > 0) { return bytesAvailable; }

				int myTimeout = timeout;
				if (myTimeout != SerialPort.InfiniteTimeout && (Environment.TickCount - start) > myTimeout)
				{
					throw new IOException("Timed out waiting for data - " + myTimeout + "ms");
				}
				Thread.Sleep(sleepResolution);
			}
		}

		/// <summary>
		/// bytesToWrite is unsigned, so the first check rejects only 0. WriteFile runs
		/// synchronously, and a failed call or a short write throws, so the method returns only
		/// true.
		/// </summary>
		public bool Write(Byte[] buffer, UInt32 bytesToWrite)
		{
			if (bytesToWrite <= 0) { throw new IOException("Cannot write 0 bytes."); }
			UInt32 bytesWritten;
			if (!WriteFile(portHandle, buffer, bytesToWrite, out bytesWritten, IntPtr.Zero)) { throw new IOException("Failed to write the buffer."); }
			if (bytesWritten != bytesToWrite) {
				throw new IOException("A full buffer was not written."); }
			return true;
		}


	}
}
