// Stand-in for the Windows Runtime's Windows.Storage.Streams types that the library calls
// (IBuffer, DataReader, DataWriter): a buffer is a plain byte array.
using System;
using System.IO;
using System.Text;

namespace Windows.Storage.Streams
{
	public interface IBuffer
	{
		uint Length { get; }
	}

	internal class Buffer : IBuffer
	{
		public readonly byte[] Bytes;

		public Buffer(byte[] bytes)
		{
			Bytes = bytes;
		}

		public uint Length { get { return (uint)Bytes.Length; } }
	}

	public class DataReader
	{
		readonly byte[] bytes;
		int position;

		DataReader(byte[] bytes)
		{
			this.bytes = bytes;
		}

		public static DataReader FromBuffer(IBuffer buffer)
		{
			// Only buffers made by this stub's DataWriter work here, and any other IBuffer throws
			// an InvalidCastException, unlike the Windows Runtime, which reads any IBuffer.
			return new DataReader(((Buffer)buffer).Bytes);
		}

		public uint UnconsumedBufferLength { get { return (uint)(bytes.Length - position); } }

		public void ReadBytes(byte[] value)
		{
			Array.Copy(bytes, position, value, 0, value.Length);
			position += value.Length;
		}

		/// <summary>Reads codeUnitCount bytes as UTF-8 text.</summary>
		public string ReadString(uint codeUnitCount)
		{
			string s = Encoding.UTF8.GetString(bytes, position, (int)codeUnitCount);
			position += (int)codeUnitCount;
			return s;
		}
	}

	public class DataWriter
	{
		readonly MemoryStream stream = new MemoryStream();

		public void WriteBytes(byte[] value)
		{
			stream.Write(value, 0, value.Length);
		}

		public IBuffer DetachBuffer()
		{
			var buffer = new Buffer(stream.ToArray());
			stream.SetLength(0);
			return buffer;
		}
	}
}
