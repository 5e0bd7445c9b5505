using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace snes_app_loader.Tests
{
    // Each test runs the built loader through the cartridge's stand-in, on an image made in a
    // temporary folder, and reads what the loader printed and what the stand-in received.
    public class LoaderTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        private string output => Path.Combine(folder, "flash.bin");

        public void Dispose() => Directory.Delete(folder, true);

        private string image(string name, byte[] data)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        private string upload(string outFile, params string[] loaderArgs)
        {
            // Standard output is read to its end before WaitForExit, so a full pipe cannot stall
            // the child.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (string arg in new[] { "Cartridge.dll", outFile, "dotnet", "snes_app_loader.dll" }.Concat(loaderArgs))
            {
                start.ArgumentList.Add(arg);
            }
            // The relative dll names resolve against this folder, the test build output.
            start.WorkingDirectory = AppContext.BaseDirectory;

            using Process process = Process.Start(start);
            string printed = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return printed;
        }

        [Fact]
        public void UploadsLoRomGame()
        {
            byte[] rom = new byte[256 * 1024];
            new Random(1).NextBytes(rom);
            // Zeroes the four bytes the HiROM test fills with a complement and checksum pair, so
            // the random data cannot form such a pair there.
            Array.Clear(rom, 0xFFDC, 4);
            byte[] name = "LOROM TEST GAME    "u8.ToArray();
            name.CopyTo(rom, 0x7FC0);
            rom[0x7FD6] = 0x20;
            rom[0x7FD7] = 0x0B;
            rom[0x7FD8] = 0x03;
            rom[0x7FD9] = 0x33;
            new byte[] { 1, 2, 3, 4 }.CopyTo(rom, 0x7FB2);
            string printed = upload(output, image("game.sfc", rom));

            Assert.Contains("ROM type: LOROM", printed);
            // 2048k comes from 0x0B at 0x7FD7 (2^11) and 8k from 3 at 0x7FD8 (2^3), not from the
            // image's 256 KB length.
            Assert.Contains("ROM size: 2048k", printed);
            Assert.Contains("RAM size: 8k", printed);
            Assert.EndsWith("OK: done\n", printed);
            byte[] header = new byte[] { 4, 3, 2, 1, 0, 0, 0x0B, 0x03, 0, 0, 0x33 }.Concat(name).Concat(new byte[] { 0, 0x20 }).ToArray();
            Assert.Equal(header.Append((byte)4).Concat(rom), File.ReadAllBytes(output));
        }

        [Fact]
        public void UploadsHiRomGameWithCopierHeader()
        {
            byte[] rom = new byte[96 * 1024];
            new Random(2).NextBytes(rom);
            new byte[] { 0x12, 0x34, 0xED, 0xCB }.CopyTo(rom, 0xFFDC);
            rom[0xFFD7] = 0x0A;
            // 512 zero bytes are prepended, and the data checked below starts after them.
            string printed = upload(output, image("game.smc", new byte[512].Concat(rom).ToArray()));

            Assert.Contains("512b header", printed);
            Assert.Contains("ROM type: HIROM", printed);
            Assert.Contains("ROM size: 1024k", printed);
            Assert.EndsWith("OK: done\n", printed);
            byte[] sent = File.ReadAllBytes(output);
            Assert.Equal(1, sent[8]);
            Assert.Equal(1, sent[9]);
            Assert.Equal(2, sent[32]);
            // After the 33-byte command comes the image without the prepended 512 bytes, followed
            // by 32 KB of zeros.
            Assert.Equal(rom.Concat(new byte[32 * 1024]), sent.Skip(33));
        }

        [Fact]
        public void UploadsOsUpdate()
        {
            byte[] os = new byte[96 * 1024];
            new Random(3).NextBytes(os);
            "SEOS"u8.ToArray().CopyTo(os, 32690);
            string printed = upload(output, image("os.bin", os));

            Assert.Contains("OS upload...", printed);
            Assert.EndsWith("OK: done\n", printed);
            // The OS command carries one byte after it, then the image follows unchanged.
            Assert.Equal(new byte[] { 1 }.Concat(os), File.ReadAllBytes(output));
        }

        [Fact]
        public void ReportsNoCartridge()
        {
            string printed = upload("", image("os.bin", new byte[64 * 1024]));

            Assert.EndsWith("port not detected\n", printed);
        }

        [Fact]
        public void ReportsNoFile()
        {
            Assert.EndsWith("no file for upload\n", upload(""));
        }

        [Fact]
        public void ReportsFileThatCannotBeReadOrIsTooShort()
        {
            Assert.StartsWith("ERROR: ", upload(output, image("short.bin", new byte[32690])).Split('\n')[^2]);
            Assert.Empty(File.ReadAllBytes(output));
            Assert.StartsWith("ERROR: ", upload(output, Path.Combine(folder, "missing.bin")).Split('\n')[^2]);
            Assert.Empty(File.ReadAllBytes(output));
        }
    }
}
