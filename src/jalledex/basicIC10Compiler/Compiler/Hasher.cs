namespace jalledex.basicIC10Compiler.Compiler
{
	using System.Globalization;
	using System.IO.Hashing;
	using System.Text;

	/// <summary>
	/// The game's HASH: the CRC-32 of the text read as a signed 32-bit integer.
	/// </summary>
	public static class Hasher
	{
		public static string Hash(string _text)
		{
			uint crc = Crc32.HashToUInt32(Encoding.UTF8.GetBytes(_text));
			return unchecked((int)crc).ToString(CultureInfo.InvariantCulture);
		}
	}
}
