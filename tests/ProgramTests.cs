/*
 * These tests start the SBPC3 assembly's entry point with an argument array, as a command line
 * would, and capture what it prints. They then check the files it leaves in a temporary directory:
 * a QR grid text file, and a plotter file packed or unpacked in place. The packed layout checked
 * here is 48 header bytes, an Adler-32 at offset 48, the plain length at 52, the packed length at
 * 56, and a zlib stream from 60.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace SBPC3.Tests
{
    // Starts SBPC3 as the batch-plot program does: its entry point with the argument array.
    public class ProgramTests : IDisposable
    {
        private const string Header = "PIAFILEVERSION_2.0,PC3VER1,compress\r\npmzlibcodec";
        private const string Text = "meta_description=\"A3 图纸\"\r\nuser_defined_model_pathname=\"x\"\r\n";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty directory,
        /// and Dispose removes it along with any TEM files.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("sbpc3").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        private static string Run(params string[] args)
        {
            var output = new StringWriter();
            var saved = Console.Out;
            Console.SetOut(output);
            // The array is wrapped in object[] so it arrives as Main's single parameter rather
            // than being spread into separate arguments.
            try { Assembly.Load("SBPC3").EntryPoint!.Invoke(null, new object[] { args }); }
            finally { Console.SetOut(saved); }
            return output.ToString();
        }

        private string QrRows(string text)
        {
            string path = Path.Combine(dir, "qr.txt");
            Run("QR", text, path);
            return File.ReadAllText(path);
        }

        [Fact]
        public void QrWritesRowsOfModulesWithTheFinderPatternAtTopLeft()
        {
            string grid = QrRows("https://example.com/plot?id=42");
            // A trailing dash would yield an empty row and fail the next check.
            string[] rows = grid.Split('-');
            // 21 is the side of the smallest QR symbol.
            Assert.True(rows.Length >= 21);
            Assert.All(rows, row => Assert.Matches("^[01]+$", row));
            Assert.Single(rows.Select(row => row.Length).Distinct());
            // Trimming leading zeros skips the quiet zone, so the first inked row must open with
            // the seven-module top edge of a finder pattern.
            Assert.StartsWith("1111111", rows.First(row => row.Contains('1')).TrimStart('0'));
            Assert.NotEqual(grid, QrRows("another text"));
        }

        [Fact]
        public void CompressPacksPlainTextBehindTheSixtyByteHeader()
        {
            string path = Path.Combine(dir, "plotter.pc3");
            File.WriteAllText(path, Text);
            // The text contains non-ASCII characters, so this is the UTF-8 byte count, not the
            // character count.
            long plainLength = new FileInfo(path).Length;

            Assert.Equal("success", Run("c", path));

            byte[] packed = File.ReadAllBytes(path);
            Assert.Equal(Header, Encoding.ASCII.GetString(packed, 0, 48));
            Assert.Equal(plainLength, BitConverter.ToInt32(packed, 52));
            Assert.Equal(packed.Length - 60, BitConverter.ToInt32(packed, 56));
            Assert.Equal(Ionic.Zlib.Adler.Adler32(1, packed, 60, packed.Length - 60), BitConverter.ToUInt32(packed, 48));
            // ZLibStream reads the zlib header itself, so offset 60 must start a complete zlib
            // stream.
            using (var zlib = new ZLibStream(new MemoryStream(packed, 60, packed.Length - 60), CompressionMode.Decompress))
            using (var reader = new StreamReader(zlib, Encoding.UTF8))
                Assert.Equal(Text, reader.ReadToEnd());
            Assert.True(File.Exists(path + "TEM"));
        }

        [Fact]
        public void ExtractUnpacksTheZlibDataInPlace()
        {
            string path = Path.Combine(dir, "plotter.pc3");
            using (var file = File.Create(path))
            {
                // Zero-filled header bytes show that extraction reads only the stream after offset
                // 60.
                file.Write(new byte[60], 0, 60);
                using (var zlib = new ZLibStream(file, CompressionLevel.Optimal))
                    zlib.Write(Encoding.UTF8.GetBytes(Text));
            }

            Assert.Equal("success", Run("e", path));

            Assert.Equal(Text, File.ReadAllText(path));
            Assert.True(File.Exists(path + "TEM"));
        }

        [Fact]
        public void MissingFileOrExtraArgumentTouchesNothingAndStillSucceeds()
        {
            string missing = Path.Combine(dir, "missing.pc3");
            Assert.Equal("success", Run("e", missing));
            Assert.Equal("success", Run("c", missing));

            string path = Path.Combine(dir, "plotter.pc3");
            File.WriteAllText(path, Text);
            Assert.Equal("success", Run("c", path, "extra"));
            Assert.Equal("success", Run("e", path, "extra"));

            // Only the original file remains, so no TEM copy was created.
            Assert.Equal(new[] { path }, Directory.GetFiles(dir));
            Assert.Equal(Text, File.ReadAllText(path));
        }
    }
}
