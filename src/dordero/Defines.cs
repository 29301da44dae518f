namespace dordero
{
	public abstract class Defines
	{
		/// <summary>
		/// Fixed lengths shared across the dordero namespace.
		/// </summary>
		public const int HeadLen = 6;
		public const int SignLen = 64;

		public const int GuidLen = 32;

		public const int MaxNameLen = 255;
	}
}
