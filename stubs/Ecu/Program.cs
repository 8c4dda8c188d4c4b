// Stand-in for the ECU (the "centralina"), a device that can't be had here. It reads CalroRen's bytes on
// standard input and answers on standard output; socat makes it a serial device (see README.md).
// Protocol: 'E' (0x45) -> "OK", erase (it takes a second), then 0x00; a record { type, count, count bytes } with a
// right checksum -> its data stored at its address, then "OK"; a wrong checksum gets no answer.
// After each end record (S7, S8, S9) it writes its image to the file named on its command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Ecu
{
    static class Program
    {
        static Stream input = Console.OpenStandardInput();
        static Stream output = Console.OpenStandardOutput();

        static byte Next()
        {
            int b = input.ReadByte();
            if (b < 0)
            {
                Environment.Exit(0);
            }
            return (byte)b;
        }

        static void Answer(params byte[] bytes)
        {
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
        }

        static void Main(string[] args)
        {
            SortedDictionary<uint, byte> memory = new SortedDictionary<uint, byte>();
            while (true)
            {
                byte type = Next();
                if (type == 0x45)
                {
                    Answer(0x4F, 0x4B);
                    memory.Clear();
                    Thread.Sleep(1000);
                    Answer(0x00);
                    continue;
                }
                byte count = Next();
                byte[] bytes = new byte[count];
                uint sum = count;
                for (int i = 0; i < count; i++)
                {
                    bytes[i] = Next();
                    sum += bytes[i];
                }
                if ((byte)sum != 0xFF)
                {
                    continue;
                }
                if (type >= 1 && type <= 3)
                {
                    int addressLength = type + 1;
                    uint address = 0;
                    for (int i = 0; i < addressLength; i++)
                    {
                        address = address << 8 | bytes[i];
                    }
                    for (int i = addressLength; i < count - 1; i++)
                    {
                        memory[address + (uint)(i - addressLength)] = bytes[i];
                    }
                }
                if (type >= 7 && type <= 9)
                {
                    WriteImage(memory, args[0]);
                }
                Answer(0x4F, 0x4B);
            }
        }

        // The image runs from the lowest to the highest written address; unwritten bytes are 0xFF.
        static void WriteImage(SortedDictionary<uint, byte> memory, string path)
        {
            List<byte> image = new List<byte>();
            uint next = 0;
            foreach (KeyValuePair<uint, byte> cell in memory)
            {
                for (; image.Count > 0 && next < cell.Key; next++)
                {
                    image.Add(0xFF);
                }
                image.Add(cell.Value);
                next = cell.Key + 1;
            }
            File.WriteAllBytes(path, image.ToArray());
            Console.Error.WriteLine("Centralina: " + image.Count + " byte in " + path);
        }
    }
}
