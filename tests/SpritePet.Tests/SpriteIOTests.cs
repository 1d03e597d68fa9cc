using System;
using System.Drawing;
using System.IO;
using System.Linq;

using Extensions;
using SpritePet;
using Xunit;

namespace SpritePet.Tests {
	public class SpriteIOTests {
		//sample.bin, offsets after the 4 settings bytes (00 00 01 00):
		//0x000 animation pointers 0x08, 0x30
		//0x008 animation 0: frame 0 (objects 0x117, interval 6), frame 1 (objects 0x13F, interval 10, End and Loop)
		//0x030 animation 1: frame 0 (objects 0x117, interval 4, End); every frame: tileset 0x88, palettes 0x44, extra data 0x10C
		//0x044 palettes: 4-byte header, two palettes of 16 colours
		//0x088 tileset: length 0x80, 4 tiles; tile t is colour t+1, with colour 15 at (0,0) and colour 0 at (7,7)
		//0x10C extra data: pointer 4, one list: 01 02 03, 04 05 06, ff
		//0x117 two object lists: sprite [8x8 at (-16,-16); 16x8 at (0,-16) HFlip; 8x16 at (-16,0) VFlip; 16x16 at (0,0)],
		//      alternative [8x8 tile 1 at (-4,-4); 16x8 tile 2 at (4,-4)], both on palette 1
		//0x13F two object lists: sprite [8x8 tile 3 at (8,8); 16x16 at (-8,-8) HFlip and VFlip], alternative [8x16 tile 1 at (0,0)]
		public static readonly string SamplePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.bin");
		public static SpriteIO.BNSpriteArchive Sample() {return new SpriteIO.BNSpriteArchive(File.OpenRead(SamplePath));}

		static void AssertPixel(Color Expected, Bitmap Image, int X, int Y) {Assert.Equal(Expected.ToArgb(), Image.GetPixel(X, Y).ToArgb());}

		static readonly Color Magenta = Color.FromArgb(255, 0, 255), Red = Color.FromArgb(255, 0, 0), Green = Color.FromArgb(0, 255, 0), White = Color.FromArgb(255, 255, 255);

		[Fact]
		public void ReadsArchive() {
			var archive = Sample();
			Assert.Equal(new byte[] {0, 0, 1, 0}, archive.Settings);
			Assert.Equal(new[] {2, 1}, archive.Animations.Select(a => a.Count));
			Assert.Equal(new[] {"6 False False", "10 True True", "4 True False"}, archive.Animations.SelectMany(a => a).Select(f => f.Interval + " " + f.End + " " + f.Loop));

			var frame = archive.Animations[0][0];
			Assert.Equal(0x80, frame.Tileset.Length);
			Assert.Equal(0x1f, frame.Tileset[0]);
			Assert.Equal(0x04, frame.Tileset[0x7f]);
			Assert.Equal(2, frame.Palettes.Count);
			Assert.Equal(0x001f, frame.Palettes[0][1]);
			Assert.Equal(0x5294, frame.Palettes[1][15]);
			Assert.Equal(new[] {new byte[] {1, 2, 3}, new byte[] {4, 5, 6}}, frame.UnknownData.Single());

			Assert.Equal(new[] {4, 2}, frame.Objects.Select(l => l.Count));
			var obj = frame.Objects[0][1];
			Assert.Equal(new[] {0, 0, -16, 1, 0, 0}, new int[] {obj.TileNumber, obj.XLoc, obj.YLoc, obj.Shape, obj.Size, obj.Palette});
			Assert.True(obj.HFlip && !obj.VFlip);
			obj = frame.Objects[1][1];
			Assert.Equal(new[] {2, 4, -4, 1, 0, 1}, new int[] {obj.TileNumber, obj.XLoc, obj.YLoc, obj.Shape, obj.Size, obj.Palette});
			Assert.True(archive.Animations[0][1].Objects[0][1].VFlip);
		} //ReadsArchive()

		[Fact]
		public void EditsFrameAndWritesObjectsBack() {
			var archive = Sample();
			var frame = archive.Animations[1][0];
			frame.Interval = 200;
			frame.End = false;
			frame.Loop = true;
			Assert.Equal(new byte[] {200, 0, 0x40, 0}, frame.AnimationSettings);

			var output = new MemoryStream();
			foreach(var obj in archive.Animations[0][0].Objects[0]) obj.WriteTo(output);
			Assert.Equal(File.ReadAllBytes(SamplePath).Skip(4 + 0x117 + 8).Take(20), output.ToArray());
		}

