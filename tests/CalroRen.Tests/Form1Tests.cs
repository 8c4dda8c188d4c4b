/*
 * Drives the real Form1 under xUnit. Each test builds a TestForm, reaches its controls by name and
 * its private members by reflection, and lets its message loop run through Pump between steps. The
 * port tests use socat ptys at /dev/ttyUSB* names, with cat or Ecu.exe behind them, so the form
 * sees them as serial ports. Parallel test runs are turned off, so only one form and one message
 * loop run at a time.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalroRen.Tests
{
    // The real Form1, shown under Xvfb; it only lets a test drag onto it, dropping as Windows does when the effect allows it,
    // and, as on Windows under a debugger, makes a control touched from another thread throw.
    public class TestForm : Form1
    {
        public TestForm()
        {
            // This is set before Show, so a worker that touches a control from its own thread
            // throws instead of passing silently.
            CheckForIllegalCrossThreadCalls = true;
            Show();
            // The condition is never true, so this always waits the full 0.3 s and lets the shown
            // form handle its first messages.
            Form1Tests.Pump(() => false, 0.3);
        }

        public T Find<T>(string name) where T : Control
        {
            // Searches child controls at every depth and takes the first match. A wrong name
            // throws because the array is empty.
            return (T)Controls.Find(name, true)[0];
        }

        public object Field(string name)
        {
            // Reads a private instance field declared on Form1, such as fileData or writeWork.
            // With a wrong name, GetField returns null and the GetValue call throws.
            return typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
        }

        public DragDropEffects Drag(IDataObject data)
        {
            // Every effect is allowed and the effect starts at None, so the effect afterwards is
            // whatever OnDragEnter chose.
            DragEventArgs e = new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
            OnDragEnter(e);
            if (e.Effect != DragDropEffects.None)
            {
                // Drops only when DragEnter accepted, as Windows does. The returned effect lets a
                // test check that acceptance.
                OnDragDrop(e);
            }
            return e.Effect;
        }
    }

    // A pty made by socat at a /dev/ttyUSB* name, with the given program behind it.
    public class Pty : IDisposable
    {
        public readonly string Link;
        private Process socat;

        public Pty(string link, string behind)
        {
            Link = link;
            // socat makes a raw pty without echo, links it at the given name and connects it to
            // the program described by behind.
            socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + link + " " + behind) { UseShellExecute = false });
            // Waits up to 10 s for the link to appear, but does not fail if it never does.
            Form1Tests.Pump(() => File.Exists(link), 10);
        }

        public void Dispose()
        {
            // Stops socat through the kill command and waits for it to end.
            // PortListFollowsThePorts then expects the name to leave the port list.
            Process.Start("kill", socat.Id.ToString()).WaitForExit();
            socat.WaitForExit();
        }
    }

    public class Form1Tests
    {
        public static bool Pump(Func<bool> done, double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // DoEvents and 10 ms sleeps alternate so the form keeps handling messages while the
            // test waits.
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // done() is checked once more after the deadline, so a timeout returns false.
            return done();
        }

        static string S19(params string[] lines)
        {
            // The path serves both readFile and the form's file name box.
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            return path;
        }

        static bool ReadFile(TestForm form, string path)
        {
            try
            {
                // readFile is private, so it is called by reflection on the given form with a new
                // StreamReader.
                return (bool)typeof(Form1).GetMethod("readFile", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { new StreamReader(path) });
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the inner exception so Assert.Throws sees the ArgumentException raised
                // by readFile itself.
                throw ex.InnerException;
            }
        }

        // S0, two S1 data records at 0x1000 and 0x1004, S9
        static readonly string[] Valid = { "S00600004844521B", "S1071000DEADBEEFB0", "", "S107100401020304DA", "S9031000EC" };

        [Fact]
        public void PortListFollowsThePorts()
        {
            using (TestForm form = new TestForm())
            {
                ListBox ports = form.Find<ListBox>("AvailablePorts");
                using (Pty pty = new Pty("/dev/ttyUSB70", "EXEC:cat"))
                {
                    // The list picks up a new port within 5 s without any user action.
                    Assert.True(Pump(() => ports.Items.Contains(pty.Link), 5));
                }
                Assert.True(Pump(() => !ports.Items.Contains("/dev/ttyUSB70"), 5));
            }
        }

        [Fact]
        public void FilePortAndBaudRateEnableTheRun()
        {
            using (Pty pty = new Pty("/dev/ttyUSB71", "EXEC:cat"))
            using (TestForm form = new TestForm())
            {
                form.Find<TextBox>("fileName").Text = "/tmp/prova.s19";
                form.Find<RadioButton>("baudRate1").Checked = true;
                // With a file and a baud rate chosen but no port, the run box stays off. Choosing
                // the port then turns it on.
                Assert.False(form.Find<GroupBox>("exeBox").Enabled);
                form.Find<ListBox>("AvailablePorts").SelectedItem = pty.Link;
                Assert.True(form.Find<GroupBox>("exeBox").Enabled);
            }
        }

        [Fact]
        public void DroppedS19FileFillsTheName()
        {
            using (TestForm form = new TestForm())
            {
                TextBox fileName = form.Find<TextBox>("fileName");
                Assert.Equal(DragDropEffects.None, form.Drag(new DataObject(DataFormats.Text, "testo")));
                // A file drop is accepted with Copy at drag enter, yet the .txt name is not put
                // into the box, unlike the .s19 name below.
                Assert.Equal(DragDropEffects.Copy, form.Drag(new DataObject(DataFormats.FileDrop, new string[] { "/tmp/prova.txt" })));
                Assert.Equal("", fileName.Text);
                form.Drag(new DataObject(DataFormats.FileDrop, new string[] { "/tmp/prova.s19" }));
                Assert.Equal("/tmp/prova.s19", fileName.Text);
            }
        }

        [Fact]
        public void ReadFileKeepsEveryRecord()
        {
            using (TestForm form = new TestForm())
            {
                Assert.True(ReadFile(form, S19(Valid)));
                byte[][] records = (byte[][])form.Field("fileData");
                // The blank line adds no record, so five lines give four. Each record keeps its
                // type, its count and every byte after the count, checksum included.
                Assert.Equal(4, records.Length);
                Assert.Equal(new byte[] { 0, 6, 0x00, 0x00, 0x48, 0x44, 0x52, 0x1B }, records[0]);
                // Checksum: 07+10+00+DE+AD+BE+EF is 0x34F. Complementing its low byte 0x4F gives
                // the last byte, 0xB0.
                Assert.Equal(new byte[] { 1, 7, 0x10, 0x00, 0xDE, 0xAD, 0xBE, 0xEF, 0xB0 }, records[1]);
                Assert.Equal(new byte[] { 9, 3, 0x10, 0x00, 0xEC }, records[3]);
            }
        }

        [Fact]
        public void ReadFileRefusesBrokenFiles()
        {
            using (TestForm form = new TestForm())
            {
                // The last byte B1 no longer matches the checksum B0 computed from the other
                // bytes.
                Assert.False(ReadFile(form, S19("S1071000DEADBEEFB1")));
                Assert.False(ReadFile(form, S19("X1071000DEADBEEFB0")));
                // The count says 8 bytes, but only 7 follow.
                Assert.False(ReadFile(form, S19("S1081000DEADBEEFB0")));
                Assert.False(ReadFile(form, S19("")));
                // A non-hex digit G does not give false; readFile ends with an ArgumentException
                // instead.
                Assert.Throws<ArgumentException>(() => ReadFile(form, S19("S1071000DEADBEEGB0")));
            }
        }

        [Fact]
        public void RunWritesTheFileIntoTheEcu()
        {
            string image = Path.GetTempFileName();
            string ecu = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ecu.exe");
            using (Pty pty = new Pty("/dev/ttyUSB72", "EXEC:\"mono " + ecu + " " + image + "\""))
            using (TestForm form = new TestForm())
            {
                BackgroundWorker writeWork = (BackgroundWorker)form.Field("writeWork");
                form.Find<TextBox>("fileName").Text = S19(Valid);
                form.Find<ListBox>("AvailablePorts").SelectedItem = pty.Link;
                form.Find<RadioButton>("baudRate2").Checked = true;
                // a second run from the same window works too
                for (int run = 0; run < 2; run++)
                {
                    // The image is deleted first, so a file left by the first run can't satisfy
                    // the second check.
                    File.Delete(image);
                    form.Find<Button>("exeBtn").PerformClick();
                    // Waits up to 30 s, since Ecu.exe pauses one second on erase before answering
                    // 0x00.
                    Assert.True(Pump(() => !writeWork.IsBusy, 30));
                    // Both S1 records, at 0x1000 and 0x1004, are adjacent, so the image is just
                    // the eight data bytes with no 0xFF filler.
                    Assert.Equal(new byte[] { 0xDE, 0xAD, 0xBE, 0xEF, 1, 2, 3, 4 }, File.ReadAllBytes(image));
                }
            }
        }
    }
}
