/*
 * Encodes an array of Bitmap frames into an animated GIF89a image held in a MemoryStream. MakeGIF
 * counts each frame's colours with GetColors after reducing every channel to ColorResolution bits,
 * merges the counts into one ranked palette, and gives each frame either that global table or a
 * local table of its own. Each frame is built in its own stream from a graphic control extension,
 * an image descriptor, an optional local table and the LZW data from WriteImage; header, screen
 * descriptor, global table, looping extension, frames and trailer are then joined in that order.
 * WriteImage and FindInCodeTable share the HashCodeTable list and the CodeTableHashStart field,
 * which WriteImage resets for each image, and MakeHash reads the random byte permutation built by
 * the constructor. The nested structs read and write the fixed GIF blocks with BinaryReader and
 * BinaryWriter, which use little-endian order as GIF does.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace SpritePet
{
    /// <summary>
    /// Because WriteImage keeps its lookup state in instance fields, two encodings running at once
    /// on one instance would overwrite each other's tables.
    /// </summary>
    public class GIFIO
    {
        /// <summary>
        /// Each value packs the three ASCII version characters least significant byte first, so
        /// taking bytes 0 to 2 in turn gives them in file order.
        /// </summary>
        private enum GifVersion
        {
            /// <summary>
            /// Format prior to the 89a standard by CompuServe
            /// </summary>
            GIF87a = 0x613738, //a|7|8|
            /// <summary>
            /// Format of the 89a standard by CompuServe - the current standard
            /// </summary>
            GIF89a = 0x613938  //a|9|8|
        }

        /// <summary>
        /// Models the six-byte header: three signature bytes followed by three version bytes.
        /// </summary>
        private struct GifHeader
        {
            private static byte[] Signature
            {
                get
                {
                    return new byte[] { 0x47, 0x49, 0x46 }; //GIF------G|I|F|
                }
            }

            /// <summary>
            /// Holds the three version characters as read or written; the Version property converts
            /// between them and the enum.
            /// </summary>
            private byte[] VersionBytes;

            public GifVersion Version
            {
                get
                {
                    // A fourth, zero byte is added because BitConverter.ToInt32 needs four bytes;
                    // a version not in the enum still converts, as Enum.ToObject does not check
                    // the value.
                    byte[] Bytes = new byte[4];
                    this.VersionBytes.CopyTo(Bytes, 0);
                    return (GifVersion)Enum.ToObject(typeof(GifVersion), BitConverter.ToInt32(Bytes, 0));
                }
                set
                {
                    for (byte i = 0; i < 3; i++)
                    {
                        // Takes byte i of the enum value, so GIF89a yields the characters 8, 9, a
                        // in that order.
                        this.VersionBytes[i] = (byte)((uint)value >> (i * 8));
                    }
                }
            }

            /// <summary>
            /// Repeats the Version setter's byte split directly, after allocating VersionBytes,
            /// which the setter needs to exist.
            /// </summary>
            public GifHeader(GifVersion GifVersion)
            {


                this.VersionBytes = new byte[3];
                for (byte i = 0; i < 3; i++)
                {
                    this.VersionBytes[i] = (byte)((uint)GifVersion >> (i * 8));
                }
            }
            /// <summary>
            /// Throws InvalidDataException if the signature does not match; the three version bytes
            /// are kept as read, without checking them against the enum.
            /// </summary>
            public GifHeader(Stream Input)
            {
                BinaryReader Reader = new BinaryReader(Input);
                if (!Reader.ReadBytes(3).SequenceEqual(GifHeader.Signature))
                {
                    throw new InvalidDataException();
                }
                this.VersionBytes = Reader.ReadBytes(3);
            }

            public void WriteTo(Stream Output)
            {
                BinaryWriter Writer = new BinaryWriter(Output);
                Writer.Write(GifHeader.Signature);
                Writer.Write(VersionBytes);
            }
        }

        /// <summary>
        /// Seven-byte block after the header: width, height, one packed flags byte, background
        /// index and aspect ratio.
        /// </summary>
        private struct GifLogicalScreenDescriptor
        {
            public ushort Width;
            public ushort Height;

            public Size Size
            {
                get
                {
                    return new Size(this.Width, this.Height);
                }
                set
                {
                    this.Width = (ushort)value.Width;
                    this.Height = (ushort)value.Height;
                }
            }
            /// <summary>
            /// The logical screen always starts at the origin, so the setter keeps only width and
            /// height.
            /// </summary>
            public Rectangle Region
            {
                get
                {
                    return new Rectangle(0, 0, this.Width, this.Height);
                }
                set
                {
                    this.Width = (ushort)value.Width;
                    this.Height = (ushort)value.Height;
                }
            }

            /// <summary>
            /// Bit 7 is the global table flag, bits 4 to 6 hold colour resolution minus one, bit 3
            /// the sort flag and bits 0 to 2 the table size exponent minus one.
            /// </summary>
            private byte Packed;

            public byte BackgroundColorIndex;

            public byte PixelAspectRatio;

            public int GlobalColorTableSize
            {
                get
                {
                    // Returns the entry count, 2 to 256: a stored 2 gives 1 << 3 = 8.
                    return 1 << ((this.Packed & 0x07) + 1);
                }
                set
                {
                    if (value < 2)
                    {
                        throw new ArgumentOutOfRangeException("No less than 2 colors may be used.");
                    }
                    else if (value > 256)
                    {
                        throw new ArgumentOutOfRangeException("No more than 256 colors may be used.");
                    }
                    this.Packed &= 0xf8;
                    // Stores ceil(log2(value)) - 1, rounding the count up to a power of two: 5
                    // colours store 2 and read back as 8, 256 colours store 7.
                    this.Packed |= (byte)(Math.Ceiling(Math.Log(value, 2)) - 1);
                }
            }
            public bool ColorTableSorted
            {
                get
                {
                    return (this.Packed & 0x08) != 0;
                }
                set
                {
                    if (value)
                    {
                        this.Packed |= 0x08;
                    }
                    else
                    {
                        this.Packed &= 0xf7;
                    }
                }
            }
            public int BitsPerColor
            {
                get
                {
                    // Bits 4 to 6 hold the resolution minus one, so 5 bits per colour is stored as
                    // 4.
                    return ((this.Packed >> 4) & 0x7) + 1;
                }
                set
                {

                    if (value < 1 || value > 8)
                    {
                        throw new ArgumentOutOfRangeException("Color values must use 1 bit at least and 8 bits at most.");
                    }
                    this.Packed &= 0x8f;
                    this.Packed |= (byte)((value - 1) << 4);
                }
            }
            public bool GlobalColorTableUsed
            {
                get
                {
                    return (this.Packed & 0x80) != 0;
                }
                set
                {
                    if (value)
                    {
                        this.Packed |= 0x80;
                    }
                    else
                    {
                        this.Packed &= 0x7f;
                    }
                }
            }

            public SizeF AspectRatio
            {
                get
                {
                    // A stored zero means no ratio is given and is reported as square pixels.
                    if (this.PixelAspectRatio == 0)
                    {
                        return new SizeF(1, 1);
                    }
                    else
                    {
                        // A non-zero byte gives width over height as (value + 15) / 64; a stored
                        // 49 gives 1.0.
                        return new SizeF((this.PixelAspectRatio + 15) / 64f, 1);
                    }
                }

            }

            /// <summary>
            /// All flags start clear, so no global table is announced until GlobalColorTableUsed is
            /// set.
            /// </summary>
            public GifLogicalScreenDescriptor(Size Size)
            {
                this.Width = (ushort)Size.Width;
                this.Height = (ushort)Size.Height;
                this.Packed = 0;
                this.BackgroundColorIndex = 0;
                this.PixelAspectRatio = 0;
            }
            public GifLogicalScreenDescriptor(Stream Input)
            {
                BinaryReader Reader = new BinaryReader(Input);
                this.Width = Reader.ReadUInt16();
                this.Height = Reader.ReadUInt16();
                this.Packed = Reader.ReadByte();
                this.BackgroundColorIndex = Reader.ReadByte();
                this.PixelAspectRatio = Reader.ReadByte();

            }
            /// <summary>
            /// Writes seven bytes in the same order the stream constructor reads them.
            /// </summary>
            public void WriteTo(Stream Output)
            {
                BinaryWriter Writer = new BinaryWriter(Output);
                Writer.Write(this.Width);
                Writer.Write(this.Height);
                Writer.Write(this.Packed);
                Writer.Write(this.BackgroundColorIndex);
                Writer.Write(this.PixelAspectRatio);
            }
        }

        /// <summary>
        /// Keeps each entry as a three-byte red, green, blue array; entries are written back to
        /// back with no count, so a reader learns the size from the descriptor that announced the
        /// table.
        /// </summary>
        private struct GifColorTable
        {
            private byte[][] ColorBytes;
            public Color[] Palette
            {
                get
                {
                    Color[] Palette = new Color[this.ColorBytes.Length];
                    for (int i = 0; i < Palette.Length; i++)
                    {
                        Palette[i] = Color.FromArgb(this.ColorBytes[i][0], this.ColorBytes[i][1], this.ColorBytes[i][2]);
                    }
                    return Palette;
                }
                set
                {
                    this.ColorBytes = new byte[this.ColorBytes.Length][];
                    for (int i = 0; i < this.ColorBytes.Length; i++)
                    {
                        this.ColorBytes[i] = new byte[3] { value[i].R, value[i].G, value[i].B };
                    }
                }
            }
            public Color GetColor(int ColorIndex)
            {
                return Color.FromArgb(this.ColorBytes[ColorIndex][0], this.ColorBytes[ColorIndex][1], this.ColorBytes[ColorIndex][2]);
            }
            public void SetColor(Color NewColor, int ColorIndex)
            {
                this.ColorBytes[ColorIndex][0] = NewColor.R;
                this.ColorBytes[ColorIndex][1] = NewColor.G;
                this.ColorBytes[ColorIndex][2] = NewColor.B;
            }

            /// <summary>
            /// Scales each channel from ColorResolution bits up to 0-255: at 5 bits a stored 16
            /// becomes round(16 * 255 / 31) = 132 and 31 becomes 255, so the palette passed in
            /// holds reduced values such as GetColors produces.
            /// </summary>
            public GifColorTable(Color[] Palette, int ColorResolution)
            {
                if (Palette.Length < 2)
                {
                    throw new ArgumentOutOfRangeException("No less than 2 colors may be used.");
                }
                else if (Palette.Length > 256)
                {
                    throw new ArgumentOutOfRangeException("No more than 256 colors may be used.");
                }
                // Rounds the entry count up to a power of two, as the packed size fields can only
                // express such counts; 5 colours give 8 entries.
                this.ColorBytes = new byte[1 << ((int)Math.Ceiling(Math.Log(Palette.Length, 2)))][];
                for (int i = 0; i < Palette.Length; i++)
                {
                    Color CorrectedValues = Color.FromArgb((int)Math.Round(Palette[i].R * 255M / ((1 << ColorResolution) - 1)), (int)Math.Round(Palette[i].G * 255M / ((1 << ColorResolution) - 1)), (int)Math.Round(Palette[i].B * 255M / ((1 << ColorResolution) - 1)));
                    this.ColorBytes[i] = new byte[3] { CorrectedValues.R, CorrectedValues.G, CorrectedValues.B };
                }
                // Pads the extra entries with black so WriteTo emits the full power-of-two table
                // the descriptor announces.
                for (int i = Palette.Length; i < this.ColorBytes.Length; i++)
                {
                    this.ColorBytes[i] = new byte[3];
                }


            }
            public GifColorTable(int GlobalColorTableSize)
            {
                if (GlobalColorTableSize < 2)
                {
                    throw new ArgumentOutOfRangeException("No less than 2 colors may be used.");
                }
                else if (GlobalColorTableSize > 256)
                {
                    throw new ArgumentOutOfRangeException("No more than 256 colors may be used.");
                }
                // Same power-of-two rounding as above, with every entry zero.
                this.ColorBytes = new byte[1 << ((int)Math.Ceiling(Math.Log(GlobalColorTableSize, 2)))][];
                for (int i = 0; i < this.ColorBytes.Length; i++)
                {
                    this.ColorBytes[i] = new byte[3];
                }
            }
            /// <summary>
            /// Here the argument is the entry count itself, used unrounded; the constructor reads
            /// count * 3 bytes.
            /// </summary>
            public GifColorTable(Stream Input, int GlobalColorTableSize)
            {
                if (GlobalColorTableSize < 1 || GlobalColorTableSize > 256)
                {
                    throw new ArgumentOutOfRangeException();
                }
                BinaryReader Reader = new BinaryReader(Input);
                this.ColorBytes = new byte[GlobalColorTableSize][];
                for (int i = 0; i < this.ColorBytes.Length; i++)
                {
                    this.ColorBytes[i] = Reader.ReadBytes(3);
                }
            }
            public void WriteTo(Stream Output)
            {
                BinaryWriter Writer = new BinaryWriter(Output);
                for (int i = 0; i < this.ColorBytes.Length; i++)
                {
                    Writer.Write(this.ColorBytes[i]);
                }
            }
        }

        /// <summary>
        /// Ten-byte image block: the 0x2C separator, left, top, width, height and a packed byte.
        /// </summary>
        private struct GifImageDescriptor
        {
            private static byte ImageSeparator
            {
                get
                {
                    return 0x2c; //,-ImageSeparator-,
                }
            }
            public ushort ImageLeft;
            public ushort ImageTop;

            public Point Location
            {
                get
                {
                    return new Point(this.ImageLeft, this.ImageTop);
                }
                set
                {
                    this.ImageLeft = (ushort)value.X;
                    this.ImageTop = (ushort)value.Y;
                }
            }
            public ushort ImageWidth;
            public ushort ImageHeight;
            public Size Size
            {
                get
                {
                    return new Size(this.ImageWidth, this.ImageHeight);
                }
                set
                {
                    this.ImageWidth = (ushort)value.Width;
                    this.ImageHeight = (ushort)value.Height;
                }
            }
            public Rectangle Region
            {
                get
                {
                    return new Rectangle(this.ImageLeft, this.ImageTop, this.ImageWidth, this.ImageHeight);
                }
                set
                {
                    this.ImageLeft = (ushort)value.Left;
                    this.ImageTop = (ushort)value.Top;
                    this.ImageWidth = (ushort)value.Width;
                    this.ImageHeight = (ushort)value.Height;
                }
            }

            /// <summary>
            /// Bit 7 is the local table flag, bit 6 interlace, bit 5 the sort flag and bits 0 to 2
            /// the table size exponent minus one.
            /// </summary>
            private byte Packed;
            public int LocalColorTableSize
            {
                get
                {
                    // Unlike GlobalColorTableSize this returns the exponent, 1 to 8, not the entry
                    // count; a stored 2 gives 3, meaning 8 entries.
                    return (this.Packed & 0x07) + 1;
                }
                set
                {
                    if (value < 1 || value > 8)
                    {
                        throw new ArgumentOutOfRangeException("Size must be 1 bit at least and 8 bits at most.");
                    }
                    this.Packed &= 0xf8;
                    // The low bits were just cleared, so adding value - 1 sets them as an OR
                    // would.
                    this.Packed += (byte)(value - 1);
                }
            }
            public bool LocalColorTableSorted
            {
                get
                {
                    return (this.Packed & 0x20) != 0;
                }
                set
                {
                    if (value)
                    {
                        this.Packed |= 0x20;
                    }
                    else
                    {
                        this.Packed &= 0xdf;
                    }
                }
            }
            public bool Interlaced
            {
                get
                {
                    return (this.Packed & 0x40) != 0;
                }
                set
                {
                    if (value)
                    {
                        this.Packed |= 0x40;
                    }
                    else
                    {
                        this.Packed &= 0xbf;
                    }
                }
            }
            public bool LocalColorTableUsed
            {
                get
                {
                    return (this.Packed & 0x80) != 0;
                }
                set
                {
                    if (value)
                    {
                        this.Packed |= 0x80;
                    }
                    else
                    {
                        this.Packed &= 0x7f;
                    }
                }
            }


            public GifImageDescriptor(Rectangle Region)
            {
                this.ImageLeft = (ushort)Region.Left;
                this.ImageTop = (ushort)Region.Top;
                this.ImageWidth = (ushort)Region.Width;
                this.ImageHeight = (ushort)Region.Height;
                this.Packed = 0;
            }
            /// <summary>
            /// Expects the stream to sit at the separator byte and throws InvalidDataException
            /// otherwise.
            /// </summary>
            public GifImageDescriptor(Stream Input)
            {

                BinaryReader Reader = new BinaryReader(Input);
                if (Input.ReadByte() != ImageSeparator)
                {
                    throw new InvalidDataException();
                }
                this.ImageLeft = Reader.ReadUInt16();
                this.ImageTop = Reader.ReadUInt16();
                this.ImageWidth = Reader.ReadUInt16();
                this.ImageHeight = Reader.ReadUInt16();
                this.Packed = Reader.ReadByte();
            }
            public void WriteTo(Stream Output)
            {

                BinaryWriter Writer = new BinaryWriter(Output);
                Writer.Write(ImageSeparator);
                Writer.Write(ImageLeft);
                Writer.Write(ImageTop);
                Writer.Write(ImageWidth);
                Writer.Write(ImageHeight);
                Writer.Write(this.Packed);

            }
        }

        /// <summary>
        /// Eight-byte block placed before an image: introducer 0x21, label 0xF9, block size 4, the
        /// four data bytes and a zero terminator.
        /// </summary>
        private struct GifGraphicsControlExtension
        {
            private static byte ExtensionIntroducer
            {
                get
                {
                    return 0x21; //!----ExtensionIntroducer----!
                }
            }
            private static byte GraphicControlLabel
            {
                get
                {
                    return 0xf9; //----------------------------ù
                }
            }
            private static byte BlockSize
            {
                get
                {
                    return 0x04; //-----BlockSize-----
                }
            }
            /// <summary>
            /// Bit 0 is the transparency flag, bit 1 the user input flag and bits 2 to 4 the
            /// disposal method.
            /// </summary>
            private byte Packed;

            public bool Transparency
            {
                get
                {
                    return (this.Packed & 0x01) != 0;
                }
                set
                {
                    if (value)
                    {
                        this.Packed |= 0x01;
                    }
                    else
                    {
                        this.Packed &= 0xfe;
                    }
                }
            }
            public bool UserInputProgression
            {
                get
                {
                    return (this.Packed & 0x02) != 0;
                }
                set
                {
                    if (value)
                    {
                        this.Packed |= 0x02;
                    }
                    else
                    {
                        this.Packed &= 0xfd;
                    }
                }
            }
            public GifDisposalMethod DisposalMethod
            {
                get
                {
                    return (GifDisposalMethod)((this.Packed >> 2) & 0x07);
                }
                set
                {
                    if ((byte)value < 0 || (byte)value > 7)
                    {
                        this.Packed &= 227;
                    }
                    this.Packed |= (byte)((byte)value << 2);
                }
            }

            /// <summary>
            /// Frame delay as written to the file; GIF89a counts it in hundredths of a second.
            /// </summary>
            public ushort Delay;

            /// <summary>
            /// Palette index a decoder treats as transparent, honoured only when Transparency is
            /// set.
            /// </summary>
            public byte TransparentColorIndex;

            private static byte BlockTerminator
            {
                get
                {
                    return 0x00;
                }
            }


            /// <summary>
            /// Checks each fixed byte in order and throws InvalidDataException on the first
            /// mismatch, so the stream must sit at the extension introducer.
            /// </summary>
            public GifGraphicsControlExtension(Stream Input)
            {
                BinaryReader Reader = new BinaryReader(Input);
                if (Input.ReadByte() != GifGraphicsControlExtension.ExtensionIntroducer)
                {
                    throw new InvalidDataException();
                }
                if (Input.ReadByte() != GifGraphicsControlExtension.GraphicControlLabel)
                {
                    throw new InvalidDataException();
                }
                if (Input.ReadByte() != GifGraphicsControlExtension.BlockSize)
                {
                    throw new InvalidDataException();
                }
                this.Packed = Reader.ReadByte();
                this.Delay = Reader.ReadUInt16();
                this.TransparentColorIndex = Reader.ReadByte();
                if (Input.ReadByte() != GifGraphicsControlExtension.BlockTerminator)
                {
                    throw new InvalidDataException();
                }

            }

            public void WriteTo(Stream Output)
            {
                BinaryWriter Writer = new BinaryWriter(Output);
                Writer.Write(GifGraphicsControlExtension.ExtensionIntroducer);
                Writer.Write(GifGraphicsControlExtension.GraphicControlLabel);
                Writer.Write(GifGraphicsControlExtension.BlockSize);
                Writer.Write(this.Packed);
                Writer.Write(this.Delay);
                Writer.Write(this.TransparentColorIndex);
                Writer.Write(GifGraphicsControlExtension.BlockTerminator);
            }
        }

        /// <summary>
        /// Application extension carrying the loop count: introducer, label 0xFF, block size 11 for
        /// the eight identifier and three code bytes, a three-byte sub-block holding 1 and the
        /// count, then a terminator.
        /// </summary>
        private struct GifNetscapeLoopingExtension
        {
            private static byte ExtensionIntroducer
            {
                get
                {
                    return 0x21; //!----ExtensionIntroducer----!
                }
            }
            private static byte ApplicationExtensionLabel
            {
                get
                {
                    return 0xff; //----------------------------ÿ
                }
            }
            private static byte BlockSize
            {
                get
                {
                    return 0x0b; //-----BlockSize-----
                }
            }
            private static string ApplicationIdentifier
            {
                get
                {
                    return "NETSCAPE"; //N|E|T|S|C|A|P|E|
                }
            }
            private static byte[] ApplicationAuthenticationCode
            {
                get
                {
                    return Encoding.ASCII.GetBytes("2.0"); //2|.|0|
                }
            }
            private static byte SubBlockSize
            {
                get
                {
                    return 0x03; //---SubBlockSize---
                }
            }
            private static byte SubBlockIdentifier
            {
                get
                {
                    return 0x01;
                }
            }
            private static byte BlockTerminator
            {
                get
                {
                    return 0x00;
                }
            }
            /// <summary>
            /// Written as a little-endian ushort; by common convention a count of 0 asks viewers to
            /// loop without end.
            /// </summary>
            public ushort LoopIterations;

            public GifNetscapeLoopingExtension(ushort LoopIterations)
            {
                this.LoopIterations = LoopIterations;
            }
            public GifNetscapeLoopingExtension(Stream Input)
            {
                BinaryReader Reader = new BinaryReader(Input);
                if (Input.ReadByte() != GifNetscapeLoopingExtension.ExtensionIntroducer)
                {
                    throw new InvalidDataException();
                }
                if (Input.ReadByte() != GifNetscapeLoopingExtension.ApplicationExtensionLabel)
                {
                    throw new InvalidDataException();
                }
                if (Input.ReadByte() != GifNetscapeLoopingExtension.BlockSize)
                {
                    throw new InvalidDataException();
                }
                // ReadChars uses the reader's default UTF-8 decoding, which takes one byte for
                // each of these ASCII characters, matching the eight bytes WriteTo emits.
                if (new string(Reader.ReadChars(8)) != GifNetscapeLoopingExtension.ApplicationIdentifier)
                {
                    throw new InvalidDataException();
                }
                if (!Enumerable.SequenceEqual(Reader.ReadBytes(3), GifNetscapeLoopingExtension.ApplicationAuthenticationCode))
                {
                    throw new InvalidDataException();
                }
                if (Input.ReadByte() != GifNetscapeLoopingExtension.SubBlockSize)
                {
                    throw new InvalidDataException();
                }
                if (Input.ReadByte() != SubBlockIdentifier)
                {
                    throw new InvalidDataException();
                }
                this.LoopIterations = Reader.ReadUInt16();
                if (Input.ReadByte() != GifNetscapeLoopingExtension.BlockTerminator)
                {
                    throw new InvalidDataException();
                }


            }
            public void WriteTo(Stream Output)
            {
                BinaryWriter Writer = new BinaryWriter(Output);
                Writer.Write(GifNetscapeLoopingExtension.ExtensionIntroducer);
                Writer.Write(ApplicationExtensionLabel);
                Writer.Write(GifNetscapeLoopingExtension.BlockSize);
                // Written as a char array so no length prefix is added, as
                // BinaryWriter.Write(string) would do.
                Writer.Write(GifNetscapeLoopingExtension.ApplicationIdentifier.ToCharArray());
                Writer.Write(GifNetscapeLoopingExtension.ApplicationAuthenticationCode);
                Writer.Write(GifNetscapeLoopingExtension.SubBlockSize);
                Writer.Write(SubBlockIdentifier);
                Writer.Write(this.LoopIterations);
                Writer.Write(GifNetscapeLoopingExtension.BlockTerminator);
            }
        }

        /// <summary>
        /// A single 0x3B byte that ends the file.
        /// </summary>
        private struct GifTrailer
        {
            public static byte TrailerMarker
            {
                get
                {
                    return 0x3b; //;--------;
                }
            }
            public static void WriteTo(Stream Output)
            {
                Output.WriteByte(TrailerMarker);
            }
        }

        private enum GifDisposalMethod
        {
            /// <summary>
            /// No specified action
            /// </summary>
            Unspecified = 0,
            /// <summary>
            /// Leave the graphics data in place
            /// </summary>
            DoNotDispose = 1,
            /// <summary>
            /// Graphics data is restored to background color
            /// </summary>
            RestoreToBackground = 2,
            /// <summary>
            /// Graphics data is returned to what is was before this frame
            /// </summary>
            RestoreToPrevious = 3,
            /// <summary>
            /// Undefined Method 1
            /// </summary>
            Undefined1 = 4,
            /// <summary>
            /// Undefined Method 2
            /// </summary>
            Undefined2 = 5,
            /// <summary>
            /// Undefined Method 3
            /// </summary>
            Undefined3 = 6,
            /// <summary>
            /// Undefined Method 4
            /// </summary>
            Undefined4 = 7
        }

        /// <summary>
        /// Hash of each learned LZW string; entry i belongs to CodeTable[i + CodeTableHashStart],
        /// so both lists grow and reset together.
        /// </summary>
        private List<byte> HashCodeTable = new List<byte>();

        /// <summary>
        /// Permutation of 0 to 255 that MakeHash uses as its substitution table.
        /// </summary>
        private byte[] HashTable = new byte[256];

        /// <summary>
        /// Index of the first learned code, TableStart + 2, set by WriteImage and read by
        /// FindInCodeTable.
        /// </summary>
        private int CodeTableHashStart;

        /// <summary>
        /// Draws each of the 256 values exactly once, so HashTable is a random permutation. The
        /// permutation only changes which entries FindInCodeTable compares, not which code it
        /// returns, so the encoded output does not depend on it.
        /// </summary>
        public GIFIO()
        {
            List<byte> TempStorage = new List<byte>(256);
            for (int i = 0; i < 256; i++)
            {
                TempStorage.Add((byte)i);
            }

            Random RNG = new Random();

            for (int i = 0; i < 256; i++)
            {
                int ArrayIndex = RNG.Next(0, TempStorage.Count);
                this.HashTable[i] = TempStorage[ArrayIndex];
                TempStorage.RemoveAt(ArrayIndex);
            }
        }

        /// <summary>
        /// Frames must be non-empty, the first frame sets the screen size, and Delays needs an
        /// entry for every frame. The returned stream is left positioned at its end, so a reader
        /// must rewind it.
        /// </summary>
        public MemoryStream MakeGIF(Bitmap[] Frames, ushort[] Delays, ushort LoopCount, int ColorResolution, bool FastMode)
        {
            MemoryStream Output = new MemoryStream();

            if (ColorResolution < 1 || ColorResolution > 8)
            {
                throw new ArgumentOutOfRangeException(ColorResolution.ToString());
            }
            // The header goes out first; the screen descriptor is held back because its global
            // table flags are only known after the frame loop.
            GifHeader Header = new GifHeader(GifVersion.GIF89a);
            Header.WriteTo(Output);

            // Built now but written after the global table and before the first frame.
            GifNetscapeLoopingExtension LoopingExtension = new GifNetscapeLoopingExtension(LoopCount);

            GifLogicalScreenDescriptor ScreenDescriptor = new GifLogicalScreenDescriptor();
            ScreenDescriptor.Width = (ushort)Frames[0].Width;
            ScreenDescriptor.Height = (ushort)Frames[0].Height;
            // Records the colour resolution in the packed byte; the colour values themselves are
            // reduced in GetColors and WriteImage.
            ScreenDescriptor.BitsPerColor = ColorResolution;

            List<KeyValuePair<Color, int>>[] Colors = new List<KeyValuePair<Color, int>>[Frames.Length];

            for (int i = 0; i < Frames.Length; i++)
            {
                // Each list holds every distinct reduced colour of a frame with its pixel count,
                // and always one fully transparent entry.
                Colors[i] = GetColors(Frames[i], ColorResolution);
            }

            List<KeyValuePair<Color, int>> GreatestCommons = new List<KeyValuePair<Color, int>>();

            for (int i = 0; i < Colors.Length; i++)
            {
                if (Colors[i].Count > 256)
                {
                    throw new ArgumentException(string.Format("Frame {0} uses more than 256 colors", i));
                }
                // Merges the per-frame counts into one list keyed by colour, so a colour used in
                // several frames is ranked by its total pixel count.
                for (int j = 0; j < Colors[i].Count; j++)
                {
                    int FoundAt = GreatestCommons.FindIndex(a => a.Key == Colors[i][j].Key);
                    if (FoundAt == -1)
                    {
                        GreatestCommons.Add(new KeyValuePair<Color, int>(Colors[i][j].Key, Colors[i][j].Value));
                    }
                    else
                    {
                        GreatestCommons[FoundAt] = new KeyValuePair<Color, int>(GreatestCommons[FoundAt].Key, GreatestCommons[FoundAt].Value + Colors[i][j].Value);
                    }
                }
            }
            // Sorted by descending count, so the truncation to 256 below keeps the most used
            // colours, and their order becomes the global palette order.
            GreatestCommons.Sort((a, b) => b.Value.CompareTo(a.Value));

            List<Color> GlobalColors = new List<Color>();
            for (int i = 0; i < GreatestCommons.Count && i < 256; i++)
            {
                GlobalColors.Add(GreatestCommons[i].Key);
            }
            // First fully transparent entry; since every frame list includes one, it is present
            // whenever the merged list has 256 entries or fewer.
            int TransparentIndex = GlobalColors.FindIndex(a => a.A == 0);
            GifColorTable GlobalColorTable = new GifColorTable();
            bool GlobalColorTableWritten = false;
            MemoryStream[] OutputFrames = new MemoryStream[Frames.Length];
            for (int Frame = 0; Frame < Frames.Length; Frame++)
            {
                MemoryStream CurrentFrame = new MemoryStream();

                // A frame fits the global palette when each of its colours is in it; its
                // transparent colour is matched by any entry with alpha zero.
                bool SupportedByGlobalPalette = true;
                foreach (var Color in Colors[Frame])
                {
                    if (Color.Key.A == 0)
                    {
                        if (GlobalColors.FindIndex(a => a.A == 0) == -1)
                        {
                            SupportedByGlobalPalette = false;
                            break;
                        }
                    }
                    else if (!GlobalColors.Contains(Color.Key))
                    {
                        SupportedByGlobalPalette = false;
                        break;
                    }
                }

                // Every frame is given the restore-to-background disposal.
                GifGraphicsControlExtension FrameControlExtension = new GifGraphicsControlExtension();
                FrameControlExtension.DisposalMethod = GifDisposalMethod.RestoreToBackground;
                FrameControlExtension.Delay = Delays[Frame];
                // Frame 0 always covers the full canvas; later frames are cropped to this
                // rectangle, which also becomes their position on the screen.
                var DifferenceRectangle = Extensions.Ext.GetRegion(Frames[Frame]);
                GifImageDescriptor ImageDescriptor;
                if (Frame == 0)
                {
                    ImageDescriptor = new GifImageDescriptor(new Rectangle(0, 0, Frames[Frame].Width, Frames[Frame].Height));
                }
                else
                {
                    ImageDescriptor = new GifImageDescriptor(DifferenceRectangle);
                }

                if (SupportedByGlobalPalette)
                {
                    // Only the first frame that fits sets up the global table; GlobalColors is
                    // fixed before the loop, so the table is the same whichever frame triggers it.
                    if (!GlobalColorTableWritten)
                    {
                        ScreenDescriptor.GlobalColorTableUsed = true;
                        ScreenDescriptor.GlobalColorTableSize = GlobalColors.Count;
                        ScreenDescriptor.ColorTableSorted = true;
                        // Receives the reduced colours in ranked order, so the index WriteImage
                        // finds with IndexOf matches the table entry.
                        GlobalColorTable = new GifColorTable(GlobalColors.ToArray(), ColorResolution);
                        GlobalColorTableWritten = true;
                        if (TransparentIndex != -1)
                        {
                            // Points the background index at the transparent entry when one
                            // exists; otherwise it stays 0.
                            ScreenDescriptor.BackgroundColorIndex = (byte)TransparentIndex;
                        }
                    }
                    if (TransparentIndex != -1)
                    {
                        FrameControlExtension.Transparency = true;
                        FrameControlExtension.TransparentColorIndex = (byte)TransparentIndex;
                    }

                    // Block order inside the frame: control extension, image descriptor, then
                    // image data; no local table follows on this path.
                    FrameControlExtension.WriteTo(CurrentFrame);
                    ImageDescriptor.WriteTo(CurrentFrame);
                    if (Frame == 0)
                    {
                        WriteImage(Frames[Frame], GlobalColors, ColorResolution).WriteTo(CurrentFrame);
                    }
                    else
                    {
                        // Crops the frame to the rectangle from GetRegion; the clone is disposed
                        // once its pixels have been encoded.
                        Bitmap Region = Frames[Frame].Clone(DifferenceRectangle, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        WriteImage(Region, GlobalColors, ColorResolution).WriteTo(CurrentFrame);
                        Region.Dispose();
                    }
                }
                else
                {
                    // Ranks the frame's own colours by count for its local table.
                    Colors[Frame].Sort((a, b) => b.Value.CompareTo(a.Value));
                    List<Color> LocalColors = new List<Color>();
                    for (int i = 0; i < Colors[Frame].Count && i < 256; i++)
                    {
                        LocalColors.Add(Colors[Frame][i].Key);
                    }
                    int LocalTransparentIndex = LocalColors.FindIndex(a => a.A == 0);
                    GifColorTable LocalColorTable = new GifColorTable(LocalColors.ToArray(), ColorResolution);
                    ImageDescriptor.LocalColorTableUsed = true;
                    ImageDescriptor.LocalColorTableSorted = true;
                    // Stores the exponent: 5 colours give ceil(log2 5) = 3, so decoders read 8
                    // entries, matching the padded table GifColorTable builds.
                    ImageDescriptor.LocalColorTableSize = (int)Math.Ceiling(Math.Log(LocalColors.Count, 2));
                    if (LocalTransparentIndex != -1)
                    {
                        FrameControlExtension.Transparency = true;
                        FrameControlExtension.TransparentColorIndex = (byte)LocalTransparentIndex;
                    }
                    FrameControlExtension.WriteTo(CurrentFrame);
                    ImageDescriptor.WriteTo(CurrentFrame);
                    // The local table goes directly after the descriptor and before the image
                    // data.
                    LocalColorTable.WriteTo(CurrentFrame);
                    if (Frame == 0)
                    {
                        WriteImage(Frames[Frame], LocalColors, ColorResolution).WriteTo(CurrentFrame);
                    }
                    else
                    {
                        Bitmap Region = Frames[Frame].Clone(DifferenceRectangle, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        WriteImage(Region, LocalColors, ColorResolution).WriteTo(CurrentFrame);
                        Region.Dispose();
                    }
                }
                OutputFrames[Frame] = CurrentFrame;
            }
            // Written after the loop so that the global table flags and size set inside it are
            // included.
            ScreenDescriptor.WriteTo(Output);
            if (GlobalColorTableWritten)
            {
                GlobalColorTable.WriteTo(Output);
            }
            LoopingExtension.WriteTo(Output);
            // Frames are appended in input order after the looping extension.
            foreach (MemoryStream Frame in OutputFrames)
            {
                Frame.WriteTo(Output);
            }
            GifTrailer.WriteTo(Output);
            return Output;
        }

        /// <summary>
        /// Encodes an image using the LZW method.
        /// </summary>
        /// <param name="Image">The Bitmap to encode to GIF format.</param>
        /// <param name="NewColors">The Colors to use for the image, this is used to map the colors back to Index values instead of byte triplets.</param>
        /// <returns>A MemoryStream containing encoded pixel data.</returns>
        private MemoryStream WriteImage(Bitmap Image, List<Color> NewColors, int BitsPerColor)
        {
            MemoryStream Output = new MemoryStream();
            // Right shift that reduces 8-bit channels to BitsPerColor bits, the same reduction
            // GetColors applies: at 5 bits, 200 >> 3 = 25.
            int Bits = 8 - BitsPerColor;
            MemoryStream CompressedBlock;
            Extensions.BitStream OutStream;
            // Every fully transparent pixel maps to this one index, whatever its colour bits.
            int TransparentIndex = NewColors.FindIndex(a => a.A == 0);
            // The table is rounded up to a power of two because GIF colour tables and LZW root
            // codes come in power-of-two counts, and to at least 4 because the GIF LZW minimum
            // code size is at least 2. Example: 5 colours give TableStart 8, and the clear code
            // is 8; 2 colours give TableStart 4, and the clear code is 4.
            int TableStart = (int)Math.Pow(2, Math.Max(2, Math.Ceiling(Math.Log(NewColors.Count, 2))));

            MemoryStream Uncompressed = new MemoryStream();
            // Locked as 32-bit ARGB so each pixel is four bytes at Scan0 + y * Stride + x * 4.
            BitmapData Source = Image.LockBits(new Rectangle(0, 0, Image.Width, Image.Height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            for (int y = 0; y < Image.Height; y++)
            {
                for (int x = 0; x < Image.Width; x++)
                {
                    // Reading those four bytes as one int gives the ARGB value Color.FromArgb
                    // expects.
                    Color Pixel = Color.FromArgb(Marshal.ReadInt32(Source.Scan0, (y * Source.Stride) + (x * 4)));
                    if (Pixel.A == 0)
                    {
                        Uncompressed.WriteByte((byte)TransparentIndex);
                    }
                    else
                    {
                        Pixel = Color.FromArgb(Pixel.R >> Bits, Pixel.G >> Bits, Pixel.B >> Bits);
                        // The palette holds reduced colours, so the lookup is made after the same
                        // shift.
                        Uncompressed.WriteByte((byte)NewColors.IndexOf(Pixel));
                    }
                }
            }
            Image.UnlockBits(Source);
            // Rewound so the LZW loop reads the indices from the start.
            Uncompressed.Position = 0;

            // Each entry is the pixel-index string a code stands for; the code is its list
            // position.
            List<List<short>> CodeTable = new List<List<short>>();

            // Reset for each image together with the learned entries, keeping it aligned with
            // CodeTable.
            HashCodeTable = new List<byte>();

            for (short i = 0; i < TableStart; i++)
            {
                CodeTable.Add(new List<short> { i });
            }
            short ClearCode = (short)CodeTable.Count;
            short EndCode = (short)(ClearCode + 1);
            // Empty placeholders reserve the clear and end codes, so learned strings start at
            // TableStart + 2; with TableStart 8 the first learned code is 10.
            CodeTable.Add(new List<short>());
            CodeTable.Add(new List<short>());
            CodeTableHashStart = CodeTable.Count;

            CompressedBlock = new MemoryStream();
            OutStream = new Extensions.BitStream(CompressedBlock);
            // The minimum code size is the bit count of the root codes, at least 2 bits, because
            // the GIF LZW encoding does not allow a code size of 1. Example: 2 colours give
            // CountBits(3) = 2. 16 colours give CountBits(15) = 4.
            byte MinimumCodeLength = (byte)Math.Max(2, Extensions.Ext.CountBits(TableStart - 1));
            // The first byte of the image data is the LZW minimum code size; the sub-blocks follow
            // it.
            Output.WriteByte(MinimumCodeLength);
            // Codes start one bit wider than the roots to leave room for the clear and end codes;
            // with a minimum of 2 they start at 3 bits.
            byte WorkingCodeLength = (byte)(MinimumCodeLength + 1);
            // A clear code opens the stream so the decoder starts from the root table.
            OutStream.WriteBits(ClearCode, WorkingCodeLength);
            List<short> PriorBuffer = new List<short>();
            List<short> CurrentBuffer = new List<short>(PriorBuffer);

            // CurrentBuffer grows while it matches a known string; when it stops matching, the
            // string is learned and the code of PriorBuffer, its longest known prefix, is sent.
            while (Uncompressed.Position < Uncompressed.Length)
            {
                short Pixel = (short)Uncompressed.ReadByte();
                CurrentBuffer.Add(Pixel);
                if (FindInCodeTable(CodeTable, CurrentBuffer) == -1)
                {
                    // The list object itself is stored, which is why CurrentBuffer is replaced
                    // with a new list below instead of being cleared.
                    CodeTable.Add(CurrentBuffer);
                    HashCodeTable.Add(MakeHash(CurrentBuffer));
                    // Code width grows once the table has filled the current width. The cap is 12
                    // bits (codes up to 4095). When the new string would take code 4096, the code
                    // for the longest known prefix is sent, then a clear code; the width returns to
                    // its starting value and every learned string is dropped, so encoder and
                    // decoder rebuild the same table.
                    if (CodeTable.Count > 4096)
                    {
                        OutStream.WriteBits(FindInCodeTable(CodeTable, PriorBuffer), WorkingCodeLength);
                        OutStream.WriteBits(ClearCode, WorkingCodeLength);
                        WorkingCodeLength = (byte)(MinimumCodeLength + 1);
                        HashCodeTable = new List<byte>();
                        CodeTable.RemoveRange(CodeTableHashStart, CodeTable.Count - CodeTableHashStart);
                    }
                    else
                    {
                        // The new entry is added before the prefix code is sent, so the table
                        // count runs one ahead: at width 3, the width becomes 4 once the table
                        // reaches 10 entries, before that step's code is written.
                        if (CodeTable.Count >= (1 << WorkingCodeLength) + 2)
                        {
                            WorkingCodeLength++;
                        }
                        OutStream.WriteBits(FindInCodeTable(CodeTable, PriorBuffer), WorkingCodeLength);
                    }
                    // The pixel that broke the match starts the next string.
                    CurrentBuffer = new List<short> { Pixel };
                }
                // A copy, so later additions to CurrentBuffer leave the prefix unchanged.
                PriorBuffer = new List<short>(CurrentBuffer);
            }
            // Flushes the last pending string, then the end-of-information code. A decoder adds a
            // table entry for each code it reads after the first and widens its codes as soon as
            // its next free code reaches 1 << width, so each of these two codes may need one more
            // bit, up to 12.
            if (WorkingCodeLength < 12 && CodeTable.Count > (1 << WorkingCodeLength))
            {
                WorkingCodeLength++;
            }
            OutStream.WriteBits(FindInCodeTable(CodeTable, PriorBuffer), WorkingCodeLength);
            if (WorkingCodeLength < 12 && CodeTable.Count >= (1 << WorkingCodeLength))
            {
                WorkingCodeLength++;
            }
            OutStream.WriteBits(EndCode, WorkingCodeLength);
            CompressedBlock.Position = 0;
            byte[] PartialRead;
            // Splits the compressed bytes into sub-blocks of up to 255 bytes, each preceded by its
            // length; the loop ends after writing a zero length, which is the block terminator.
            // 600 bytes give 255, 255, 90 and then 0.
            do
            {
                PartialRead = new byte[Math.Min(255, CompressedBlock.Length - CompressedBlock.Position)];
                Output.WriteByte((byte)PartialRead.Length);
                CompressedBlock.Read(PartialRead, 0, PartialRead.Length);
                Output.Write(PartialRead, 0, PartialRead.Length);
            } while (PartialRead.Length > 0);

            return Output;
        }

        /// <summary>
        /// Returns the code for IndexBuffer, or -1 when the string is not in the table.
        /// </summary>
        private int FindInCodeTable(List<List<short>> CodeTable, List<short> IndexBuffer)
        {
            // A single index is its own root code, since roots 0 to TableStart - 1 stand for
            // themselves.
            if (IndexBuffer.Count == 1)
            {
                return IndexBuffer[0];
            }
            int Hash = MakeHash(IndexBuffer);

            List<int> PartialMatches = new List<int>();
            // Linear scan collecting every learned entry with the same hash; hashes are one byte,
            // so different strings can share one.
            for (int i = 0; i < HashCodeTable.Count; i++)
            {
                if (HashCodeTable[i] == Hash)
                {
                    PartialMatches.Add(i);
                }
            }
            if (PartialMatches.Count == 0)
            {
                return -1;
            }

            foreach (int I in PartialMatches)
            {
                // The full sequence comparison settles collisions, and adding CodeTableHashStart
                // turns a hash-list index into a code.
                if (CodeTable[I + this.CodeTableHashStart].SequenceEqual(IndexBuffer))
                {
                    return I + this.CodeTableHashStart;
                }
            }
            return -1;
        }

        /// <summary>
        /// Byte hash over the sequence: each step XORs the running hash with the next index and
        /// looks the result up in the permutation. The indices are 0 to 255 here, so the XOR stays
        /// inside the table.
        /// </summary>
        private byte MakeHash(List<short> Code)
        {
            int Hash = 0;
            foreach (var Datum in Code)
            {
                Hash = HashTable[Hash ^ Datum];
            }
            return (byte)Hash;
        }

        /// <summary>
        /// Returns each distinct colour of the frame with its pixel count, channels shifted down to
        /// BitsPerColor bits; partly transparent pixels are stored as opaque, since only alpha zero
        /// is treated as transparent.
        /// </summary>
        private static List<KeyValuePair<Color, int>> GetColors(Bitmap Frame, int BitsPerColor)
        {
            Dictionary<Color, int> InitialValues = new Dictionary<Color, int>();
            int Bits = 8 - BitsPerColor;
            BitmapData Source = Frame.LockBits(new Rectangle(0, 0, Frame.Width, Frame.Height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // All fully transparent pixels are counted under this single key with alpha zero; it
            // is added up front, so the result always contains it, even with a count of 0.
            Color TransparentColor = Color.FromArgb(0, (Color.Transparent.R >> Bits), (Color.Transparent.G >> Bits), (Color.Transparent.B >> Bits));
            InitialValues.Add(TransparentColor, 0);

            for (int y = 0; y < Frame.Height; y++)
            {
                for (int x = 0; x < Frame.Width; x++)
                {
                    Color Pixel = Extensions.Ext.GetPixel(Source, x, y);
                    if (Pixel.A == 0)
                    {
                        InitialValues[TransparentColor]++;
                        continue;
                    }
                    Pixel = Color.FromArgb(Pixel.R >> Bits, Pixel.G >> Bits, Pixel.B >> Bits);
                    if (InitialValues.ContainsKey(Pixel))
                    {
                        InitialValues[Pixel]++;
                    }
                    else
                    {
                        InitialValues.Add(Pixel, 1);
                    }
                }
            }
            Frame.UnlockBits(Source);
            // Returned in dictionary order, unsorted; MakeGIF sorts by count where order matters.
            return InitialValues.ToList();
        }
    }
}
