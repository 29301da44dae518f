using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace dordero.Tests
{
	public class ProtectionTests
	{
		const string Code = "0123456789ABCDEF0123456789ABCDEF";

		/// <summary>A protection record with one module that never expires, signed with nothing that verifies.</summary>
		static byte[] Record(Model model, uint serial)
		{
			byte[] name = Encoding.UTF8.GetBytes("Module");
			// A length byte, the name, an 8-byte double 0.0 for no expiry, then the 32-character
			// code.
			byte[] module = new[] { (byte)name.Length }.Concat(name).Concat(BitConverter.GetBytes(0.0)).Concat(Encoding.ASCII.GetBytes(Code)).ToArray();
			var header = new t_shieldRec
			{
				Head = Encoding.ASCII.GetBytes("K2PROT"), Version = 1, Model = (uint)model, SerialNumber = serial,
				ModulesCount = 1, VarSize = (ushort)module.Length, Sign = Enumerable.Repeat((byte)0x5A, 64).ToArray()
			};
			return Device.Bytes(header).Concat(module).ToArray();
		}

		static unsafe bool ModuleAllowed(int id)
		{
			uint retries = 1;
			fixed (byte* code = Encoding.ASCII.GetBytes(Code)) return Dll.nb2ModuleAllowed(id, (char*)code, ref retries);
		}

		/// <summary>Writes the record, opens the device again so that it is read, and asks for the module.</summary>
		static unsafe bool AllowedAfterReopen(Device device, byte[] record, string expectedLine)
		{
			fixed (byte* p = record) Assert.Equal(Dll.Result.ErrOk, Dll.nb2SetProtData(device.Id, p, (uint)record.Length));
			string file = Path.Combine(Path.GetTempPath(), "dordero-" + Path.GetRandomFileName() + ".log");
			LoggingTests.StartLogging(0, file);
			Dll.nb2Close(device.Id);
			device.Opened();
			bool allowed = ModuleAllowed(device.Id);
			Dll.nb2StopLogging();
			// The log line is how the two refusals are told apart.
			Assert.Contains(File.ReadAllLines(file), line => line.EndsWith("> " + expectedLine));
			File.Delete(file);
			return allowed;
		}

		[Theory]
		[InlineData(true, Model.NB2_EEG16, 3, 7)]
		[InlineData(false, Model.NB2_EEG21, 128, 128)]
		public unsafe void KeepsTheRecordButAllowsNoModuleWithoutTheVendorsSignature(bool sixteen, Model model, int page, byte unprotect)
		{
			using (var device = new Device(sixteen, serial: 1234).Opened())
			{
				byte[] record = Record(model, 1234);
				var read = new byte[record.Length - 100];
				// 56 * 20 = 1120 bytes is the most accepted, so 1121 is refused.
				fixed (byte* p = record) Assert.Equal(Dll.Result.ErrParam, Dll.nb2SetProtData(device.Id, p, 56 * 20 + 1));
				// Offset 1 plus 1120 bytes also reaches past that limit.
				fixed (byte* p = read) Assert.Equal(Dll.Result.ErrParam, Dll.nb2GetProtData(device.Id, 1, p, 56 * 20));

				// Another serial is refused before the signature is looked at; a record for this device
				// is refused because no signature verifies without the vendor's key.
				Assert.False(AllowedAfterReopen(device, Record(model, 999), "Model or SerialNumber not equal"));
				Assert.False(AllowedAfterReopen(device, record, "ShieldVerify fail"));
				// The record starts at page * 56: byte 168 on the 16-channel device and byte 7168
				// on the 21-channel one.
				Assert.Equal(record, device.Amplifier.Memory.Skip(page * 56).Take(record.Length));
				fixed (byte* p = read) Assert.Equal(Dll.Result.ErrOk, Dll.nb2GetProtData(device.Id, 100, p, (uint)read.Length));
				Assert.Equal(record.Skip(100), read);

				byte[] key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
				fixed (byte* p = key) Assert.Equal(Dll.Result.ErrOk, Dll.nb2Unprotect(device.Id, p));
				// Command code 7 or 128, then the 16 key bytes.
				Assert.Equal(new[] { unprotect }.Concat(key), device.Command(unprotect));
			}
		}
	}
}
