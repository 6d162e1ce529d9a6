/*
 * Converts a PC3 file in place between its compressed and plain text forms, or writes a QR code as
 * text. Mode "e" skips a 60-byte header, inflates the zlib body and overwrites the file with the
 * text. Mode "c" reverses this: it deflates the text, builds the header from that result and
 * rewrites the file. Both modes also write a note file beside the target, named by appending "TEM"
 * to its path. Mode "QR" renders the second argument with sbpqrcoder and saves it to the path
 * given third.
 */
using System;
using System.Text;
using System.IO;
using Ionic.Zlib;

namespace SBPC3
{
    class Program
    {
        static void Main(string[] args)
        {
            // The "QR" mode reads args[1] and args[2] without checking the argument count.
            if (args.Length > 0 && args[0] == "QR")
            {
                string asci = sbpqrcoder(args[1]);
                string cpath = args[2];
                System.IO.File.WriteAllText(cpath, asci);
            }
            else
            {
                // Any other mode needs exactly two arguments and an existing file; otherwise
                // nothing is changed, but "success" is still printed.
                if (args.Length == 2)
                {
                    if (System.IO.File.Exists(args[1]))
                    {
                        if (args[0] == "e")
                        {
                            string filepath = args[1];

                            using (FileStream fileStream = System.IO.File.Open(filepath, FileMode.Open, FileAccess.Read))
                            {
                                // 60 is the header length that mode "c" writes: 48 bytes of header
                                // text plus three 4-byte fields.
                                fileStream.Seek(60, SeekOrigin.Begin);
                                using (ZlibStream ds = new ZlibStream(fileStream, Ionic.Zlib.CompressionMode.Decompress))
                                {
                                    using (StreamReader sr = new StreamReader(ds, System.Text.Encoding.Default))
                                    {
                                        string xml = sr.ReadToEnd();
                                        // The whole body has already been read into xml, so the
                                        // reading stream is closed before FileMode.Create
                                        // truncates the same path.
                                        fileStream.Close();
                                        using (FileStream fs = System.IO.File.Open(filepath, FileMode.Create, FileAccess.ReadWrite))
                                        {
                                            // Encoding.Default is used for both reading and
                                            // writing, so the text is stored in the same encoding
                                            // it was decoded with.
                                            fs.Write(Encoding.Default.GetBytes(xml), 0, Encoding.Default.GetBytes(xml).Length);
                                            string notemessage = "该文件由SmartBatchPlot（SBP）CAD批量打印软件生成，可以删除。";
                                            System.IO.File.WriteAllText(filepath + "TEM", notemessage, Encoding.UTF8);
                                            fs.Close();
                                        }
                                    }
                                }
                            }
                        }
                        if (args[0] == "c")
                        {
                            string filepath = args[1];
                            using (FileStream fileStream = System.IO.File.Open(filepath, FileMode.Open, FileAccess.Read))
                            using (StreamReader sr = new StreamReader(fileStream, System.Text.Encoding.Default))
                            {
                                // This text is 48 bytes long: 18 + 1 + 7 + 1 + 8 + 2 + 11.
                                string Zlibheader = "PIAFILEVERSION_2.0,PC3VER1,compress\r\npmzlibcodec";
                                string xml = sr.ReadToEnd();
                                // This is the file's length in bytes, not the string's length.
                                // Only its first 4 bytes are written to the header.
                                long xmllen = fileStream.Length;
                                byte[] compressedBytes;
                                using (var outStream = new MemoryStream())
                                {
                                    using (var zlibStream = new ZlibStream(outStream, Ionic.Zlib.CompressionMode.Compress, Ionic.Zlib.CompressionLevel.BestCompression))
                                    zlibStream.Write(Encoding.Default.GetBytes(xml), 0, Encoding.Default.GetBytes(xml).Length);
                                    // compressedBytes is used only for its checksum and length in the header;
                                    // the data that lands in the file is compressed again through
                                    // ds with the same input and level.
                                    compressedBytes = outStream.ToArray();
                                }
                                fileStream.Close();
                                //更改报头，写入adler32（zlib检验码）原文件大小 压缩后文件大小
                                using (FileStream fs = System.IO.File.Open(filepath, FileMode.Create, FileAccess.ReadWrite))
                                {
                                    // Bytes written straight to fs go ahead of the compressed
                                    // data. ds emits data only on Write or dispose, so the header
                                    // stays first.
                                    using (ZlibStream ds = new ZlibStream(fs, Ionic.Zlib.CompressionMode.Compress, Ionic.Zlib.CompressionLevel.BestCompression))
                                    {
                                        fs.Write(Encoding.Default.GetBytes(Zlibheader), 0, Encoding.Default.GetBytes(Zlibheader).Length);
                                        // The Adler-32 checksum is seeded with 1 and taken over
                                        // the compressed bytes, not over the text.
                                        fs.Write(BitConverter.GetBytes(Adler.Adler32(1, compressedBytes, 0, compressedBytes.Length)), 0, 4);
                                        fs.Write(BitConverter.GetBytes(xmllen), 0, 4);
                                        fs.Write(BitConverter.GetBytes(compressedBytes.Length), 0, 4);
                                        ds.Write(Encoding.Default.GetBytes(xml), 0, Encoding.Default.GetBytes(xml).Length);
                                        string notemessage = "该文件由SmartBatchPlot（SBP）CAD批量打印软件生成，可以删除。";
                                        System.IO.File.WriteAllText(filepath + "TEM", notemessage, Encoding.UTF8);
                                    }
                                    fs.Close();
                                }
                            }
                        }
                    }
                }
                // Printed for every non-QR call, whether or not a file was converted.
                Console.Write("success");
            }
        }
        
        /// <summary>
        /// Encodes cont as a QR code and returns it as a string of text characters rather than an
        /// image.
        /// </summary>
        private static string sbpqrcoder(string cont) 
        {
            QRCoder.QRCodeGenerator qR = new QRCoder.QRCodeGenerator();
            // ECC level Q lets a QR code recover from about a quarter of its codewords being
            // damaged.
            QRCoder.QRCodeData qRCode = qR.CreateQrCode(cont, QRCoder.QRCodeGenerator.ECCLevel.Q);

            QRCoder.AsciiQRCode ascii = new QRCoder.AsciiQRCode(qRCode);
            // Each module is drawn once, with "1" for dark modules and "0" for light ones.
            return ascii.GetGraphic(1, "1", "0", "-");
        }
    }
}
