/*
 * Command-line exporter that reads a sprite archive from the first argument and writes each
 * animation into the output folder. For each animation it writes every frame as a PNG, a preview
 * of the first frame, and the first frame's tileset drawn with its first palette, sixteen tiles
 * per row. It then writes the whole animation as a GIF.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

using SpritePet;

namespace SpriteExport {
	public static class Program {
		public static int Main(string[] Args) {
			if(Args.Length != 2) {
				Console.Error.WriteLine("usage: SpriteExport <archive> <output folder>");
				return 1;
			}
			var archive = new SpriteIO.BNSpriteArchive(File.OpenRead(Args[0]));
			Directory.CreateDirectory(Args[1]);
			for(int a = 0; a < archive.Animations.Count; a++) {
				var frames = archive.Animations[a];
				string name = Path.Combine(Args[1], "animation" + a);
				var sprites = frames.Select(f => SpriteIO.ConstructSprite(f, 0, true)).ToArray();
				for(int f = 0; f < sprites.Length; f++) sprites[f].Save(name + "_frame" + f + ".png", ImageFormat.Png);
				SpriteIO.GetPreview(sprites[0]).Save(name + "_preview.png", ImageFormat.Png);
				SpriteIO.RenderTiled4BPP(frames[0].Tileset, SpriteIO.CreateARGBPalette(frames[0].Palettes[0]), 16).Save(name + "_tileset.png", ImageFormat.Png);

				//Intervals count sixtieths of a second, GIF delays hundredths
				var delays = frames.Select(f => (ushort)Math.Round(f.Interval * 100 / 60.0)).ToArray();
				// A GIF loop count of 0 repeats forever, so only a final looping frame makes the
				// GIF cycle; otherwise it uses 1.
				var gif = new GIFIO().MakeGIF(sprites, delays, (ushort)(frames.Last().Loop ? 0 : 1), 8, false);
				File.WriteAllBytes(name + ".gif", gif.ToArray());
				Console.WriteLine("animation {0}: {1} frame(s) written to {2}.gif", a, frames.Count, name);
			}
			return 0;
		} //Main(string[] Args)
	} //class Program
}
