/*
 * Flashes the records of an S-record (.s19) file to a device over a serial port from a WinForms
 * window. The user picks a file (by dialog or drag and drop), a port from a list refreshed on a
 * timer, and a baud rate, and the execution box stays disabled until all three are set. A click
 * parses and checksums every line into fileData on the UI thread, then a BackgroundWorker opens
 * the port and sends an erase command and then each record, waiting for a two-byte acknowledgement
 * after each. Received bytes arrive on the serial event thread and pass through byte_received,
 * which matches them against expected_buffer and, while enableStoring is set, queues the bytes
 * that follow into buffer. The worker polls these shared fields and ExecutingFlag, which a second
 * click clears to cancel.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using System.Collections;
using System.IO;
using System.IO.Ports;

namespace CalroRen
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        public Form1()
        {
            InitializeComponent();
        }

        private void selectFileBtn_Click(object sender, EventArgs e)
        {
            if (selectFileDialog.ShowDialog() == DialogResult.OK)
            {
                fileName.Text = selectFileDialog.FileName;
            }
        }

        /// <summary>
        /// Called after every change of file, port or baud rate; the start box is enabled only when
        /// a file name is set, a port is selected and one of the three rates is checked.
        /// </summary>
        void RefreshExecutableBox()
        {
            if (fileName.Text != "" && AvailablePorts.SelectedIndices.Count > 0 && (baudRate1.Checked || baudRate2.Checked || baudRate3.Checked))
            {
                exeBox.Enabled = true;
            }
            else
            {
                exeBox.Enabled = false;
            }
        }

        /// <summary>
        /// Only the first dropped file is used, and only if its extension is exactly ".s19"; the
        /// comparison is case-sensitive, so ".S19" or any other file is ignored without a message.
        /// </summary>
        void Form1_DragDrop(object sender, DragEventArgs e)
        {
            string[] files = null;
            string file = null;

            try
            {
                // Obtain the filename from the drag and drop operation 
                files = (string[])(e.Data.GetData(DataFormats.FileDrop));
                file = files.GetValue(0).ToString();

                // Check to make sure correct file type is being dropped  
                if (Path.GetExtension(file) == ".s19")
                {
                    fileName.Text = file;
                }
                // Brings the window to the front after a drop from another application.
                Activate();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Errore trascinamento: " + ex.Message, "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Any file drop is accepted with the copy effect here; the extension check happens only in
        /// Form1_DragDrop.
        /// </summary>
        void Form1_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }

        void Form1_Load(object sender, EventArgs e)
        {
            // Fills the port list at once instead of waiting for the first timer tick, which the
            // designer sets to 2000 ms.
            connectionPortRefresher_Tick(this, null);
            ExecutingFlag = false;
            // Wrapped with Queue.Synchronized because byte_received enqueues on the serial event
            // thread while the worker thread reads Count, dequeues and clears the same queue.
            buffer = Queue.Synchronized(new Queue());
        }

        /// <summary>
        /// Syncs the list with the ports now present without clearing it, so an entry that stays
        /// present keeps its selection.
        /// </summary>
        void connectionPortRefresher_Tick(object sender, EventArgs e)
        {
            string[] ports = SerialPort.GetPortNames();
            // Walks backwards so RemoveAt does not shift the indices still to be visited.
            for (int i = AvailablePorts.Items.Count - 1; i >= 0; i--)
            {
                if (!ports.Contains(AvailablePorts.Items[i].ToString()))
                {
                    AvailablePorts.Items.RemoveAt(i);
                }
            }
            foreach (string port in ports)
            {
                if (!AvailablePorts.Items.Contains(port))
                {
                    AvailablePorts.Items.Add(port);
                }
            }
        }

        private void AvailablePorts_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (AvailablePorts.SelectedItems.Count > 0)
            {
                // Only the port name is taken here; the baud rate comes from the radio buttons,
                // and both must be set before the worker opens SerialPortComm.
                SerialPortComm.PortName = AvailablePorts.SelectedItems[0].ToString();
            }
            RefreshExecutableBox();
        }

        private void fileName_TextChanged(object sender, EventArgs e)
        {
            RefreshExecutableBox();
        }

        /// <summary>
        /// CheckedChanged also fires for the button being unchecked, so each handler acts only when
        /// its own button becomes checked. The designer's 4800 default never reaches a run, because
        /// the start box stays disabled until one of these handlers has set a rate.
        /// </summary>
        private void baudRate1_CheckedChanged(object sender, EventArgs e)
        {
            if (baudRate1.Checked == true)
            {
                SerialPortComm.BaudRate = 9600;
                RefreshExecutableBox();
            }
        }

        private void baudRate2_CheckedChanged(object sender, EventArgs e)
        {
            if (baudRate2.Checked == true)
            {
                // The button labelled USB selects 115200.
                SerialPortComm.BaudRate = 115200;
                RefreshExecutableBox();
            }
        }

        private void baudRate3_CheckedChanged(object sender, EventArgs e)
        {
            if (baudRate3.Checked == true)
            {
                SerialPortComm.BaudRate = 19200;
                RefreshExecutableBox();
            }
        }

        /// <summary>
        /// Runs on the serial event thread for every received byte. expected_buffer_idx counts how
        /// many bytes of expected_buffer have matched in a row; a mismatch resets it to 0 and that
        /// byte is not tested again as a new start. After a full match, later bytes are queued only
        /// while enableStoring is set, and with expected_buffer null every byte is discarded.
        /// </summary>
        void byte_received(byte chr)
        {
            // Local copies are taken because the worker thread can set expected_buffer to null or
            // reset the index at any moment.
            byte[] expected_buffer_tmp = expected_buffer;
            if (expected_buffer_tmp != null)
            {
                int expected_buffer_idx_tmp = expected_buffer_idx;
                // At the start of a match of two or more bytes, a byte equal to the second
                // expected byte counts as two matched bytes: expecting {0x4F, 0x4B}, a lone 0x4B
                // sets the index to 2 and completes the match.
                if (expected_buffer_idx_tmp == 0 && expected_buffer_tmp.Length > 1)
                {
                    if (chr == expected_buffer_tmp[0])
                    {
                        expected_buffer_idx = 1;
                    }
                    else if (chr == expected_buffer_tmp[1])
                    {
                        expected_buffer_idx = 2;
                    }
                    else
                    {
                        expected_buffer_idx = 0;
                    }
                }
                else if (expected_buffer_idx_tmp < expected_buffer_tmp.Length)
                {
                    if (expected_buffer_tmp[expected_buffer_idx_tmp] == chr)
                    {
                        expected_buffer_idx = expected_buffer_idx_tmp + 1;
                    }
                    else
                    {
                        expected_buffer_idx = 0;
                    }
                }
                else if (enableStoring)
                {
                    buffer.Enqueue(chr);
                }
            }
        }

        /// <summary>
        /// Writes through SerialPortCommTmp, the port the worker opened; a failure is shown in a
        /// message box and returned as false, and this helper does not retry.
        /// </summary>
        bool SerialPortWriteByteArray(byte[] data)
        {
            try
            {
                SerialPortCommTmp.Write(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Errore di trasmissione dati: " + ex.Message, "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Waits until buffer holds at least bytes_num bytes, timing timeout_length from the last
        /// time the count grew rather than from the call. With 30 seconds and a byte arriving after
        /// 10, the wait can last until second 40. The loop spins without sleeping, posts the
        /// remaining seconds to StatusLabel through Invoke on each pass, and returns false once
        /// ExecutingFlag is cleared.
        /// </summary>
        bool AttesaConTimeout(uint bytes_num, double timeout_length)
        {
            DateTime lastByteTime = DateTime.Now;
            uint count_old = (uint)buffer.Count;
            uint count = (uint)buffer.Count;
            if (count < bytes_num)
            {
                while (true)
                {
                    if (count > count_old)
                    {
                        count_old = count;
                        lastByteTime = DateTime.Now;
                    }
                    double timeCheck = (DateTime.Now - lastByteTime).TotalSeconds;
                    if (timeCheck > timeout_length || !ExecutingFlag)
                    {
                        break;
                    }
                    int secondsLeft = (int)(timeout_length - timeCheck);
                    Invoke((MethodInvoker)delegate { StatusLabel.Text = "Attesa centralina in corso: " + secondsLeft.ToString() + " secondi"; });
                    count = (uint)buffer.Count;
                    if (count >= bytes_num)
                    {
                        return true;
                    }
                }
                // On timeout or cancel the matching state is reset and queued bytes are dropped,
                // so the next call starts from an empty queue.
                expected_buffer = null;
                expected_buffer_idx = 0;
                enableStoring = false;
                if (buffer.Count != 0)
                {
                    buffer.Clear();
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends dataToSend, then spins for up to one second while byte_received matches all of
        /// dataToExpect, making 20 attempts in all before it fails with a message. With store true
        /// the expected sequence is left in place on success, so bytes after the acknowledgement
        /// keep being queued for AttesaConTimeout. Once ExecutingFlag is cleared, each attempt ends
        /// at once, the 20 attempts run out quickly and "Interrotto!" is shown.
        /// </summary>
        bool SendAndExpect(byte[] dataToSend, byte[] dataToExpect, bool store)
        {
            uint attempts = 0u;
            expected_buffer = dataToExpect;
            enableStoring = store;
            while (true)
            {
                // The match restarts before each send, so a partial match from an earlier attempt
                // does not carry over.
                expected_buffer_idx = 0;
                if (!SerialPortWriteByteArray(dataToSend))
                {
                    expected_buffer = null;
                    enableStoring = false;
                    return false;
                }
                DateTime timeOfComparison = DateTime.Now;
                bool received = expected_buffer_idx >= expected_buffer.Length;
                while (!received)
                {
                    var duration = (DateTime.Now - timeOfComparison).TotalSeconds;
                    if (duration > 1.0 || !ExecutingFlag)
                    {
                        break;
                    }
                    received = expected_buffer_idx >= expected_buffer.Length;
                }
                if (received)
                {
                    if (!store)
                    {
                        expected_buffer = null;
                        expected_buffer_idx = 0;
                    }
                    return true;
                }
                attempts++;
                // Twenty attempts of about one second each give roughly a 20-second limit when the
                // device never answers.
                if (attempts >= 20)
                {
                    break;
                }
            }
            expected_buffer = null;
            expected_buffer_idx = 0;
            enableStoring = false;
            if (ExecutingFlag)
            {
                System.Windows.Forms.MessageBox.Show("Errore di comunicazione: eccesso numero massimo di tentativi", "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("Interrotto!", "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return false;
        }

        /// <summary>
        /// Fires on a secondary thread; each available byte is read one at a time and passed to
        /// byte_received, through SerialPortCommTmp, which the worker sets before opening the port.
        /// </summary>
        void SerialPortComm_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            while (SerialPortCommTmp.BytesToRead > 0)
            {
                byte_received((byte)SerialPortCommTmp.ReadByte());
            }
        }

        /// <summary>
        /// Converts one ASCII hex digit to 0..15. Casting the difference to byte makes characters
        /// below each range wrap to large values, so one comparison checks both ends: 'B' (66)
        /// gives 18 and fails the first test, then 66 - 65 = 1 passes and 66 - 55 = 11 is returned.
        /// </summary>
        int xcharToInt(sbyte xchar)
        {
            if ((byte)(xchar - 48) <= 9)
            {
                return xchar - 48;
            }
            if ((byte)(xchar - 65) <= 5)
            {
                return xchar - 55;
            }
            if ((byte)(xchar - 97) <= 5)
            {
                return xchar - 87;
            }
            throw new ArgumentException("Codifica carattere esadecimale: carattere non corrispondente alla codifica esadecimale.");
        }

        /// <summary>
        /// Reads len hex digits as a big-endian number, the first digit taking the highest nibble.
        /// For "1F" with len 2, shift starts at 4: 1 &lt;&lt; 4 = 16, then 15 &lt;&lt; 0, giving
        /// 31.
        /// </summary>
        unsafe uint xvalueToInt(sbyte* xvalue, ushort len)
        {
            if (xvalue != null && len != 0)
            {
                int i = 0;
                uint result = 0u;
                int shift = len * 4 - 4;
                do
                {
                    result |= (uint)(xcharToInt(xvalue[i]) << shift);
                    i++;
                    shift = shift - 4;
                }
                while (i < len);
                return result;
            }
            throw new ArgumentException("Codifica valore esadecimale: argomenti da convertire non corretti!");
        }

        /// <summary>
        /// Parses each non-empty line into {type, count, address, data, checksum} and replaces
        /// fileData only if every line passes. A line fails if it is shorter than four characters,
        /// does not start with 'S', or its length is not 4 plus two characters per counted byte. A
        /// bad hex digit throws and reaches the caller's catch. The reader is closed on every path,
        /// and on failure fileData keeps its previous value.
        /// </summary>
        unsafe bool readFile(StreamReader sr)
        {
            List<byte[]> records = new List<byte[]>();
            try
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (line == "")
                    {
                        continue;
                    }
                    if (line.Length < 4 || line[0] != 'S')
                    {
                        return false;
                    }
                    byte[] ascii = System.Text.Encoding.ASCII.GetBytes(line);
                    fixed (byte* chars = ascii)
                    {
                        sbyte* xline = (sbyte*)chars;
                        // The count, at characters 2 and 3, covers the address, data and checksum
                        // bytes but not the type or the count itself.
                        uint count = xvalueToInt(xline + 2, 2);
                        if (line.Length != 4 + count * 2)
                        {
                            return false;
                        }
                        // { type, count, address, data, checksum }
                        byte[] record = new byte[count + 2];
                        // The type is the single digit right after 'S'.
                        record[0] = (byte)xvalueToInt(xline + 1, 1);
                        record[1] = (byte)count;
                        // For "S1030000FC" the count is 3 and the bytes are 00 00 FC, so the sum
                        // is 3 + 0xFC = 0xFF and the line passes.
                        uint sum = count;
                        for (int i = 0; i < count; i++)
                        {
                            record[i + 2] = (byte)xvalueToInt(xline + 4 + i * 2, 2);
                            sum += record[i + 2];
                        }
                        // The checksum is the ones' complement of the sum, so with it the sum's low byte is 0xFF
                        if ((byte)sum != 0xFF)
                        {
                            return false;
                        }
                        records.Add(record);
                    }
                }
            }
            finally
            {
                sr.Close();
            }
            fileData = records.ToArray();
            // A file with only blank lines gives no records and is rejected.
            return fileData.Length > 0;
        }

        /// <summary>
        /// The same button starts and cancels: during a run a click only clears ExecutingFlag,
        /// which the worker's polling loops check before they stop.
        /// </summary>
        private void exeBtn_Click(object sender, EventArgs e)
        {
            if (ExecutingFlag == true)
            {
                ExecutingFlag = false;
            }
            else
            {
                statusText.Text = "Lettura file in corso...\r\n";
                try
                {
                    // If readFile throws, its finally has already closed this reader before the
                    // catch below reports the error.
                    StreamReader sr = new StreamReader(fileName.Text);
                    if (readFile(sr))
                    {
                        reportProgress("File correttamente letto!\r\n", 100);
                        writeWork.RunWorkerAsync();
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show("Errore lettura file: formato file non valido!", "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        StatusLabel.Text = "Pronto";
                    }
                }
                catch (System.Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show("Errore avvio: " + ex.Message, "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    StatusLabel.Text = "Pronto";
                }
            }
        }

        /// <summary>
        /// Runs on the BackgroundWorker thread, so control updates go through Invoke.
        /// </summary>
        void writeWork_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            byte[] ok = new byte[] { 0x4F, 0x4B };
            ExecutingFlag = true;
            // Copied before opening because the DataReceived handler and the write helper both use
            // SerialPortCommTmp.
            SerialPortCommTmp = SerialPortComm;
            try
            {
                SerialPortCommTmp.Open();
                // Erase: the ECU answers OK, then sends one byte when it is done
                if (!SendAndExpect(new byte[] { 0x45 }, ok, true))
                {
                    return;
                }
                // Storing is still enabled after the erase acknowledgement, so the next byte from
                // the device is queued; up to 30 seconds without a byte are allowed.
                if (!AttesaConTimeout(1, 30))
                {
                    System.Windows.Forms.MessageBox.Show(ExecutingFlag ? "Errore di comunicazione: cancellazione non terminata" : "Interrotto!", "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // That byte is removed without being examined, then matching and storing are
                // turned off before the records go out.
                buffer.Dequeue();
                expected_buffer = null;
                enableStoring = false;
                // Each record is sent whole, type and count bytes included, and must be
                // acknowledged before the next one.
                for (int i = 0; i < fileData.Length; i++)
                {
                    if (!SendAndExpect(fileData[i], ok, false))
                    {
                        return;
                    }
                    // Integer percentage after each record: with 3 records the bar reads 33, 66
                    // and 100.
                    int percent = (i + 1) * 100 / fileData.Length;
                    Invoke((MethodInvoker)delegate { StatusProgress.Value = percent; });
                }
                Invoke((MethodInvoker)delegate { reportProgress("Scrittura centralina completata!\r\n", 100); });
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Errore scrittura: " + ex.Message, "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every exit, including failures and cancellation, so the port is closed
                // and the button can start a new run.
                SerialPortCommTmp.Close();
                ExecutingFlag = false;
                Invoke((MethodInvoker)delegate { StatusLabel.Text = "Pronto"; });
            }
        }

        private void statusText_TextChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Prepends the text so the newest message is at the top of statusText; it touches controls
        /// directly, so worker code calls it through Invoke.
        /// </summary>
        void reportProgress(string text, int percent)
        {
            statusText.Text = text + statusText.Text;
            StatusProgress.Value = percent;
        }
    }
}
