using System.Linq;

namespace elririo
{
	static class Utils
	{
		public static byte[] StructureToByteArray(object obj)
		{
			return dordero.Bin.RawSerialize(obj);
		}

		// obj gives the structure's type and receives the structure read from bytes.
		public static void ByteArrayToStructure(byte[] bytes, ref object obj)
		{
			obj = new dordero.Bin().ReadStruct(bytes, obj.GetType());
		}

		public static string ByteArrayToStr(byte[] bytes, OutFormat format)
		{
			if (format == OutFormat.Int8)
				return string.Join(" ", bytes.Select(b => ((sbyte)b).ToString()));
			return string.Join(" ", bytes.Select(b => b.ToString()));
		}
	}
}
