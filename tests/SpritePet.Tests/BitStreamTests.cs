/*
 * Checks that BitStream packs fields lowest bit first and reads them back after a rewind.
 */
using System.IO;

using Extensions;
using Xunit;

namespace SpritePet.Tests {
	public class BitStreamTests {
		[Fact]
		public void WritesAndReadsBitFieldsLowBitFirst() {
			var stream = new MemoryStream();
			var bits = new BitStream(stream);
			bits.WriteBits(0x5, 3);
			bits.WriteBits(0x13, 5);
			bits.WriteBits(0x1a5, 9);
			// 0x5 in bits 0 to 2 plus 0x13 in bits 3 to 7 gives 0x9d; 0x1a5 then spills its ninth
			// bit into 0x01.
			Assert.Equal(new byte[] {0x9d, 0xa5, 0x01}, stream.ToArray());

			bits.Position = 0;
			Assert.Equal(new[] {0x5, 0x13, 0x1a5}, new[] {bits.ReadBits(3), bits.ReadBits(5), bits.ReadBits(9)});
		}
	} //class BitStreamTests
}
