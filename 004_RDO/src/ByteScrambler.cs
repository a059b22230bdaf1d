/// <summary>
/// Rewrites data in place and returns the same array, XORing each byte with key[1], a value chained
/// from the previous input byte, and a key-seeded generator byte.
/// </summary>
internal static class ByteScrambler {
	public static byte[] Scramble(byte[] key, byte[] data) {
		var array  = key[1];
		var num    = data.Length;
		var array2 = (byte)((num + 11 ^ array + 7));
		var n      = (key[0] | (key[2] << 8)) + (array2 << 3);
		ushort num2 = 0;
		for(var i = 0; i < num; i++) {
			if((i & 1) == 0) {
				n    = (n * 214013 + 2531011);
				num2 = (ushort)(n >> 16);
			}
			var b  = (byte)num2;
			num2  = (ushort)(num2 >> 8);
			var b2 = data[i];
			data[i] = (byte)(b2 ^ array ^ (array2 + 3) ^ b);
			array2  = b2;
		}
		return data;
	}
}
