/*
 * Parses a sprite archive and renders its frames into bitmaps. The constructor reads 4 settings
 * bytes and then a table of animation offsets relative to the end of those bytes. It walks each
 * animation's 20-byte frame records until one has the 0x80 end flag, following the tileset,
 * background-list and object-list pointers. It records every target offset, and a second pass uses
 * them to size each palette block. CreateARGBPalette, RenderTiled4BPP and ConstructSprite turn a
 * frame into a 384x384 image, and GetPreview crops that image with GetRegion and fits it into
 * 64x64.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;

using Extensions;

namespace SpritePet {
	public static class SpriteIO {
		public struct BNSpriteArchive {
			public byte[] Settings;
			public List<List<BNFrame>> Animations;

			public BNSpriteArchive(Stream Stream) {
				var reader = new BinaryReader(Stream);

				this.Settings = reader.ReadBytes(4);

				long start = Stream.Position;
				var allPtrs = new List<long>();
				var animationPtrs = new List<long>();
				CollectPointers(Stream, reader, start, ref animationPtrs);
				this.Animations = new List<List<BNFrame>>();
				for(int i = 0; i < animationPtrs.Count; i++) {
					var animation = new List<BNFrame>();
					// allPtrs gathers every block start so the palette pass can find where each
					// palette block ends.
					allPtrs.Add(start + animationPtrs[i]);
					int curFrame = 0;
					BNFrame frame = new BNFrame();
					do {
						// Each frame record holds four int32 offsets relative to start, followed
						// by 4 settings bytes.
						Stream.Position = start + animationPtrs[i] + 0x14 * curFrame++;
						long tilesetPtr = reader.ReadInt32();
						long paletteArrayPtr = reader.ReadInt32();
						long bgDataPtr = reader.ReadInt32();
						long metatileArrayPtr = reader.ReadInt32();
						frame.AnimationSettings = reader.ReadBytes(4);
						frame.Interval = frame.AnimationSettings[0];
						if((frame.AnimationSettings[2] & 0x80) != 0) {
							frame.End = true;
							if((frame.AnimationSettings[2] & 0x40) != 0)
								frame.Loop = true;
						}

						Stream.Position = start + tilesetPtr;
						allPtrs.Add(Stream.Position);
						int tilesetLength = reader.ReadInt32();
						// The length prefix is capped at the bytes left in the stream.
						long tilesetAvailable = Math.Max(0L, Stream.Length - Stream.Position);
						frame.Tileset = reader.ReadBytes((int)Math.Min(tilesetLength, tilesetAvailable));
						allPtrs.Add(start + paletteArrayPtr);
						Stream.Position = start + bgDataPtr;
						allPtrs.Add(Stream.Position);
						long bgOffset = Stream.Position;
						List<long> dataListPtrs = new List<long>();
						CollectPointers(Stream, reader, bgOffset, ref dataListPtrs);
						frame.UnknownData = new List<List<byte[]>>();
						foreach(var ptr in dataListPtrs) {
							Stream.Position = bgOffset + ptr;
							allPtrs.Add(Stream.Position);
							var dataList = new List<byte[]>();
							// The entries are 3-byte records ended by 0xFF. At end of stream
							// ReadByte returns -1, which the byte cast also turns into 0xFF.
							while((byte)Stream.ReadByte() != 0xff) {
								Stream.Position--;
								dataList.Add(reader.ReadBytes(3));
							}
							frame.UnknownData.Add(dataList);
						}

						Stream.Position = start + metatileArrayPtr;
						allPtrs.Add(Stream.Position);
						long metaOffset = Stream.Position;
						List<long> objectListPtrs = new List<long>();
						CollectPointers(Stream, reader, metaOffset, ref objectListPtrs);
						frame.Objects = new List<List<BNOBJ>>();
						foreach(long ptr in objectListPtrs) {
							Stream.Position = metaOffset + ptr;
							allPtrs.Add(Stream.Position);
							var objectList = new List<BNOBJ>();
							while((byte)Stream.ReadByte() != 0xff) {
								Stream.Position--;
								objectList.Add(new BNOBJ(reader));
							}
							frame.Objects.Add(objectList);
						}

						animation.Add(frame);
					} while((frame.AnimationSettings[2] & 0x80) == 0);
					this.Animations.Add(animation);
				} //foreach animation
				allPtrs.Add(Stream.Length);
				// Stream.Length is included so the last block also has an end. Sorting lets the
				// next entry bound each palette block.
				allPtrs = allPtrs.Distinct().ToList(); allPtrs.Sort();

				//PALETTES
				for(int pi = 0; pi < animationPtrs.Count; pi++) {
					var animation = this.Animations[pi];
					for(int ci = 0; ci < animation.Count; ci++) {
						var curFrame = animation[ci];
						// Offset 4 in the frame record is the palette pointer.
						Stream.Position = start + animationPtrs[pi] + 4 + ci * 20;
						Stream.Position = start + reader.ReadInt32();
						byte paletteCount = 16;
						// The block size after its 4-byte header becomes the palette count when it
						// divides evenly into 32-byte palettes of 16 colors; otherwise 16 palettes
						// are read. For example, a next pointer 0x44 bytes ahead gives 0x40 >> 5 =
						// 2.
						if((allPtrs[allPtrs.IndexOf(Stream.Position) + 1] - Stream.Position - 4) % 32 == 0)
							paletteCount = (byte)((allPtrs[allPtrs.IndexOf(Stream.Position) + 1] - Stream.Position - 4) >> 5);
						curFrame.Palettes = new List<ushort[]>();
						Stream.Position += 4;
						for(int j = 0; j < paletteCount; j++) {
							curFrame.Palettes.Add(new ushort[16]);
							for(int k = 0; k < 16; k++)
								curFrame.Palettes[j][k] = reader.ReadUInt16();
						}
						// BNFrame is a struct, so the copy with its Palettes set must be stored
						// back into the list.
						animation[ci] = curFrame;
					} //foreach frame
					this.Animations[pi] = animation;
				} //foreach animation

				reader.Dispose();
			} //BNSpriteArchive(Stream Stream)
		} //struct BNSpriteArchive

		public struct BNFrame {
			public byte[] Tileset;
			public List<ushort[]> Palettes;
			public List<List<byte[]>> UnknownData;
			public List<List<BNOBJ>> Objects;
			public byte[] AnimationSettings;

			public int Interval {
				get {return this.AnimationSettings[0];}
				set{
					if(value < 0 || value > 255) throw new ArgumentOutOfRangeException();
					this.AnimationSettings[0] = (byte)value;
				}
			}
			public bool End {
				get {return (this.AnimationSettings[2] & 0x80) != 0;}
				set {
					if(value) this.AnimationSettings[2] |= 0x80;
					else this.AnimationSettings[2] &= unchecked((byte)~0x80);
				}
			}
			public bool Loop {
				get {return (this.AnimationSettings[2] & 0x40) != 0;}
				set {
					if(value) this.AnimationSettings[2] |= 0x40;
					else this.AnimationSettings[2] &= unchecked((byte)~0x40);
				}
			}
		} //struct BNFrame

		/// <summary>
		/// A 5-byte object entry. Byte 3 holds size (bits 0-1), Unused1 (bits 2-5), HFlip (6) and
		/// VFlip (7). Byte 4 holds shape (0-1), Unused2 (2-3) and palette (4-7).
		/// </summary>
		public struct BNOBJ {
			public byte TileNumber;
			public sbyte XLoc, YLoc;
			public byte Size;
			public bool HFlip, VFlip;
			public byte Unused1;
			public byte Shape;
			public byte Palette;
			public byte Unused2;

			public BNOBJ(BinaryReader Reader) {
				this.TileNumber = Reader.ReadByte();
				this.XLoc = Reader.ReadSByte();
				this.YLoc = Reader.ReadSByte();
				var tmp = Reader.ReadByte();
				this.HFlip = (tmp & 0x40) != 0;
				this.VFlip = (tmp & 0x80) != 0;
				this.Size = (byte)(tmp & 0x03);
				this.Unused1 = (byte)((tmp & 0x3c) >> 2);
				tmp = Reader.ReadByte();
				this.Shape = (byte)(tmp & 0x03);
				this.Palette = (byte)((tmp & 0xf0) >> 4);
				this.Unused2 = (byte)((tmp & 0x0c) >> 2);
			}

			/// <summary>
			/// Writes back the same 5-byte layout the constructor reads.
			/// </summary>
			public void WriteTo(Stream Dest) {
				var writer = new BinaryWriter(Dest);
				writer.Write(this.TileNumber);
				writer.Write(this.XLoc); writer.Write(this.YLoc);
				byte tmp = this.Size;
				if(this.HFlip) tmp |= 0x40;
				if(this.VFlip) tmp |= 0x80;
				tmp |= (byte)(this.Unused1 << 2);
				writer.Write(tmp);
				tmp = this.Shape;
				tmp |= (byte)(this.Palette << 4);
				tmp |= (byte)(this.Unused2 << 2);
				writer.Write(tmp);
			} //WriteTo(Stream Dest)
		} //struct BNOBJ

		/// <summary>
		/// Appends uint32 offsets relative to Start. The smallest offset seen marks where the table
		/// ends, so with a first entry of 8 it adds two entries and stops after reading the value
		/// at offset 8.
		/// </summary>
		private static void CollectPointers(Stream Stream, BinaryReader Reader, long Start, ref List<long> PtrList) {
			uint lowestFinal = Reader.ReadUInt32(); uint nextFinal = lowestFinal;
			while(Stream.Position - Start <= lowestFinal) {
				PtrList.Add(nextFinal);
				nextFinal = Reader.ReadUInt32();
				if(nextFinal < lowestFinal) lowestFinal = nextFinal;
			}
		} //CollectPointers(Stream Stream, BinaryReader Reader, long Start, ref List<long> PtrList)

		public static Color[] CreateARGBPalette(ushort[] Shorts) {
			var ret = new Color[Shorts.Length];
			for(byte i = 0; i < Shorts.Length; i++) {
				// Takes 5 bits each for red (low), green and blue, and scales 0-31 to 0-255. For
				// example, 0x001F gives pure red.
				int r = (int)Math.Round(((Shorts[i] & 0x1f) * 255) / 31.0, 0);
				int g = (int)Math.Round((((Shorts[i] >> 0x5) & 0x1f) * 255) / 31.0, 0);
				int b = (int)Math.Round((((Shorts[i] >> 0xa) & 0x1f) * 255) / 31.0, 0);
				ret[i] = Color.FromArgb(r, g, b);
			}
			return ret;
		} //CreateARGBPalette(ushort[] Shorts)

		public static Bitmap RenderTiled4BPP(byte[] Tileset, Color[] Palette, int TilesWidth) {
			if(Tileset.Length > 0x2000) Tileset = Tileset.Take(0x2000).ToArray();
			// Each 8x8 tile takes 32 bytes, and the height is rounded up to whole tile rows.
			var bmpout = new Bitmap((TilesWidth << 3), ((Tileset.Length + (TilesWidth << 5) - 1) / (TilesWidth << 5) << 3), PixelFormat.Format32bppArgb);
			var PaletteARGB = new int[0x10]; for(byte i = 0; i < 0x10; i++) PaletteARGB[i] = Palette[i].ToArgb();
			var bmpdata = bmpout.LockBits(new Rectangle(0, 0, bmpout.Width, bmpout.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
			for(int i = 0; i < Tileset.Length; i++) {
				// Byte i maps to a pixel pair: t becomes the byte offset within the row and qx
				// becomes the row. With TilesWidth 2 and i = 37, tile 1 at row 1 gives pixels
				// 10-11. The low nibble is the left pixel.
				int t, qx; t = i >> 5; qx = t / TilesWidth; t = 32 * (t - qx * TilesWidth) + ((i & 3) << 3); qx = ((qx << 3) + ((i & 0x1f) >> 2));
				Marshal.WriteInt32(bmpdata.Scan0 + bmpdata.Stride * qx + t, PaletteARGB[Tileset[i] & 0xf]);
				Marshal.WriteInt32(bmpdata.Scan0 + bmpdata.Stride * qx + t + 4, PaletteARGB[Tileset[i] >> 0x4]);
			}
			bmpout.UnlockBits(bmpdata);
			return bmpout;
		} //RenderTiled4BPP(byte[] Tileset, Color[] Palette, int TilesWidth)

		public static Bitmap ConstructSprite(BNFrame Frame, int AltSprite, bool Transparency) {
			var bmpout = new Bitmap(0x180, 0x180);
			var g = Graphics.FromImage(bmpout);
			// Indexed by shape*4+size, giving byte count and width in tiles. For example, shape 1
			// size 2 is index 6, which is 0x100 bytes and 4 tiles wide, making 32x16 pixels.
			var iSPRITE_SIZE = new short[] { 0x20, 0x80, 0x200, 0x800, 0x40, 0x80, 0x100, 0x400, 0x40, 0x80, 0x100, 0x400 };
			var iSPRITE_WIDTH = new byte[] { 1, 2, 4, 8, 2, 4, 4, 8, 1, 1, 2, 4 };
			foreach(var obj in Frame.Objects[AltSprite]) {
				var Palette = CreateARGBPalette(Frame.Palettes[obj.Palette]);
				if(Transparency) Palette[0] = Color.Transparent;
				int sindex = (obj.Shape << 2) + obj.Size;
				// TileNumber counts 32-byte tiles from the start of the frame's tileset.
				var tileset = Frame.Tileset.Skip(obj.TileNumber * 0x20).Take(iSPRITE_SIZE[sindex]).ToArray();
				var meta = RenderTiled4BPP(tileset, Palette, iSPRITE_WIDTH[sindex]);
				if(obj.HFlip) meta.RotateFlip(RotateFlipType.RotateNoneFlipX);
				// Rotate180FlipX is equivalent to a vertical flip.
				if(obj.VFlip) meta.RotateFlip(RotateFlipType.Rotate180FlipX);
				// Signed offsets are measured from the canvas center at 0xC0.
				g.DrawImageUnscaled(meta, 0xC0 + obj.XLoc, 0xC0 + obj.YLoc);
				meta.Dispose();
			}

			g.Dispose();
			return bmpout;
		} //ConstructSprite(BNFrame Frame, int AltSprite, bool Transparency)

		public static Bitmap GetPreview(Bitmap Input) {
			var region = Input.GetRegion();
			var ret = new Bitmap(0x40, 0x40);
			var g = Graphics.FromImage(ret);
			g.Clear(Color.White);

			//Oversize means width or height is more than 0x40
			if(region.Width > 0x40 || region.Height > 0x40) {
				// Uses the smaller ratio so both sides fit. A 128x64 region scales by 0.5 to 64x32
				// and is drawn at (0, 16).
				var ratio = Math.Min((double)ret.Width / region.Width, (double)ret.Height / region.Height);
				int w = (int)Math.Round(region.Width * ratio, MidpointRounding.AwayFromZero);
				int h = (int)Math.Round(region.Height * ratio, MidpointRounding.AwayFromZero);
				var srcRect = new Rectangle(region.Left, region.Top, region.Width, region.Height);
				var dstRect = new Rectangle(ret.Width - w >> 1, ret.Height - h >> 1, w, h);
				g.DrawImage(Input, dstRect, srcRect, GraphicsUnit.Pixel);
			} else g.DrawImage(Input, ret.Width - region.Width >> 1, ret.Height - region.Height >> 1, new Rectangle(region.Left, region.Top, region.Width, region.Height), GraphicsUnit.Pixel);

			g.Dispose();

			return ret;
		}
	} //class SpriteIO
} //namespace SpritePet
