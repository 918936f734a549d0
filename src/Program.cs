/*
 * Turns a list of text lines into 16-pixel-tall 1bpp graphics tiles plus two binary tables, using
 * a glyph bitmap file, a per-glyph width file and a hex-to-text lookup table. Main reads every
 * input, then walks the first rows + blanks lines in order. Each line either writes an 8-byte
 * record directly or is rendered glyph by glyph into packed tiles, and the running tile counter
 * vindex links the records to the tiles. The last two lines instead feed a separate table of tile
 * numbers. ToM3Text reads the shared doSaturnFont flag, so each line sets it before any lookup.
 */
using System;
using System.IO;
using System.Text;

namespace M3Preweld
{
    class Program
    {
        /// <summary>
        /// Filled once in Main and searched linearly by ToM3Text, so on duplicate texts the first
        /// entry wins.
        /// </summary>
        static textTableEntry[] textTable;

        static void Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // The input must hold at least rows + blanks (79) lines; the loop reads them outside
            // any try, so a shorter file throws.
            int rows = 77;
            int blanks = 2;
            int fontidbase = 256;

            string[] inputlines;
            byte[] mainfont, mainwidths;
            try
            {
                Console.WriteLine("Opening files...");
                inputlines = File.ReadAllLines(fileNames[0], Encoding.GetEncoding(1252));
                mainfont = File.ReadAllBytes(fileNames[1]);
                mainwidths = File.ReadAllBytes(fileNames[2]);
                string[] lines = File.ReadAllLines(fileNames[5], Encoding.GetEncoding(1252));
                textTable = new textTableEntry[lines.Length];
                for (int i = 0; i < lines.Length; i++)
                {
                    textTable[i] = new textTableEntry();
                    // Each table line is two hex digits, one separator character, then the text,
                    // e.g. "4A=x" gives hex 0x4A and text "x".
                    textTable[i].hex = byte.Parse(lines[i].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                    textTable[i].text = lines[i].Substring(3);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("There was an error reading the input files:\n\n" + e.Message);
                return;
            }

            // One 8-byte record per row: halfword kind, halfword tile id, then either a 32-bit
            // value or halfword tile count and halfword width.
            byte[] roll = new byte[rows * 8];
            byte[] gfxbuffer = new byte[0];
            byte[] glyphbuffer = new byte[32];
            int vindex = 0;
            int line = 0;
            string text = "";

            int vsub = 0;
            int tbuf = 0;
            int readbuf = 0;
            int readbuf2 = 0;
            byte[] nametable = new byte[0];
            int tblock = 0;

            // line is incremented on every pass and so always equals l; records are written only
            // while l < rows, but tiles are still generated for the trailing lines.
            for (int l = 0; l < rows + blanks; l++)
            {
                text = inputlines[l];
                Console.WriteLine(text);
                if (text.StartsWith('*'))
                {
                    if (l < rows)
                    {
                        WriteHWord(ref roll, line * 8 + 0, 0x00);
                        WriteHWord(ref roll, line * 8 + 2, 0x00);
                        // Lines starting with '*' get kind 0 and the 7 hex digits after the '*' as
                        // a 32-bit little-endian value, and produce no tiles.
                        WriteWord(ref roll, line * 8 + 4, Int32.Parse(text.Substring(1, 7), System.Globalization.NumberStyles.HexNumber));
                    }

                }
                else
                {
                    if (l < rows)
                    {
                        WriteHWord(ref roll, line * 8 + 0, 0x01);
                        // Tile ids start at fontidbase, so the first rendered tile of the output
                        // file is id 256.
                        WriteHWord(ref roll, line * 8 + 2, vindex + fontidbase);
                    }
                    if (text.StartsWith('~'))
                    {
                        doSaturnFont = true;
                        text = text.Substring(1);
                    }
                    else
                    {
                        doSaturnFont = false;
                    }
                    char[] chars = text.ToCharArray();
                    int vbump = 0;
                    for (int i = 0; i < chars.Length; i++)
                    {
                        // Sums glyph widths in pixels; characters missing from the table map to
                        // code 0 and use its width.
                        vbump += mainwidths[ToM3Text(chars[i].ToString())];
                    }
                    if (l < rows)
                    {
                        // Row 44 stores 120 - width/2 instead of the width, e.g. a width of 80
                        // pixels stores 80, one of 100 stores 70.
                        if (l == 44) WriteHWord(ref roll, line * 8 + 6, 120 - vbump / 2);
                        else WriteHWord(ref roll, line * 8 + 6, vbump);
                    }
                    // Rounds pixel width up to whole 16-pixel tiles: 37 becomes 2 + 1 = 3, while
                    // 32 stays 2.
                    vbump = (vbump >> 4) + ((vbump & 0xF) > 0 ? 1 : 0);
                    if (l < rows)
                        WriteHWord(ref roll, line * 8 + 4, vbump);
                    if (l == rows)
                    {
                        // Layout: 2-byte little-endian block length, vbump 2-byte tile numbers,
                        // and a 0xFFFF terminator; for example vbump 3 gives length 10.
                        Array.Resize(ref nametable, 2 + vbump * 2 + 2);
                        for(int i = 0; i < vbump; i++)
                        {
                            nametable[i*2 + 2] = (byte)((vindex + i) & 0xFF);
                            // The high byte is taken from the index plus fontidbase, while the low
                            // byte uses the plain index.
                            nametable[i*2 + 3] = (byte)(((vindex + i + fontidbase) >> 8) & 0xFF);
                        }
                        nametable[0] = (byte)((2 + vbump * 2 + 2) & 0xFF);
                        nametable[1] = (byte)(((2 + vbump * 2 + 2) >> 8) & 0xFF);
                        tblock = 2 + vbump * 2 + 2;
                        nametable[tblock - 2] = 0xFF;
                        nametable[tblock - 1] = 0xFF;
                    }
                    else if (l == rows + 1)
                    {
                        // The second closing line is appended at tblock, just after the first
                        // block's 0xFFFF terminator, and gets its own terminator at the very end.
                        Array.Resize(ref nametable, nametable.Length + vbump * 2 + 2);
                        for (int i = 0; i < vbump; i++)
                        {
                            nametable[i * 2 + tblock + 0] = (byte)((vindex + i) & 0xFF);
                            nametable[i * 2 + tblock + 1] = (byte)(((vindex + i + fontidbase) >> 8) & 0xFF);
                        }
                        nametable[nametable.Length - 2] = 0xFF;
                        nametable[nametable.Length - 1] = 0xFF;
                    }

                    // vbump still holds the tile count here, so the next line's tiles begin right
                    // after this line's.
                    vindex += vbump;
                    Array.Resize(ref gfxbuffer, gfxbuffer.Length + vbump * 32);
                    // Lines are composed in a zeroed scratch buffer so glyphs can be ORed
                    // together, then copied to the end of gfxbuffer.
                    byte[] tempbuffer = new byte[vbump * 32];
                    vsub = 0;
                    tbuf = 0;
                    for (int i = 0; i < chars.Length; i++)
                    {
                        // vbump is reused from here on as the current glyph's pixel width, and
                        // vsub is the bit column within tile tbuf where that glyph starts.
                        vbump = mainwidths[ToM3Text(chars[i].ToString())];
                        Array.Copy(mainfont, ToM3Text(chars[i].ToString()) * 32, glyphbuffer, 0, glyphbuffer.Length);
                        for (int y = 0; y < 16; y++)
                        {
                            readbuf = ReadRow(ref glyphbuffer, y);
                            // Shifting right by vsub places the glyph's left edge at column vsub;
                            // ORing keeps earlier glyphs that share the tile.
                            readbuf2 = readbuf >> vsub;
                            readbuf2 |= ReadRow(ref tempbuffer, y + tbuf*16);
                            WriteRow(ref tempbuffer, tbuf*16 + y, readbuf2);
                            if (vsub + vbump > 16)
                            {
                                // The bits pushed out on the right go to the same row of the next
                                // tile, e.g. with vsub 12 the glyph's leftmost 4 columns stay in
                                // tile tbuf and the rest move to tbuf+1.
                                readbuf2 = (readbuf << (16 - vsub)) & 0xFFFF;
                                readbuf2 |= ReadRow(ref tempbuffer, y + (tbuf+1)*16);
                                WriteRow(ref tempbuffer, (tbuf+1)*16 + y, readbuf2);
                            }
                        }
                        vsub += vbump;
                        if (vsub > 16)
                        {
                            // Carrying the overflow into the next tile: a 10-pixel glyph at vsub
                            // 12 moves vsub to 22, then to 6 in tile tbuf+1.
                            vsub -= 16;
                            tbuf++;
                        }
                    }
                    Array.Copy(tempbuffer, 0, gfxbuffer, gfxbuffer.Length - tempbuffer.Length, tempbuffer.Length);
                }
                line++;
            }

            try { 
                // Outputs are the row records, the concatenated tiles and the tile-number table;
                // any write error prints a message and stops the remaining writes.
                File.WriteAllBytes(fileNames[3], roll);
                File.WriteAllBytes(fileNames[4], gfxbuffer);
                File.WriteAllBytes(fileNames[6], nametable);
            }
            catch (Exception e)
            {
                Console.WriteLine("There was an error writing the output files:\n\n" + e.Message);
                return;
            }
        }

        /// <summary>
        /// Stores val as a little-endian 16-bit value at index and index+1.
        /// </summary>
        static void WriteHWord(ref byte[] buffer, int index, int val)
        {
            buffer[index] = (byte)(val & 0xFF);
            buffer[index + 1] = (byte)((val >> 8) & 0xFF);
        }

        /// <summary>
        /// Stores val as a little-endian 32-bit value over four bytes.
        /// </summary>
        static void WriteWord(ref byte[] buffer, int index, int val)
        {
            buffer[index] = (byte)(val & 0xFF);
            buffer[index + 1] = (byte)((val >> 8) & 0xFF);
            buffer[index + 2] = (byte)((val >> 16) & 0xFF);
            buffer[index + 3] = (byte)((val >> 24) & 0xFF);
        }

        /// <summary>
        /// Tile rows are big-endian 16-bit words, bit 15 being the leftmost pixel, which is what
        /// makes the right shifts in Main move pixels rightward.
        /// </summary>
        static int ReadRow(ref byte[] fbuf, int row)
        {
            int v = fbuf[row * 2] << 8;
            v += fbuf[row * 2 + 1];
            return v;
        }

        /// <summary>
        /// Inverse of ReadRow: high byte first, only the low 16 bits of val are kept.
        /// </summary>
        static void WriteRow(ref byte[] fbuf, int row, int val)
        {
            fbuf[row * 2 + 1] = (byte)(val & 0xFF);
            fbuf[row * 2] = (byte)((val >> 8) & 0xFF);
        }

        /// <summary>
        /// Set per line by Main before any call to ToM3Text; a leading '~' on a line switches
        /// lookups to the second table set.
        /// </summary>
        static bool doSaturnFont = false;

        /// <summary>
        /// Maps one character to a glyph code: a space returns a fixed code, otherwise the first
        /// table entry whose text matches; in the '~' mode the key is "SATURN" plus the uppercased
        /// character. Misses return 0.
        /// </summary>
        static byte ToM3Text(string s)
        {
            if (!doSaturnFont)
            {
                if (s.Equals(" ")) return 0x40;
                for (int i = 0; i < textTable.Length; i++)
                {
                    if (textTable[i].text.Equals(s)) return textTable[i].hex;
                }
                return 0x00;
            }
            else
            {
                if (s.Equals(" ")) return 0x9E;
                for (int i = 0; i < textTable.Length; i++)
                {
                    if (textTable[i].text.Equals("SATURN" + s.ToUpper())) return textTable[i].hex;
                }
                return 0x00;
            }
        }

        /// <summary>
        /// One parsed line of the text table: the glyph code and the text it stands for.
        /// </summary>
        public struct textTableEntry
        {
            public byte hex;
            public string text;
        }

        /// <summary>
        /// Indexed by position: 0 input lines, 1 glyphs, 2 widths, 3 row records out, 4 tiles out,
        /// 5 text table, 6 tile-number table out.
        /// </summary>
        static string[] fileNames = { "castroll_names.txt", "font_mainfont.bin", "font_mainwidths.bin", "data_castroll_table.bin", "font_castroll.bin", "texttable.txt", "text_sleep.bin" };
    }
}