		[Fact]
		public void IntervalOutsideByteIsRefused() {
			var frame = Sample().Animations[0][0];
			Assert.Throws<ArgumentOutOfRangeException>(() => frame.Interval = 256);
			Assert.Throws<ArgumentOutOfRangeException>(() => frame.Interval = -1);
			Assert.Equal(6, frame.Interval);
		}

		[Fact]
		public void DrawsFrame() {
			var frame = Sample().Animations[0][0];
			var sprite = SpriteIO.ConstructSprite(frame, 0, true);
			Assert.Equal(new Size(384, 384), sprite.Size);
			AssertPixel(White, sprite, 176, 176);
			AssertPixel(Red, sprite, 177, 176);
			Assert.Equal(0, sprite.GetPixel(183, 183).A);
			//16x8 flipped horizontally: tile 1 on the left, tile 0's corner on the right
			AssertPixel(Green, sprite, 192, 176);
			AssertPixel(White, sprite, 207, 176);
			//8x16 flipped vertically: tile 1 on top, tile 0's corner at the bottom
			AssertPixel(Green, sprite, 176, 192);
			AssertPixel(White, sprite, 176, 207);

			AssertPixel(Magenta, SpriteIO.ConstructSprite(frame, 0, false), 183, 183);
			AssertPixel(Color.FromArgb(132, 132, 132), SpriteIO.ConstructSprite(frame, 1, true), 189, 188);
			//each object is drawn in its own palette
			var obj = frame.Objects[0][1];
			obj.Palette = 1;
			frame.Objects[0][1] = obj;
			sprite = SpriteIO.ConstructSprite(frame, 0, true);
			AssertPixel(Color.FromArgb(132, 132, 132), sprite, 192, 176);
			AssertPixel(White, sprite, 176, 176);
		} //DrawsFrame()

		[Fact]
		public void DrawsTileset() {
			var frame = Sample().Animations[0][0];
			var sheet = SpriteIO.RenderTiled4BPP(frame.Tileset, SpriteIO.CreateARGBPalette(frame.Palettes[0]), 2);
			Assert.Equal(new Size(16, 16), sheet.Size);
			AssertPixel(White, sheet, 0, 0);
			AssertPixel(Red, sheet, 1, 0);
			AssertPixel(Green, sheet, 9, 0);
			AssertPixel(Color.FromArgb(0, 0, 255), sheet, 1, 8);
			AssertPixel(Color.FromArgb(255, 255, 0), sheet, 9, 8);
			AssertPixel(Magenta, sheet, 15, 15);
			Assert.Equal(Color.FromArgb(132, 132, 132).ToArgb(), SpriteIO.CreateARGBPalette(frame.Palettes[1])[2].ToArgb());
		}

		[Fact]
		public void MakesPreview() {
			var preview = SpriteIO.GetPreview(SpriteIO.ConstructSprite(Sample().Animations[0][0], 0, true));
			Assert.Equal(new Size(64, 64), preview.Size);
			//the drawn 32x32 region is centred
			AssertPixel(White, preview, 15, 16);
			AssertPixel(Red, preview, 17, 16);
			AssertPixel(White, preview, 23, 23);
			AssertPixel(Color.FromArgb(255, 255, 0), preview, 41, 41);
		}

		[Fact]
		public void PreviewShrinksOversizeRegion() {
			var input = new Bitmap(384, 384);
			using(var g = Graphics.FromImage(input)) g.FillRectangle(Brushes.Red, 100, 100, 128, 32);
			var preview = SpriteIO.GetPreview(input);
			AssertPixel(Red, preview, 32, 31);
			AssertPixel(Red, preview, 2, 26);
			AssertPixel(White, preview, 32, 20);
			AssertPixel(White, preview, 32, 43);
		}

		[Fact]
		public void RegionIncludesLeftColumnAndTopRow() {
			var input = new Bitmap(20, 20);
			using(var g = Graphics.FromImage(input)) g.FillRectangle(Brushes.Blue, 0, 0, 4, 4);
			Assert.Equal(new Rectangle(0, 0, 4, 4), input.GetRegion());
		}
	} //class SpriteIOTests
}
