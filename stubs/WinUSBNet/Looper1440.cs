// Stand-in for the 1440 looper itself, a device: one simulated looper in memory, behind the stand-in WinUSBNet.
// It answers the commands that WELVIRIO.cs sends, as WELVIRIO.cs reads them, and keeps what it is sent for as long
// as the process lasts, so that what is exported to it is imported back as it went in. It starts in its main
// program with no loops. Its firmware version stays "1.00": a flash that checks out restarts it in that program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MadWizard.WinUSBNet
{
    internal static class Looper1440
    {
        private const byte HELLO = 0xE9;
        private const byte DELTA = 0xE8;
        private const byte BASICDEVICESTATUS = 0xEA;
        private const byte FIRSTLOOPGROUP = 0xEB;
        private const byte SECONDLOOPGROUP = 0xEC;
        private const byte IMPORTLOOP = 0xE1;
        private const byte EXPORTLOOP = 0xE2;
        private const byte EXPORTLOOPSIZE = 0xE3;
        private const byte BOOTLOADERLETSFLASH = 0xE7;
        private const byte ERASEFIRMWARE = 0xE4;
        private const byte FIRMWARETRANSFERCOMPLETE = 0xE5;
        private const byte CANCEL = 0xEF;
        private const byte ERASELOOP = 0xED;

        private const char MAINPROGRAM = 'p';
        private const char BOOTLOADER = 'b';
        private const string VERSION = "1.00";
        private const int LOOPS = 20;
        private const int SAMPLEBYTES = 6;
        private const int PAGESIZE = 64;
        private const int DIGESTSIZE = 36;
        private const uint CAPACITY = 1440 * 44100;
        private const byte TEMPO = 120;
        private const byte CHANNELS = 3;

        private static readonly object Lock = new object();
        private static readonly List<USBNotifier> Notifiers = new List<USBNotifier>();

        private static char Stage = MAINPROGRAM;
        private static byte Autoincrement;
        private static readonly byte[][] Loops = new byte[LOOPS][];

        private static byte[] Inbound;
        private static int InboundOffset;

        private static int ExportAddress = -1;
        private static MemoryStream Outbound;
        private static long OutboundSize;

        private static MemoryStream Firmware;
        private static MemoryStream Digest;

        internal static void Listen(USBNotifier notifier)
        {
            lock (Lock)
            {
                Notifiers.Add(notifier);
            }
        }

        internal static byte[] Control(byte command, int value, int index)
        {
            lock (Lock)
            {
                switch (command)
                {
                    case BASICDEVICESTATUS:
                        return Status();
                    case FIRSTLOOPGROUP:
                        return Group(0);
                    case SECONDLOOPGROUP:
                        return Group(10);
                }

                char stage = Stage;
                bool accepted = Command(command, value, index);

                byte[] ack = new byte[8];
                Encoding.ASCII.GetBytes(string.Format("0x{0:X2}", command), 0, 4, ack, 0);
                ack[4] = (byte)(accepted ? 'A' : 'N');
                ack[5] = (byte)stage;
                ack[6] = Autoincrement;

                return ack;
            }
        }

        private static bool Command(byte command, int value, int index)
        {
            bool main = Stage == MAINPROGRAM;

            switch (command)
            {
                case HELLO:
                    return true;
                case DELTA:
                    return Inbound == null && Outbound == null;
                case CANCEL:
                    Inbound = null;
                    Outbound = null;
                    ExportAddress = -1;
                    return true;
                case IMPORTLOOP:
                    if (!main || value < 0 || value >= LOOPS || Loops[value] == null)
                        return false;
                    Inbound = new byte[(Loops[value].Length + PAGESIZE - 1) / PAGESIZE * PAGESIZE];
                    Loops[value].CopyTo(Inbound, 0);
                    InboundOffset = 0;
                    return true;
                case EXPORTLOOP:
                    if (!main || value < 0 || value >= LOOPS)
                        return false;
                    ExportAddress = value;
                    return true;
                case EXPORTLOOPSIZE:
                    long size = (uint)value | ((long)(uint)index << 16);
                    if (!main || ExportAddress < 0 || size == 0 || size / SAMPLEBYTES > Remaining() + Samples(ExportAddress))
                        return false;
                    Outbound = new MemoryStream();
                    OutboundSize = size;
                    return true;
                case ERASELOOP:
                    if (!main || value < 0 || value >= LOOPS)
                        return false;
                    Loops[value] = null;
                    Autoincrement++;
                    return true;
                case ERASEFIRMWARE:
                    if (main)
                    {
                        Restart(BOOTLOADER);
                    }
                    else
                    {
                        Firmware = new MemoryStream();
                        Digest = null;
                    }
                    return true;
                case BOOTLOADERLETSFLASH:
                    return !main;
                case FIRMWARETRANSFERCOMPLETE:
                    if (main || Firmware == null)
                        return false;
                    Digest = new MemoryStream();
                    return true;
            }

            return false;
        }

        internal static int Read(byte[] buffer, int offset, int length)
        {
            lock (Lock)
            {
                if (Inbound == null)
                    throw new TimeoutException("The looper has nothing to send.");

                int count = Math.Min(length, Inbound.Length - InboundOffset);

                Array.Copy(Inbound, InboundOffset, buffer, offset, count);
                InboundOffset += count;

                if (InboundOffset == Inbound.Length)
                    Inbound = null;

                return count;
            }
        }

        internal static void Write(byte[] buffer, int offset, int length)
        {
            lock (Lock)
            {
                if (Outbound != null)
                {
                    Outbound.Write(buffer, offset, (int)Math.Min(length, OutboundSize - Outbound.Length));

                    if (Outbound.Length == OutboundSize)
                    {
                        byte[] loop = Outbound.ToArray();

                        Array.Resize(ref loop, loop.Length / SAMPLEBYTES * SAMPLEBYTES);
                        Loops[ExportAddress] = loop;
                        Outbound = null;
                        ExportAddress = -1;
                        Autoincrement++;
                    }
                }
                else if (Firmware != null && Digest == null)
                {
                    Firmware.Write(buffer, offset, length);
                }
                else if (Firmware != null)
                {
                    Digest.Write(buffer, offset, (int)Math.Min(length, DIGESTSIZE - Digest.Length));

                    if (Digest.Length == DIGESTSIZE)
                    {
                        byte[] firmware = Firmware.ToArray();
                        byte[] digest = Digest.ToArray();

                        Firmware = null;
                        Digest = null;

                        using (SHA256 sha = SHA256.Create())
                        {
                            if (BitConverter.ToUInt32(digest, 0) == firmware.Length && sha.ComputeHash(firmware).SequenceEqual(digest.Skip(4)))
                                Restart(MAINPROGRAM);
                        }
                    }
                }
                else
                {
                    throw new TimeoutException("The looper is not waiting for data.");
                }
            }
        }

        private static uint Samples(int address)
        {
            return Loops[address] == null ? 0 : (uint)(Loops[address].Length / SAMPLEBYTES);
        }

        private static uint Remaining()
        {
            return CAPACITY - (uint)Enumerable.Range(0, LOOPS).Sum(address => (long)Samples(address));
        }

        private static byte[] Status()
        {
            byte[] status = new byte[8];

            if (Stage == MAINPROGRAM)
            {
                BitConverter.GetBytes(Remaining()).CopyTo(status, 0);
                Encoding.ASCII.GetBytes(VERSION).CopyTo(status, 4);
            }

            return status;
        }

        private static byte[] Group(int offset)
        {
            byte[] group = new byte[10 * 6];

            for (int k = 0; k < 10 && Stage == MAINPROGRAM; k++)
            {
                if (Loops[offset + k] == null)
                    continue;

                BitConverter.GetBytes(Samples(offset + k)).CopyTo(group, k * 6);
                group[k * 6 + 4] = TEMPO;
                group[k * 6 + 5] = CHANNELS;
            }

            return group;
        }

        private static void Restart(char stage)
        {
            Stage = stage;
            Inbound = null;
            Outbound = null;
            ExportAddress = -1;

            foreach (USBNotifier notifier in Notifiers)
                notifier.Restarted();
        }
    }
}
