// Stand-in for System.IO.Ports.SerialPort, compiled in by CalroRen.csproj only when not building on Windows:
// Mono's own SerialPort throws when ParityReplace is set, never raises DataReceived and can't open a pty.
// This one opens the tty named by PortName as a file; BaudRate and ParityReplace are kept but not applied.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace System.IO.Ports
{
    public delegate void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e);

    public class SerialDataReceivedEventArgs : EventArgs
    {
    }

    public class SerialPort : Component
    {
        private Queue received = Queue.Synchronized(new Queue());
        private FileStream input;
        private FileStream output;

        public SerialPort(IContainer container)
        {
            container.Add(this);
        }

        public event SerialDataReceivedEventHandler DataReceived;

        public string PortName { get; set; }

        public int BaudRate { get; set; }

        public byte ParityReplace { get; set; }

        public int BytesToRead
        {
            get { return received.Count; }
        }

        public static string[] GetPortNames()
        {
            List<string> names = new List<string>();
            foreach (string pattern in new string[] { "ttyS*", "ttyUSB*", "ttyACM*" })
            {
                names.AddRange(Directory.GetFiles("/dev", pattern));
            }
            names.Sort(StringComparer.Ordinal);
            return names.ToArray();
        }

        public void Open()
        {
            output = new FileStream(PortName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            input = new FileStream(PortName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            Thread reader = new Thread(Read);
            reader.IsBackground = true;
            reader.Start(input);
        }

        // A reader still blocked on a closed port's handle puts what it gets into the same queue, then ends.
        private void Read(object stream)
        {
            byte[] chunk = new byte[256];
            try
            {
                int count;
                while ((count = ((FileStream)stream).Read(chunk, 0, chunk.Length)) > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        received.Enqueue(chunk[i]);
                    }
                    SerialDataReceivedEventHandler handler = DataReceived;
                    if (handler != null)
                    {
                        handler(this, new SerialDataReceivedEventArgs());
                    }
                    if (stream != input)
                    {
                        return;
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        public int ReadByte()
        {
            // An empty queue throws InvalidOperationException here, while SerialPort.ReadByte
            // waits for a byte until ReadTimeout, which by default never expires.
            return (byte)received.Dequeue();
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            output.Write(buffer, offset, count);
            output.Flush();
        }

        public void Close()
        {
            if (input != null)
            {
                input.Close();
                output.Close();
                input = null;
            }
        }
    }
}
