/*
 * Uploads firmware to a device over TFTP, either a .hex file dropped on the form or the firmware
 * text embedded as a manifest resource, which is first written to a hidden temp file. Both uploads
 * and pings run as an external program through the single shared Process runme, and the choice of
 * file travels in the path field from the drag handlers to start_tftp. The two timers act as busy
 * flags: a tick handler polls runme until it exits, then re-enables the buttons and turns the exit
 * code into status text. If TFTP.exe cannot be launched, an embedded copy under another name is
 * extracted and run instead, and closing the form saves the IP and removes the extracted files.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Text;

namespace Bootloader_730
{
    public class Main : System.Windows.Forms.Form
    {
        /// <summary>
        /// A dropped file is accepted only when its first line equals this string exactly; see
        /// Main_DragEnter.
        /// </summary>
        private const string hex_starts_with_this = ":020000040000FA"; //It has to start with this
        private const string REV = "2.9"; //Version
        private const string firmware_file = "Rev_2_9_11_15.hex"; //File name
        private const string inoTFTP_file = "inotftp.exe"; //File name
        /// <summary>
        /// Created in the working folder just before an upload of the embedded firmware, and
        /// deleted when that upload ends or the form closes.
        /// </summary>
        private const string temp_file = "W32buff_.tmp"; //Temporary copy of the built-in firmware
        // if another TFTP.EXE is run in a path than in SYSTEMWINDIR or in the current dir, we have to run inoTFTP.EXE
        // which is the same as TFTP.EXE with a different name to run it

        private string path = ""; //This is where the drag and drop hex file is stored
        /// <summary>
        /// Filled once in Main_Load; an upload writes it to temp_file when no file was dropped.
        /// </summary>
        private string hexdata = ""; //This is the app
        /// <summary>
        /// One Process object is reused for every ping and transfer: start_ping and start_tftp
        /// overwrite its StartInfo and the tick handlers read HasExited and ExitCode from it, so
        /// Upload_button_Click refuses to start while either timer is on.
        /// </summary>
        private System.Diagnostics.Process runme = new System.Diagnostics.Process();

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label IP_label;
        private System.Windows.Forms.TextBox IP_textbox;
        private System.Windows.Forms.Button Upload_button;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripProgressBar toolStripProgressBar1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.Timer timer_tftp;
        private System.Reflection.Assembly _assembly;
        private System.IO.StreamReader _textStreamReader;
        private System.Windows.Forms.ToolTip toolTip1;
        /// <summary>
        /// Reset by each start; timer_ping_Tick uses it to add a dot to the status text every 15
        /// ticks.
        /// </summary>
        private int count;
        private System.Windows.Forms.Button Ping_button;
        private System.Windows.Forms.Timer timer_ping;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Both timers keep the default 100 ms interval and start disabled; the progress bar
        /// Maximum of 250 is the limit the tick handlers step toward.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            this.IP_label = new System.Windows.Forms.Label();
            this.IP_textbox = new System.Windows.Forms.TextBox();
            this.Upload_button = new System.Windows.Forms.Button();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripProgressBar1 = new System.Windows.Forms.ToolStripProgressBar();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.timer_tftp = new System.Windows.Forms.Timer(this.components);
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.Ping_button = new System.Windows.Forms.Button();
            this.timer_ping = new System.Windows.Forms.Timer(this.components);
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // IP_label
            // 
            this.IP_label.AutoSize = true;
            this.IP_label.Location = new System.Drawing.Point(12, 13);
            this.IP_label.Name = "IP_label";
            this.IP_label.Size = new System.Drawing.Size(17, 13);
            this.IP_label.TabIndex = 7;
            this.IP_label.Text = "IP";
            // 
            // IP_textbox
            // 
            this.IP_textbox.Font = new System.Drawing.Font("Lucida Console", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.IP_textbox.Location = new System.Drawing.Point(39, 12);
            this.IP_textbox.Name = "IP_textbox";
            this.IP_textbox.Size = new System.Drawing.Size(116, 18);
            this.IP_textbox.TabIndex = 6;
            this.IP_textbox.Text = "192.168.1.251";
            this.IP_textbox.TextChanged += new System.EventHandler(this.IP_textbox_TextChanged);
            // 
            // Upload_button
            // 
            this.Upload_button.Location = new System.Drawing.Point(161, 12);
            this.Upload_button.Name = "Upload_button";
            this.Upload_button.Size = new System.Drawing.Size(103, 46);
            this.Upload_button.TabIndex = 8;
            this.Upload_button.Text = "Upload";
            this.Upload_button.UseVisualStyleBackColor = true;
            this.Upload_button.Click += new System.EventHandler(this.Upload_button_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripProgressBar1,
            this.toolStripStatusLabel1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 64);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(274, 22);
            this.statusStrip1.TabIndex = 9;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripProgressBar1
            // 
            this.toolStripProgressBar1.Maximum = 250;
            this.toolStripProgressBar1.Name = "toolStripProgressBar1";
            this.toolStripProgressBar1.Size = new System.Drawing.Size(100, 16);
            this.toolStripProgressBar1.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(109, 17);
            this.toolStripStatusLabel1.Text = "toolStripStatusLabel1";
            // 
            // timer_tftp
            // 
            this.timer_tftp.Tick += new System.EventHandler(this.timer_tftp_Tick);
            // 
            // Ping_button
            // 
            this.Ping_button.Location = new System.Drawing.Point(56, 35);
            this.Ping_button.Name = "Ping_button";
            this.Ping_button.Size = new System.Drawing.Size(72, 23);
            this.Ping_button.TabIndex = 10;
            this.Ping_button.Text = "Ping";
            this.Ping_button.UseVisualStyleBackColor = true;
            this.Ping_button.Click += new System.EventHandler(this.Ping_button_Click);
            // 
            // timer_ping
            // 
            this.timer_ping.Tick += new System.EventHandler(this.timer_ping_Tick);
            // 
            // Main
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(274, 86);
            this.Controls.Add(this.Ping_button);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.Upload_button);
            this.Controls.Add(this.IP_label);
            this.Controls.Add(this.IP_textbox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Main";
            this.Text = "Model 730 Firmware Rev x.x";
            this.Load += new System.EventHandler(this.Main_Load);
            this.DragLeave += new System.EventHandler(this.Main_DragLeave);
            this.DragDrop += new System.Windows.Forms.DragEventHandler(this.Main_DragDrop);
            this.DragEnter += new System.Windows.Forms.DragEventHandler(this.Main_DragEnter);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Main_FormClosing);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        public Main()
        {
            InitializeComponent();
        }

        /// <summary>
        /// DragDrop fires only when Main_DragEnter set an effect, so path already holds the
        /// accepted file and Upload_button_Click sends it in place of the embedded firmware.
        /// </summary>
        private void Main_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
        {
            Upload_button_Click(null, null);
        }

        /// <summary>
        /// Validates the dragged file before the drop and keeps its name in path; each rejection
        /// clears path so a later click falls back to the embedded firmware.
        /// </summary>
        private void Main_DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                path = "";
                return;
            }
            // Only the first of several dragged files is checked and used.
            path = ((String[])e.Data.GetData(DataFormats.FileDrop))[0];
            System.IO.StreamReader check_stream;
            try
            {
                // Any item that cannot be opened for reading is rejected here.
                check_stream = new System.IO.StreamReader(path);
            }
            catch
            {
                path = "";
                return;
            }
            // Accepts only a .hex name, no upload or ping in progress, and a first line exactly equal
            // to hex_starts_with_this.
            if (e.Data.GetDataPresent(DataFormats.FileDrop) &&
                path.EndsWith(".hex", StringComparison.OrdinalIgnoreCase) &&
                timer_tftp.Enabled == false && timer_ping.Enabled == false &&
                check_stream.ReadLine() == hex_starts_with_this)
            {
                e.Effect = DragDropEffects.All;
            }
            else
            {
                // e.Effect stays at None for a rejected file, so the drop is refused and
                // Main_DragDrop never runs.
                path = "";
            }
            try
            {
                check_stream.Close();
                check_stream.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Restores the last IP from the per-user application registry key, then reads the embedded
        /// firmware text into hexdata.
        /// </summary>
        private void Main_Load(object sender, System.EventArgs e)
        {
            try
            {
                this.Text = "Model 730 Firmware Rev " + REV;
                toolTip1.IsBalloon = true;
                toolTip1.ShowAlways = true;
                toolTip1.AutoPopDelay = 10000;
                toolTip1.UseAnimation = true;
                toolTip1.InitialDelay = 1;
                toolTip1.ReshowDelay = 1;
                toolTip1.ToolTipIcon = ToolTipIcon.None;

                toolStripStatusLabel1.Text = "";
                path = "";
                // Set first so the registry lookup has a default to return when no IP has been
                // saved yet.
                IP_textbox.Text = "0.0.0.0";
                IP_textbox.Text = (String)Application.UserAppDataRegistry.GetValue("IP", IP_textbox.Text);
            }
            catch
            {
                IP_textbox.Text = "0.0.0.0"; //IP is not valid length, reset it
            }

            try
            {
                _assembly = Assembly.GetExecutingAssembly();
                // The resource name is the namespace plus the file name; a missing resource yields
                // a null stream, the StreamReader constructor throws, and the catch below reports
                // Error Code 2.
                _textStreamReader = new StreamReader(_assembly.GetManifestResourceStream("Bootloader_730." + firmware_file));
                if (_textStreamReader.Peek() == -1)
                {
                    MessageBox.Show("There was a problem loading the Application. Please contact Zenvatec Tech Support. Error Code 1");
                    this.Close();
                }
                hexdata = _textStreamReader.ReadToEnd();
                _textStreamReader.Close();
            }
            catch
            {
                MessageBox.Show("There was a problem loading the Application. Please contact Zenvatec Tech Support. Error Code 2");
                this.Close();
            }
        }

        /// <summary>
        /// Picks what to send: the dropped file when path is set, otherwise the embedded firmware
        /// copied to temp_file, then starts the TFTP client with it.
        /// </summary>
        private void Upload_button_Click(object sender, System.EventArgs e)
        {
            // The tftp and ping timers double as the busy flag: each is on from a successful start
            // until its tick handler sees the shared process exit.
            if (timer_tftp.Enabled == true || timer_ping.Enabled == true) return; //Already running, don't let it run over itself


            String warning = ("Updating the Firmware can only be done if you are on a LAN\n"
            + "on the same subnet as the Encoder. The update will place the\n"
            + "Encoder back to the Factory Defaults which will set DHCP as\n"
            + "enabled so your IP might change. It will also set your baudrate\n"
            + "to 9600. If you are not familiar with your RDS settings, it is\n"
            + "recommended to use the regular PC software to save the current\n"
            + "RDS settings to a file so you can restore them after the update.");
            // Button2, No, is the default, so pressing Enter cancels the upload.
            if (MessageBox.Show(warning, "Are you sure?",
            MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation,
            MessageBoxDefaultButton.Button2) != System.Windows.Forms.DialogResult.Yes) return;

            toolStripStatusLabel1.Text = "";
            if (path == "")
            {
                try
                {
                    // The previous copy is hidden, and creating over a hidden file throws, so it
                    // is removed before being rewritten.
                    if (System.IO.File.Exists(temp_file))
                        System.IO.File.Delete(temp_file);
                    System.IO.StreamWriter sw = new StreamWriter(temp_file);
                    System.IO.File.SetAttributes(temp_file, System.IO.FileAttributes.Hidden);
                    sw.Write(hexdata);
                    sw.Close();
                    // A relative name, so the TFTP client must find it in the same working
                    // directory.
                    path = temp_file;
                    toolStripStatusLabel1.Text = "Uploading Rev " + REV;
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show("The firmware could not be written to the working folder. " + ex.Message);
                    return;
                }
            }
            else
            {
                toolStripStatusLabel1.Text = "Uploading Custom File";
            }
            //Call the TFTP.EXE if it exists
            start_tftp("TFTP.exe");
            //Another TFTP EXE may exist in current dir or in WINDOWS\System32, in which case
            // this will error and we'll run the workaround by running INOTFTP.EXE
        }

        private string quoted_address()
        {
            return "\"" + IP_textbox.Text.Replace("\"", "").TrimEnd('\\') + "\"";
        }

        /// <summary>
        /// Runs ping with two echo requests against the quoted address and leaves watching to
        /// timer_ping_Tick.
        /// </summary>
        private void start_ping()
        {
            toolStripProgressBar1.Value = 0;
            count = 0;
            toolStripStatusLabel1.Text = "Ping";
                try
                {
                    runme.Refresh();
                    runme.StartInfo.FileName = "ping.exe";
                    runme.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    runme.StartInfo.Arguments = "-n 2 " + quoted_address();
                    runme.Start();
                    // Clears any accepted drop, so the next upload uses the embedded firmware
                    // unless a file is dropped again.
                    path = "";
                    // Both buttons stay disabled until the tick handler sees the process exit.
                    this.Upload_button.Enabled = Ping_button.Enabled = false;
                    timer_ping.Enabled = true;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
                catch (System.SystemException)
                {
                    MessageBox.Show("There was an error starting the Upload. Please contact Zenvatec Tech Support. Error Code 3");
                    this.Close();
                }
        }

        private void start_tftp(string app_name)
        {
            toolStripProgressBar1.Value = 0;
            count = 0;
            try
            {
                runme.Refresh();
                runme.StartInfo.FileName = app_name;
                runme.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                runme.StartInfo.Arguments = quoted_address() + " put \"" + path + "\"";
                runme.Start();
                path = "";
                this.Upload_button.Enabled = Ping_button.Enabled = false;
                timer_tftp.Enabled = true; //This will watch for process exit so that you don't have to wait forever for the timeout
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Win32Exception from Start means the program could not be launched; the first try
                // with TFTP.exe falls back to the extracted copy, and a failure of that copy
                // closes the form.
                if (app_name == "TFTP.exe")  //Run the work-around that uses another TFTP.EXE with a diffent name - LAME!
                {
                    // Extracted only when absent, copying the resource in 1 KB chunks into a
                    // hidden file that Main_FormClosing deletes.
                    if (!System.IO.File.Exists(inoTFTP_file))
                    {
                        using (Stream inputStream = _assembly.GetManifestResourceStream("Bootloader_730." + inoTFTP_file))
                        using (Stream outputStream = System.IO.File.OpenWrite(inoTFTP_file))
                        {
                            System.IO.File.SetAttributes(inoTFTP_file, System.IO.FileAttributes.Hidden);
                            Byte[] buf = new Byte[1024];
                            int len;
                            while ((len = inputStream.Read(buf, 0, 1024)) > 0)
                            {
                                outputStream.Write(buf, 0, len);
                            }
                        }
                    }
                    // Recursion goes one level deep only: with inoTFTP_file as app_name, a further
                    // Win32Exception reaches the else branch.
                    start_tftp(inoTFTP_file); //Again
                }
                else
                {
                    MessageBox.Show("The workaround did not work. Please contact Zenvatec Tech Support. Error Code 5");
                    this.Close();
                }
            }
            catch (System.SystemException)
            {
                MessageBox.Show("There was an error starting the Upload. Please contact Zenvatec Tech Support. Error Code 3");
                this.Close();
            }
        }

        /// <summary>
        /// Saves the IP, stops any running child, then removes both helper files; each step has its
        /// own try so one failure does not skip the rest.
        /// </summary>
        private void Main_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            try
            {
                Application.UserAppDataRegistry.SetValue("IP", IP_textbox.Text);
            }
            catch { }

            try
            {
                // Stops a transfer or ping still running at close and waits for it to exit, so the
                // files it may still be reading can be deleted below. Kill throws when nothing was
                // started or the process has already exited, so failures are ignored.
                runme.Kill();
                runme.WaitForExit();
            }
            catch { }

            try
            {
                if (System.IO.File.Exists(temp_file))
                    System.IO.File.Delete(temp_file);
            }
            catch { }
            try
            {
                if (System.IO.File.Exists(inoTFTP_file))
                    System.IO.File.Delete(inoTFTP_file);
            }
            catch { }
            try
            {
                // Releases the resources the Process object holds once it is no longer needed.
                runme.Close();
            }
            catch { }
        }

        private void IP_textbox_TextChanged(object sender, EventArgs e)
        {
            if (IP_textbox.Text.Length > 15)
            {
                this.toolTip1.SetToolTip(IP_textbox,IP_textbox.Text);
                toolTip1.Active = true;
            }
            else
            {
                toolTip1.Active = false;
            }
            this.Refresh();
        }

        /// <summary>
        /// Drops a file that passed Main_DragEnter but was not released on the form, so the button
        /// uses the embedded firmware again.
        /// </summary>
        private void Main_DragLeave(object sender, EventArgs e)
        {
            path = "";
        }

        private void Ping_button_Click(object sender, EventArgs e)
        {
            start_ping();
        }

        /// <summary>
        /// Steps the bar by one per tick and wraps from 250 back to 0, about 25 seconds a lap at
        /// 100 ms, as activity only; once the client exits, its exit code picks the final status.
        /// </summary>
        private void timer_tftp_Tick(object sender, EventArgs e)
        {
            if (toolStripProgressBar1.Value < toolStripProgressBar1.Maximum)
                toolStripProgressBar1.Value++;
            else
                toolStripProgressBar1.Value = 0;
            count++;
            if (runme.HasExited == true)
            {
                this.Upload_button.Enabled = Ping_button.Enabled = true;
                this.timer_tftp.Enabled = false;
                // Exit code 0 shows Complete! with a full bar, 1 shows Timed Out, -1 a plain
                // Error, and any other code its number, each with the bar reset.
                switch (runme.ExitCode)
                {
                    case 0:
                        toolStripStatusLabel1.Text = "Complete!";
                        toolStripProgressBar1.Value = toolStripProgressBar1.Maximum;
                        break;
                    case 1:
                        toolStripStatusLabel1.Text = "Timed Out";
                        toolStripProgressBar1.Value = 0;
                        break;
                    case -1:
                        toolStripStatusLabel1.Text = "Error";
                        toolStripProgressBar1.Value = 0;
                        break;
                    default:
                        toolStripStatusLabel1.Text = "Error: " + runme.ExitCode.ToString();
                        toolStripProgressBar1.Value = 0;
                        break;
                }
                // Releases the exited process, then removes the temp copy of the embedded firmware
                // if one was written.
                runme.Close();
                try
                {
                    if (System.IO.File.Exists(temp_file))
                        System.IO.File.Delete(temp_file);
                }
                catch { }
            }
            // A process with no main window counts as responding, as .NET has it; Mono always says false.
            else if (runme.MainWindowHandle != IntPtr.Zero && runme.Responding == false)
            {
                try
                {
                    runme.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Adds 3 per tick and holds at 250, so the bar is full on the 84th tick (249 after 83,
        /// then capped); count starts at 0, so dots are added on ticks 1, 16, 31 and so on.
        /// </summary>
        private void timer_ping_Tick(object sender, EventArgs e)
        {
            toolStripProgressBar1.Style = ProgressBarStyle.Continuous;
            if (toolStripProgressBar1.Value + 3 < toolStripProgressBar1.Maximum)
                toolStripProgressBar1.Value += 3;
            else
                toolStripProgressBar1.Value = toolStripProgressBar1.Maximum;
            if (count++ % 15 == 0)
                toolStripStatusLabel1.Text += ".";
            if (runme.HasExited == true)
            {
                this.Upload_button.Enabled = Ping_button.Enabled = true;
                this.timer_ping.Enabled = false;
                // Exit code 0 is shown as Found and 1 as No Response; any other code is shown as
                // its number.
                switch (runme.ExitCode)
                {
                    case 0:
                        toolStripStatusLabel1.Text = "Found";
                        toolStripProgressBar1.Value = toolStripProgressBar1.Maximum;
                        break;
                    case 1:
                        toolStripStatusLabel1.Text = "No Response";
                        toolStripProgressBar1.Value = 0;
                        break;
                    default:
                        toolStripStatusLabel1.Text = "Error: " + runme.ExitCode.ToString();
                        toolStripProgressBar1.Value = 0;
                        break;
                }
            }
            // A process with no main window counts as responding, as .NET has it; Mono always says false.
            else if (runme.MainWindowHandle != IntPtr.Zero && runme.Responding == false)
            {
                MessageBox.Show("!runme.Responding");
                try
                {
                    runme.Close();
                }
                catch { }
            }
        }
    }
}
