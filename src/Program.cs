/*
 * Uploads a file given on the command line to a device found on a serial port, either as a game
 * image or as an OS update. Main reads the whole file into memory, then calls connect to find and
 * open the device, then picks progOs or progGame by checking for a marker. Both upload paths send
 * a command and wait for a 'k' reply, then hand the bytes to sendData, which streams them in 32
 * KiB chunks. All methods share one static SerialPort, and every step must finish before the next
 * one starts.
 */
using System;
using System.IO;
using System.IO.Ports;

namespace snes_app_loader
{
    class Program
    {
        /// <summary>
        /// Shared by every method; Main creates it before connect runs, and it stays open from a
        /// successful connect until sendData or Main closes it.
        /// </summary>
        static SerialPort port = null;

        /// <summary>
        /// Every acknowledgement the device sends back is compared against this byte.
        /// </summary>
        private const byte CMD_OK = (byte)'k';
        private const byte CMD_TEST = (byte)'b';

        static void Main(string[] args)
        {
            Console.WriteLine("sens everdrive-loader v1.1");
            Console.WriteLine("all (c)2010-2011 Example Author");
            Console.WriteLine("homepage: http://loader-home.example");
            Console.WriteLine("--------------------------------");

            if (args.Length < 1)
            {
                Console.WriteLine("no file for upload");
                return;
            }

            port = new SerialPort();

            try
            {
                FileStream f = File.OpenRead(args[0]);
                byte[] filedata = new byte[f.Length];
                int bytesRead = 0;

                // Read can return fewer bytes than asked for, so the loop keeps going until the
                // buffer is full or Read returns nothing.
                while (bytesRead < f.Length)
                {
                    int count = f.Read(filedata, bytesRead, (int)f.Length - bytesRead);
                    if (count <= 0)
                    {
                        break;
                    }
                    bytesRead += count;
                }

                f.Close();

                Console.WriteLine("connecting...");
                connect();
                Console.WriteLine("ok");

                // Bytes 32690–32693 spelling "SEOS" mark an OS image; a file shorter than 32694
                // bytes throws here and ends in the ERROR branch below.
                if (filedata[32690] == 'S' && filedata[32691] == 'E' && filedata[32692] == 'O' && filedata[32693] == 'S')
                {
                    progOs(filedata);
                }
                else
                {
                    progGame(filedata);
                }

                port.Close();
                Console.WriteLine("OK: done");
            }
            catch (Exception e)
            {
                Console.WriteLine("ERROR: " + e.Message);
                try
                {
                    port.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Builds a 32-byte header from the cartridge header inside the ROM, sends the 'g' command,
        /// the header and the bank count, then streams the data.
        /// </summary>
        static void progGame(byte[] filedata)
        {
            byte response;

            byte[] fileheader = new byte[32];

            // A length of 512 past a whole KiB means a 512-byte header is in front of the data.
            // For example, 1049088 bytes becomes 1048576 after it is removed, and header byte 8
            // records that it was there.
            if (filedata.Length % 1024 == 512)
            {
                byte[] data = new byte[filedata.Length - 512];

                Array.Copy(filedata, 512, data, 0, filedata.Length - 512);
                filedata = data;

                fileheader[8] = 1;
                Console.WriteLine("512b header");
            }

            // Pads up to the next 64 KiB, so the bank count and the 32 KiB chunks both divide
            // evenly. For example, 100000 bytes gives 100000 - 34464 + 65536 = 131072.
            if (filedata.Length % 65536 != 0)
            {
                byte[] data = new byte[filedata.Length - filedata.Length % 65536 + 65536];

                Array.Copy(filedata, 0, data, 0, filedata.Length);
                filedata = data;
            }

            ushort checksumComplement = (ushort)(filedata[0xFFDC] << 8 | filedata[0xFFDD]);
            ushort srom_checksum = (ushort)(filedata[0xFFDE] << 8 | filedata[0xFFDF]);
            srom_checksum ^= 0xffff;

            bool hiRom = false;

            // The ROM counts as HIROM when the word at 0xFFDC equals the complement of the word at
            // 0xFFDE. The four values where both words are all-zero or all-one bytes are excluded;
            // otherwise the ROM is treated as LOROM.
            if ((checksumComplement == srom_checksum) && (checksumComplement != 0xffff) && (checksumComplement != 0x0000) && (checksumComplement != 0xff00) && (checksumComplement != 0x00ff))
            {
                hiRom = true;
                Console.WriteLine("ROM type: HIROM");
            }
            else
            {
                Console.WriteLine("ROM type: LOROM");
            }

            // The internal header sits in the 64 bytes just below this offset, so the field
            // offsets below are counted back from it.
            int org = hiRom ? 65536 : 32768;

            //rom size
            fileheader[6] = filedata[org - 41];
            // The size byte is an exponent; a value of 10 prints as 1024k.
            Console.WriteLine("ROM size: " + Math.Pow(2, fileheader[6]) + "k");

            //ram size
            fileheader[7] = filedata[org - 40];
            // A size byte of zero means the cartridge has no RAM.
            Console.WriteLine("RAM size: " + (fileheader[7] == 0 ? 0 : Math.Pow(2, fileheader[7])) + "k");

            //advanced flash features
            fileheader[10] = filedata[org - 39];

            //rom name
            for (int i = 0; i < 19; i++)
            {
                fileheader[11 + i] = filedata[org - 64 + i];
            }

            fileheader[30] = 0; //config
            fileheader[31] = filedata[org - 42]; //mapper

            //checksum
            for (int i = 0; i < 4; i++)
            {
                // The four bytes are copied in reverse order into header bytes 3 down to 0.
                fileheader[3 - i] = filedata[org - 78 + i];
            }

            //romtype
            if (hiRom)
            {
                fileheader[9] = 1;
            }
            else
            {
                fileheader[9] = 0;
            }

            Console.WriteLine("game upload...");

            port.Write("g");
            port.ReadTimeout = 500;

            response = (byte)port.ReadByte();
            if (response != CMD_OK)
            {
                throw new Exception("bad response: " + response);
            }

            Console.WriteLine("write header...");

            port.Write(fileheader, 0, 32);
            // The bank count is the padded length in 64 KiB units, sent as a single byte.
            portWriteByte((byte)(filedata.Length / 65536));

            // The device gets a longer timeout here than for the first reply to 'g'.
            port.ReadTimeout = 4000;

            response = (byte)port.ReadByte();
            if (response != CMD_OK)
            {
                throw new Exception("bad response: " + response);
            }

            sendData(filedata);
        }

        /// <summary>
        /// Sends the OS-update command and the 64 KiB bank count, then streams the file unchanged,
        /// without the header or padding used for games.
        /// </summary>
        static void progOs(byte[] filedata)
        {
            Console.WriteLine("OS upload...");

            port.Write("oOSupdate");
            port.ReadTimeout = 500;

            byte response = (byte)port.ReadByte();
            if (response != CMD_OK)
            {
                throw new Exception("bad response: " + response);
            }

            portWriteByte((byte)(filedata.Length / 65536));
            sendData(filedata);
        }

        /// <summary>
        /// Waits up to 60 s for the erase acknowledgement, then sends 32 KiB chunks, each of which
        /// must be acknowledged within 4 s. At the end it closes the port and prints the timings.
        /// </summary>
        static void sendData(byte[] filedata)
        {
            byte response;

            DateTime uploadStartTime = DateTime.Now;

            port.ReadTimeout = 60000;
            Console.WriteLine("erase flash...");

            response = (byte)port.ReadByte();

            DateTime writeStartTime = DateTime.Now;

            if (response != CMD_OK)
            {
                throw new Exception("bad response: " + response);
            }

            Console.WriteLine("upload data...");

            port.ReadTimeout = 4000;

            // Each Write sends exactly 32768 bytes starting at i, so the length must be a multiple
            // of that for the last chunk to fit.
            for (int i = 0; i < filedata.Length; i += 32768)
            {
                port.Write(filedata, i, 32768);

                response = (byte)port.ReadByte();
                if (response != CMD_OK)
                {
                    throw new Exception("bad response: " + (char)response);
                }
            }

            port.Close();

            // Total time covers the erase wait as well as the data transfer.
            long totalTime = (DateTime.Now.Ticks - uploadStartTime.Ticks) / TimeSpan.TicksPerMillisecond;
            Console.WriteLine("time total: " + totalTime);

            long writeTime = (DateTime.Now.Ticks - writeStartTime.Ticks) / TimeSpan.TicksPerMillisecond;
            Console.WriteLine("time write: " + writeTime);

            long elapsed = (DateTime.Now.Ticks - writeStartTime.Ticks) / TimeSpan.TicksPerMillisecond;
            // Speed is measured from the end of the erase; 1048576 bytes in 2000 ms gives 524288
            // B/s, which prints as 512kb/s.
            long speedBPS = (int)(filedata.Length / ((float)elapsed / 1000.0f));

            Console.WriteLine("speed: " + (speedBPS / 1024) + "kb/s");
        }

        static void connect()
        {
            bool needsClosing = false;
            string[] ports = SerialPort.GetPortNames();

            // Every port is tried; the first port that answers 'k' stays open, and since the same
            // SerialPort object is reused, setting PortName for a later port throws and is skipped.
            for (int i = 0; i < ports.Length; i++)
            {
                try
                {
                    // The flag is set again only after Open, so the catch closes the port only
                    // when this attempt actually opened it.
                    needsClosing = false;

                    port.PortName = ports[i];
                    port.BaudRate = 921600;
                    port.Open();
                    // The probe written to each candidate port; only a 'k' in reply within 500 ms
                    // keeps the port open.
                    port.Write("USBM`b");

                    port.ReadTimeout = 500;

                    needsClosing = true;

                    byte response = (byte)port.ReadByte();
                    if (response != CMD_OK)
                    {
                        throw new Exception("no response from " + ports[i]);
                    }
                }
                catch (Exception)
                {
                    if (needsClosing)
                    {
                        port.Close();
                    }
                }
            }

            if (!port.IsOpen)
            {
                throw new Exception("super everdrive port not detected");
            }

            // Later reads fall back to this timeout until the upload methods set their own.
            port.ReadTimeout = 8000;
        }

        /// <summary>
        /// Wraps one byte in an array so that it goes through the byte-array Write overload.
        /// </summary>
        static void portWriteByte(byte data)
        {
            byte[] buffer = new byte[1];
            buffer[0] = data;
            port.Write(buffer, 0, 1);
        }
    }
}
