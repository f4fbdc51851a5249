using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The serial tests share one socat per test and ThreadPooling's static event, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelreNor.Tests
{
	/// <summary>
	/// A socat null-modem pair: the library opens Near, and the test is the device at Far. Near
	/// starts with two stop bits, so that a test can see Open set one.
	/// </summary>
	public class NullModem : IDisposable
	{
		public readonly string Near;
		readonly string folder;
		readonly Process socat;
		FileStream device;

		public NullModem()
		{
			folder = Path.Combine(Path.GetTempPath(), "velrenor-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			Near = Path.Combine(folder, "near");
			string far = Path.Combine(folder, "far");
			socat = Process.Start("socat", String.Format("pty,raw,echo=0,cstopb=1,link={0} pty,raw,echo=0,link={1}", Near, far));
			Stopwatch waited = Stopwatch.StartNew();
			while (!(File.Exists(Near) && File.Exists(far)))
			{
				Assert.True(waited.ElapsedMilliseconds < 5000, "socat made no pseudo-terminal pair");
				Thread.Sleep(20);
			}
			device = new FileStream(far, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
		}

		public void Send(string text)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(text);
			device.Write(bytes, 0, bytes.Length);
			device.Flush();
		}

		public string Receive(int count)
		{
			byte[] bytes = new byte[count];
			Task reading = Task.Run(delegate { device.ReadExactly(bytes, 0, count); });
			Assert.True(reading.Wait(5000), "the device end did not receive " + count + " bytes");
			return Encoding.ASCII.GetString(bytes);
		}

		/// <summary>
		/// Near's line settings, as stty -a prints them.
		/// </summary>
		public string NearSettings()
		{
			ProcessStartInfo start = new ProcessStartInfo("stty", "-a -F " + Near);
			start.RedirectStandardOutput = true;
			using (Process stty = Process.Start(start))
			{
				return stty.StandardOutput.ReadToEnd();
			}
		}

		public void Dispose()
		{
			socat.Kill();
			socat.WaitForExit();
			device.Dispose();
			Directory.Delete(folder, true);
		}
	}
}
