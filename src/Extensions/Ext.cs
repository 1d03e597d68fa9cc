/*
 * Holds bitmap helpers and an LSB-first bit reader and writer over a stream. GetRegion locks a
 * 32bpp ARGB copy of an image and moves each edge inward past fully transparent columns and rows
 * to find the visible bounding box. BitStream keeps the stream on the current byte until all eight
 * bits have been used, so callers should change position only through its Position property.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Extensions {
	public static class Ext {
		public static Color GetPixel(this BitmapData bmpdata, int x, int y) {
			// Reads four bytes at row y, column x, so the data must have been locked in a
			// 32-bits-per-pixel format.
			return Color.FromArgb(Marshal.ReadInt32(bmpdata.Scan0, y * bmpdata.Stride + x * 4));
		}

		public static Rectangle GetRegion(this Image img) {return GetRegion((Bitmap)img);}
		public static Rectangle GetRegion(this Bitmap img) {
			var bmpdata = img.LockBits(new Rectangle(0, 0, img.Width, img.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			// Offset 3 is the alpha byte of each little-endian 32bpp ARGB pixel, so every ReadByte
			// below tests only alpha.
			var ptr = bmpdata.Scan0 + 3;
			int xMin = 0, xMax = img.Width, yMin = 0, yMax = img.Height;
			bool EmptyLeft = true, EmptyRight = true, EmptyUp = true, EmptyDown = true;

			while(EmptyLeft || EmptyRight || EmptyUp || EmptyDown) {
				// The bounds cross only when every pixel is transparent, and that case returns a
				// 1x1 rectangle at the origin.
				if(xMin > xMax || yMin > yMax) {
					xMin = 0; xMax = 1; yMin = 0; yMax = 1;
					break;
				}

				if(EmptyLeft) {
					xMin++;
					for(int i = yMin; i < yMax; i++) {
						// xMin is advanced first, and the column it stepped past is tested; one
						// opaque pixel puts it back and freezes that edge.
						if(Marshal.ReadByte(ptr + i * bmpdata.Stride + (xMin - 1) * 4) != 0x00) {xMin--; EmptyLeft = false; break;}
					}
				}
				if(EmptyUp) {
					yMin++;
					for(int i = xMin; i < xMax; i++) {
						if(Marshal.ReadByte(ptr + (yMin - 1) * bmpdata.Stride + i * 4) != 0x00) {yMin--; EmptyUp = false; break;}
					}
				}
				if(EmptyRight) {
					xMax--;
					for(int i = yMin; i < yMax; i++) {
						if(Marshal.ReadByte(ptr + i * bmpdata.Stride + xMax * 4) != 0x00) {xMax++; EmptyRight = false; break;}
					}
				}
				if(EmptyDown) {
					yMax--;
					for(int i = xMin; i < xMax; i++) {
						if(Marshal.ReadByte(ptr + yMax * bmpdata.Stride + i * 4) != 0x00) {yMax++; EmptyDown = false; break;}
					}
				}
			} //while(EmptyLeft || EmptyRight || EmptyUp || EmptyDown)

			img.UnlockBits(bmpdata);

			return new Rectangle(xMin, yMin, xMax - xMin, yMax - yMin);
		} //GetRegion()

		public static int CountBits(int Number) {
			int n = 0;
			// Gives the bit length. For example, 5 (binary 101) gives 3, and 0 gives 0.
			for(; Number != 0; Number >>= 1) n++;
			return n;
		}//CountBits
	} //class Ext

	public class BitStream {
		public System.IO.Stream BaseStream;
		/// <summary>
		/// Bit index 0-7 within the byte at BaseStream.Position.
		/// </summary>
		public byte BitNumber;

		public BitStream(System.IO.Stream BaseStream) {
			this.BaseStream = BaseStream;
			this.BitNumber = 0;
		}

		public long Position {
			get {return this.BaseStream.Position;}
			set {this.BaseStream.Position = value; this.BitNumber = 0;}
		}

		public int ReadBits(int BitCount) {
			int ret = 0, curByte = this.BaseStream.ReadByte(); this.BaseStream.Position--;
			for(int i = 0; i < BitCount; i++) {
				curByte = this.BaseStream.ReadByte(); this.BaseStream.Position--;
				ret |= ((curByte >> BitNumber) & 1) << i;
				// After the eighth bit the stream moves to the next byte. Before that, each read
				// rewinds so the same byte is read again.
				if(++BitNumber == 8) { BitNumber = 0; this.BaseStream.Position++; }
			}
			return ret;
		} //ReadBits
		public void WriteBits(int Value, int BitCount) {
			int curByte;
			for(int i = 0; i < BitCount; i++) {
				// Appends a zero byte at the end so there is always a byte to read, modify and
				// write back.
				if(this.BaseStream.Position == this.BaseStream.Length) {this.BaseStream.WriteByte(0x00); this.BaseStream.Position--;}
				curByte = this.BaseStream.ReadByte(); this.BaseStream.Position--;
				curByte = ~(~curByte | (1 << BitNumber));
				curByte |= ((Value >> i) & 1) << BitNumber;
				this.BaseStream.WriteByte((byte)curByte); this.BaseStream.Position--;
				if(++BitNumber == 8) { BitNumber = 0; this.BaseStream.Position++; }
			}
		} //WriteBits
	} //class BitStream
}
