// Stands in for the flash cartridge, a device that is not rebuilt here. It plugs a pseudo
// terminal in as /dev/ttyUSB0, runs a command where only that port is listed, and answers the
// loader on the line as the cartridge does, writing what the loader sends after its command to
// the file OUT. Started as: Cartridge OUT COMMAND [ARGS...]; with OUT empty, no port is listed.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Cartridge
{
    class Program
    {
        private const string PORT = "/dev/ttyUSB0";
        private const byte CMD_OK = (byte)'k';

        [DllImport("libc")]
        static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);

        [DllImport("libc")]
        static extern IntPtr ptsname(int master);

        static int Main(string[] args)
        {
            string listPorts = "mount -t tmpfs tty /sys/class/tty";

            if (args[0] != "")
            {
                // The slave side stays open here, so the line survives the loader's Close.
                if (openpty(out int master, out int slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
                {
                    throw new Exception("openpty failed");
                }
                File.CreateSymbolicLink(PORT, Marshal.PtrToStringAnsi(ptsname(master)));
                listPorts += " && mkdir -p /sys/class/tty/ttyUSB0/device/tty";

                FileStream line = new FileStream(new SafeFileHandle((IntPtr)master, true), FileAccess.ReadWrite, 1);
                FileStream output = File.Create(args[0]);
                new Thread(() => answer(line, output)) { IsBackground = true }.Start();
            }

            ProcessStartInfo start = new ProcessStartInfo("unshare");
            foreach (string arg in new[] { "-m", "--propagation", "private", "sh", "-c", listPorts + " && exec \"$@\"", "sh" })
            {
                start.ArgumentList.Add(arg);
            }
            for (int i = 1; i < args.Length; i++)
            {
                start.ArgumentList.Add(args[i]);
            }

            Process command = Process.Start(start);
            command.WaitForExit();

            if (args[0] != "")
            {
                File.Delete(PORT);
            }
            return command.ExitCode;
        }

        // Answers the probe and one command, then acknowledges the erase and each 32 KB block.
        static void answer(FileStream line, FileStream output)
        {
            string received = "";

            while (true)
            {
                received += (char)line.ReadByte();

                if (received.EndsWith("USBM`b"))
                {
                    line.WriteByte(CMD_OK);
                    received = "";
                }
                else if (received == "g" || received == "oOSupdate")
                {
                    line.WriteByte(CMD_OK);
                    break;
                }
            }

            if (received == "g")
            {
                copy(line, output, 33);
                line.WriteByte(CMD_OK);
            }
            else
            {
                copy(line, output, 1);
            }

            line.WriteByte(CMD_OK);

            while (true)
            {
                copy(line, output, 32768);
                line.WriteByte(CMD_OK);
            }
        }

        static void copy(FileStream line, FileStream output, int length)
        {
            byte[] buffer = new byte[length];

            line.ReadExactly(buffer, 0, length);
            output.Write(buffer, 0, length);
            output.Flush();
        }
    }
}
