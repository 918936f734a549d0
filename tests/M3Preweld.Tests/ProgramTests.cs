using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

// Each run sets the process-wide current directory and console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace M3Preweld.Tests
{
    public class ProgramTests
    {
        // Glyph widths: 0 (missing) 3, A 5, B 12, é 7, SATURNA 9, space 4, Saturn space 6.
        static readonly (int glyph, int width)[] Widths = { (0, 3), (1, 5), (2, 12), (3, 7), (4, 9), (0x40, 4), (0x9E, 6) };

        /// <summary>
        /// Writes the four inputs into a new folder: 79 names lines of "A" but for the given ones,
        /// and a font whose glyphs are solid blocks as wide as their widths.
        /// </summary>
        static string MakeInputs(params (int line, string text)[] lines)
        {
            // é is 0xE9 in Latin-1 as in Windows-1252; the program must register code page 1252 itself.
            var latin1 = Encoding.Latin1;
            string dir = Directory.CreateTempSubdirectory("m3preweld").FullName;
            string[] names = Enumerable.Repeat("A", 79).ToArray();
            foreach (var (line, text) in lines) names[line] = text;
            File.WriteAllLines(Path.Combine(dir, "castroll_names.txt"), names, latin1);
            File.WriteAllLines(Path.Combine(dir, "texttable.txt"), new[] { "01=A", "02=B", "03=é", "04=SATURNA" }, latin1);
            byte[] widths = new byte[256], font = new byte[256 * 32];
            foreach (var (glyph, width) in Widths)
            {
                widths[glyph] = (byte)width;
                int row = (0xFFFF << (16 - width)) & 0xFFFF;
                for (int y = 0; y < 16; y++)
                {
                    font[glyph * 32 + y * 2] = (byte)(row >> 8);
                    font[glyph * 32 + y * 2 + 1] = (byte)row;
                }
            }
            File.WriteAllBytes(Path.Combine(dir, "font_mainwidths.bin"), widths);
            File.WriteAllBytes(Path.Combine(dir, "font_mainfont.bin"), font);
            return dir;
        }

        /// <summary>
        /// Starts the program through its entry point in the folder and returns what it printed.
        /// </summary>
        static string Run(string dir)
        {
            string cwd = Directory.GetCurrentDirectory();
            TextWriter stdout = Console.Out;
            var output = new StringWriter();
            Directory.SetCurrentDirectory(dir);
            Console.SetOut(output);
            try
            {
                Assembly.Load("M3Preweld").EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(stdout);
                Directory.SetCurrentDirectory(cwd);
            }
            return output.ToString();
        }

        /// <summary>
        /// Runs the program on inputs with the given names lines and returns one output file.
        /// </summary>
        static byte[] Weld(string output, params (int line, string text)[] lines)
        {
            string dir = MakeInputs(lines);
            Run(dir);
            return File.ReadAllBytes(Path.Combine(dir, output));
        }

        static byte[] Entry(byte[] roll, int line) => roll.Skip(line * 8).Take(8).ToArray();

        [Fact]
        public void WeldsTheCastRoll()
        {
            string dir = MakeInputs((76, "B"));
            string output = Run(dir);

            Assert.Contains("\nB\n", output.Replace("\r", ""));
            byte[] roll = File.ReadAllBytes(Path.Combine(dir, "data_castroll_table.bin"));
            Assert.Equal(77 * 8, roll.Length);
            Assert.Equal(new byte[] { 1, 0, 0x4C, 0x01, 1, 0, 12, 0 }, Entry(roll, 76));
            byte[] gfx = File.ReadAllBytes(Path.Combine(dir, "font_castroll.bin"));
            Assert.Equal(79 * 32, gfx.Length);
            Assert.Equal(new byte[] { 0xFF, 0xF0 }, gfx.Skip(76 * 32).Take(2));
            Assert.Equal(10, File.ReadAllBytes(Path.Combine(dir, "text_sleep.bin")).Length);
        }

        [Fact]
        public void RollEntriesForValueLinesAndLine44()
        {
            byte[] roll = Weld("data_castroll_table.bin", (0, "*0123ABC"), (2, ""), (44, "AB"));
            // A `*` line holds its value and takes no tiles, so line 1 still starts at tile 256.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0xBC, 0x3A, 0x12, 0x00 }, Entry(roll, 0));
            Assert.Equal(new byte[] { 1, 0, 0x00, 0x01, 1, 0, 5, 0 }, Entry(roll, 1));
            // An empty line is a type-1 entry of no tiles and no width.
            Assert.Equal(new byte[] { 1, 0, 0x01, 0x01, 0, 0, 0, 0 }, Entry(roll, 2));
            // Line 44 is 17 pixels wide, in 2 tiles, at offset 120 - 17 / 2.
            Assert.Equal(new byte[] { 1, 0, 0x2A, 0x01, 2, 0, 112, 0 }, Entry(roll, 44));
        }

        [Fact]
        public void GlyphLookup()
        {
            byte[] roll = Weld("data_castroll_table.bin", (0, "~a a"), (1, "Z"), (2, "é"));
            // "~": upper-cased SATURN entries, and space as 0x9E: 9 + 6 + 9 pixels.
            Assert.Equal(new byte[] { 1, 0, 0x00, 0x01, 2, 0, 24, 0 }, Entry(roll, 0));
            // A character missing from the table is glyph 0, 3 pixels wide.
            Assert.Equal(new byte[] { 1, 0, 0x02, 0x01, 1, 0, 3, 0 }, Entry(roll, 1));
            // é is read from Windows-1252 in both the names and the table.
            Assert.Equal(new byte[] { 1, 0, 0x03, 0x01, 1, 0, 7, 0 }, Entry(roll, 2));
        }

        [Fact]
        public void GlyphSpillsAcrossTileEdge()
        {
            byte[] gfx = Weld("font_castroll.bin", (0, "BB"));
            // The second 12-pixel glyph starts at pixel 12: 4 pixels in the first tile, 8 in the next.
            for (int y = 0; y < 16; y++)
            {
                Assert.Equal(new byte[] { 0xFF, 0xFF }, gfx.Skip(y * 2).Take(2));
                Assert.Equal(new byte[] { 0xFF, 0x00 }, gfx.Skip(32 + y * 2).Take(2));
            }
        }

        [Fact]
        public void ClosingLinesTileMap()
        {
            // Tiles 0-76 are the roll's; the first closing line has tiles 77 and 78, the second 79.
            Assert.Equal(new byte[] { 8, 0, 0x4D, 0x01, 0x4E, 0x01, 0xFF, 0xFF, 0x4F, 0x01, 0xFF, 0xFF },
                Weld("text_sleep.bin", (77, "AB"), (78, "A")));
        }

        [Fact]
        public void MissingInputIsReportedAndNothingWritten()
        {
            string dir = MakeInputs();
            File.Delete(Path.Combine(dir, "font_mainwidths.bin"));

            Assert.Contains("There was an error reading the input files:", Run(dir));
            Assert.Equal(new[] { "castroll_names.txt", "font_mainfont.bin", "texttable.txt" },
                Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        }
    }
}
