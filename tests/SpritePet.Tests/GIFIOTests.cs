/*
 * Encodes frames with GIFIO, decodes them with the System.Drawing GIF decoder and compares them
 * pixel by pixel. The frames come either from the sample archive or from pixel functions. The
 * animation test also scans the raw bytes for the per-frame delays and the loop count. Other cases
 * cover a two-colour frame, a large noisy frame, a five-pixel frame, and argument checks.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

using SpritePet;
using Xunit;

namespace SpritePet.Tests {
	public class GIFIOTests {
		/// <summary>
		/// Each frame gets a delay of 5, with loop count 0 and colour resolution 8.
		/// </summary>
		static byte[] MakeGIF(params Bitmap[] Frames) {return new GIFIO().MakeGIF(Frames, Frames.Select(f => (ushort)5).ToArray(), 0, 8, false).ToArray();}

		static Bitmap Draw(int Width, int Height, Func<int, int, Color> PixelAt) {
			var bmp = new Bitmap(Width, Height);
			for(int y = 0; y < Height; y++)
				for(int x = 0; x < Width; x++) bmp.SetPixel(x, y, PixelAt(x, y));
			return bmp;
		}

		//Each decoded frame holds its source's drawn pixels; the first is transparent where its source is
		static void AssertDecodes(byte[] GIF, params Bitmap[] Frames) {
			using(var decoded = new Bitmap(new MemoryStream(GIF))) {
				var dimension = new FrameDimension(decoded.FrameDimensionsList[0]);
				Assert.Equal(Frames.Length, decoded.GetFrameCount(dimension));
				for(int i = 0; i < Frames.Length; i++) {
					decoded.SelectActiveFrame(dimension, i);
					for(int y = 0; y < Frames[i].Height; y++)
						for(int x = 0; x < Frames[i].Width; x++) {
							var source = Frames[i].GetPixel(x, y);
							if(source.A > 0) Assert.Equal(source.ToArgb(), decoded.GetPixel(x, y).ToArgb());
							else if(i == 0) Assert.Equal(0, decoded.GetPixel(x, y).A);
						}
				}
			}
		} //AssertDecodes(byte[] GIF, params Bitmap[] Frames)

		[Fact]
		public void ExportsAnimation() {
			var frames = SpriteIOTests.Sample().Animations[0].Select(f => SpriteIO.ConstructSprite(f, 0, true)).ToArray();
			var gif = new GIFIO().MakeGIF(frames, new ushort[] {10, 17}, 3, 8, false).ToArray();
			AssertDecodes(gif, frames);

			// Matches each graphic control extension by introducer 0x21, label 0xf9 and block size
			// 4. The delay follows the packed flags byte, little-endian, at offsets 4 and 5.
			var delays = Enumerable.Range(0, gif.Length - 5).Where(i => gif[i] == 0x21 && gif[i + 1] == 0xf9 && gif[i + 2] == 4).Select(i => gif[i + 4] | gif[i + 5] << 8);
			Assert.Equal(new[] {10, 17}, delays);
			// Skips the 11-byte identifier, the sub-block size byte and the sub-block index 1 to
			// reach the little-endian loop count at offset 13.
			int loop = Encoding.ASCII.GetString(gif).IndexOf("NETSCAPE2.0") + 13;
			Assert.Equal(3, gif[loop] | gif[loop + 1] << 8);
		}

		[Fact]
		public void EncodesTwoColourFrame() {
			var frame = Draw(16, 16, (x, y) => x < 8 && y < 8 ? Color.Red : Color.Transparent);
			AssertDecodes(MakeGIF(frame), frame);
		}

		[Fact]
		public void EncodesFrameThatFillsCodeTable() {
			var random = new Random(1);
			// The seeded generator scatters sixteen red levels (multiples of 17) over 40000
			// pixels, so the frame is the same on every run.
			var frame = Draw(200, 200, (x, y) => Color.FromArgb(random.Next(16) * 17, 0, 0));
			AssertDecodes(MakeGIF(frame), frame);
		}

		[Fact]
		public void WidensLastCodes() {
			var frame = Draw(5, 1, (x, y) => x == 1 || x == 4 ? Color.Blue : Color.Red);
			AssertDecodes(MakeGIF(frame), frame);
		}

		[Fact]
		public void RefusesBadColourResolutionAndTooManyColours() {
			// Stepping by 15 across 17 by 17 pixels gives 289 distinct colours, more than a
			// 256-entry GIF palette holds, so the third call fails. Resolutions 0 and 9 lie
			// outside the GIF range of 1 to 8.
			var frame = Draw(17, 17, (x, y) => Color.FromArgb(x * 15, y * 15, 0));
			Assert.Throws<ArgumentOutOfRangeException>(() => new GIFIO().MakeGIF(new[] {frame}, new ushort[] {5}, 0, 0, false));
			Assert.Throws<ArgumentOutOfRangeException>(() => new GIFIO().MakeGIF(new[] {frame}, new ushort[] {5}, 0, 9, false));
			Assert.Throws<ArgumentException>(() => new GIFIO().MakeGIF(new[] {frame}, new ushort[] {5}, 0, 8, false));
		}
	} //class GIFIOTests
}
