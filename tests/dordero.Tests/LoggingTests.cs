using System.IO;
using System.Text;
using Xunit;

namespace dordero.Tests
{
	public class LoggingTests
	{
		/// <summary>The name as a zero-ended UTF-16 string, in the 256 bytes that the call reads.</summary>
		internal static unsafe int StartLogging(int level, string file)
		{
			// The buffer is zero-filled, so a name of up to 127 characters (254 bytes) keeps its
			// two-byte terminator.
			var buffer = new byte[256];
			Encoding.Unicode.GetBytes(file).CopyTo(buffer, 0);
			fixed (byte* name = buffer) return Dll.nb2StartLogging(level, name);
		}

		static string[] LogOpenAndClose(int level)
		{
			string file = Path.Combine(Path.GetTempPath(), "dordero-" + Path.GetRandomFileName() + ".log");
			Assert.Equal(Dll.Result.ErrOk, StartLogging(level, file));
			// Opening and closing a device writes the nb2Open and nb2Close lines.
			using (new Device(false).Opened()) { }
			Assert.Equal(Dll.Result.ErrOk, Dll.nb2StopLogging());
			// Called after logging stopped, so its absence from the log shows nothing more was
			// written.
			Dll.nb2ClearDeviceList();
			string[] lines = File.ReadAllLines(file);
			File.Delete(file);
			return lines;
		}

		[Fact]
		public void LogsAHeaderAndEachCallWithBluetoothLinesOnlyAtLevel1()
		{
			string[] quiet = LogOpenAndClose(0);
			string[] verbose = LogOpenAndClose(1);

			Assert.Contains("] dordero.dll ", quiet[0]);
			Assert.Contains(quiet, line => line.Contains("> nb2Open, id = "));
			Assert.Contains(quiet, line => line.Contains("> nb2Close, id = "));
			Assert.DoesNotContain(quiet, line => line.Contains("> BLE "));
			Assert.Contains(verbose, line => line.Contains("> BLE Log, Firmware revision: 1.4.2"));
			// Nothing after nb2StopLogging.
			Assert.DoesNotContain(verbose, line => line.Contains("nb2ClearDeviceList"));
		}

		[Fact]
		public unsafe void RefusesALevelAboveVerboseLevelsAndANullName()
		{
			Assert.Equal(Dll.Result.ErrParam, StartLogging(Dll.Const.VerboseLevels + 1, "refused.log"));
			Assert.Equal(Dll.Result.ErrParam, Dll.nb2StartLogging(0, null));
			// A refused call creates no file.
			Assert.False(File.Exists("refused.log"));
		}
	}
}
