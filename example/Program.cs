using System;
using System.IO.Ports;
using VelreNor.IO;
using VelreNor.Util;

namespace VelreNor.Example
{
	/// <summary>
	/// Joins a SerialStream and a UssimoTransport to the port given as the one argument: prints
	/// each line that arrives with its time, and sends each line typed on standard input. Log
	/// items and the Closed event go to standard error.
	/// </summary>
	public class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: Example PORT   (a device path, such as /dev/ttyUSB0)");
				return 1;
			}
			LogHandler toStandardError = delegate(LogItem item) { Console.Error.WriteLine(item); };

			SerialStream stream = new SerialStream(args[0]);
			stream.Logging += toStandardError;
			try
			{
				stream.Open();
			}
			catch (Exception exc)
			{
				Console.Error.WriteLine("Could not open {0}: {1}", args[0], exc.Message);
				return 1;
			}
			// At the default of 0, the first quiet moment would close the transport.
			stream.ReadTimeout = SerialPort.InfiniteTimeout;

			UssimoTransport transport = new UssimoTransport(stream);
			transport.Logging += toStandardError;
			transport.LineArrived += delegate(DateTime time, string line)
			{
				Console.WriteLine("{0:HH:mm:ss.fff} {1}", time, line);
			};
			transport.Closed += delegate(Exception exc)
			{
				Console.Error.WriteLine("Closed: {0}", exc == null ? "normal end" : exc.Message);
			};
			transport.Start();

			string typed;
			while ((typed = Console.ReadLine()) != null)
			{
				transport.WriteLine(typed);
			}
			transport.Dispose();
			return 0;
		}
	}
}
