using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Bootloader_730.Tests
{
    // Drives the real Main form through its own handlers, under Xvfb, from a fresh working folder
    // that holds only the stand-ins a test copies in, as the program's own folder would.
    public class MainTests : IDisposable
    {
        private static readonly string output = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A random name under temp gives each test instance its own folder.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the directory
        /// before it is changed.
        /// </summary>
        private readonly string old_dir = Environment.CurrentDirectory;
        private Process server;
        private Main form;

        public MainTests()
        {
            Directory.CreateDirectory(work);
            // Relative names such as W32buff_.tmp and the files written by Drop now resolve inside
            // work.
            Environment.CurrentDirectory = work;
        }

        public void Dispose()
        {
            // The form and server go first, and WaitForExit lets the server end before its folder
            // is deleted.
            if (form != null) form.Close();
            if (server != null)
            {
                server.Kill();
                server.WaitForExit();
            }
            Environment.CurrentDirectory = old_dir;
            Directory.Delete(work, true);
        }

        private void Start(params string[] stand_ins)
        {
            foreach (string name in stand_ins)
                File.Copy(Path.Combine(output, name), Path.Combine(work, name));
            form = new Main();
            form.Show();
        }

        private void Call(string name, params object[] args)
        {
            // Handlers take (sender, EventArgs), so callers pass null and the event arguments; an
            // exception inside one arrives wrapped in TargetInvocationException.
            typeof(Main).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }

        private T Field<T>(string name)
        {
            return (T)typeof(Main).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private TextBox Address { get { return Field<TextBox>("IP_textbox"); } }

        private string Status { get { return Field<ToolStripStatusLabel>("toolStripStatusLabel1").Text; } }

        private void WaitFor(string timer)
        {
            Stopwatch waited = Stopwatch.StartNew();
            // The wait gives up after 30 seconds without failing, leaving the next assertion to
            // report it. DoEvents lets the timer's Tick, and AnswerYes's timer, run on this
            // thread.
            while (Field<System.Windows.Forms.Timer>(timer).Enabled && waited.Elapsed.TotalSeconds < 30)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        // The encoder's stand-in: Debian's TFTP server on a loopback address of the test's own.
        private string Serve(string address)
        {
            string folder = Path.Combine(work, "encoder");
            Directory.CreateDirectory(folder);
            server = Process.Start(new ProcessStartInfo("/usr/sbin/in.tftpd", "-L -a " + address + ":69 -c -u root -s " + folder) { UseShellExecute = false });
            // No readiness check is made; the pause gives the server time to bind.
            Thread.Sleep(300);
            return folder;
        }

        // Presses Yes on the "Are you sure?" box once it is open, as a user would.
        private void AnswerYes()
        {
            // The timer is started before the handler runs and ticks every 100 ms until it finds
            // the Yes button.
            System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 100 };
            answer.Tick += delegate
            {
                foreach (Form open in Application.OpenForms)
                    if (open.Text == "Are you sure?")
                        foreach (Control control in open.Controls)
                            if (control is Button && control.Text.Replace("&", "") == "Yes")
                            {
                                // Disposing stops the timer before the click, and the return
                                // leaves the loop over OpenForms before the click can change that
                                // collection.
                                answer.Dispose();
                                ((Button)control).PerformClick();
                                return;
                            }
            };
            answer.Start();
        }

        private string Upload(string address, params string[] stand_ins)
        {
            Start(stand_ins);
            Address.Text = address;
            AnswerYes();
            Call("Upload_button_Click", null, EventArgs.Empty);
            // Checked as soon as the handler returns, before the transfer timer has finished.
            Assert.Equal("Uploading Rev 2.9", Status);
            WaitFor("timer_tftp");
            Assert.False(File.Exists("W32buff_.tmp"));
            return Status;
        }

        private DragEventArgs Drop(string name, string text)
        {
            File.WriteAllText(name, text);
            // DragEnter sets Effect on these arguments, which start as None with All allowed.
            IDataObject data = new DataObject(DataFormats.FileDrop, new[] { Path.Combine(work, name) });
            DragEventArgs drag = new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
            Call("Main_DragEnter", null, drag);
            return drag;
        }

        [Fact]
        public void Start_shows_the_revision_and_reads_the_built_in_image()
        {
            Start();
            Assert.EndsWith("Rev 2.9", form.Text);
            // The built-in image begins with the same header line that dropped files must carry.
            Assert.StartsWith(":020000040000FA", Field<string>("hexdata"));
        }

        [Fact]
        public void The_address_is_remembered_for_the_next_start()
        {
            // Passing false means no exception when no value is stored yet.
            Application.UserAppDataRegistry.DeleteValue("IP", false);
            Start();
            Address.Text = "127.0.0.1";
            form.Close();
            Start();
            Assert.Equal("127.0.0.1", Address.Text);
        }

        [Fact]
        public void A_long_address_turns_the_tooltip_on_and_a_short_one_off()
        {
            Start();
            Address.Text = "1234567890123456";
            Assert.True(Field<ToolTip>("toolTip1").Active);
            Address.Text = "127.0.0.1";
            Assert.False(Field<ToolTip>("toolTip1").Active);
        }

        [Fact]
        public void Ping_finds_a_host_that_answers()
        {
            Start("ping.exe");
            Address.Text = "127.0.0.1";
            Call("Ping_button_Click", null, EventArgs.Empty);
            Assert.False(Field<Button>("Upload_button").Enabled);
            WaitFor("timer_ping");
            Assert.Equal("Found", Status);
            Assert.True(Field<Button>("Upload_button").Enabled && Field<Button>("Ping_button").Enabled);
        }

        [Fact]
        public void Ping_of_a_name_that_does_not_resolve_has_no_response()
        {
            Start("ping.exe");
            Address.Text = "no-such-encoder";
            Call("Ping_button_Click", null, EventArgs.Empty);
            WaitFor("timer_ping");
            Assert.Equal("No Response", Status);
        }

        [Fact]
        public void Upload_sends_the_built_in_image()
        {
            string folder = Serve("127.0.0.71");
            Assert.Equal("Complete!", Upload("127.0.0.71", "TFTP.exe"));
            string sent = File.ReadAllText(Path.Combine(folder, "W32buff_.tmp"));
            // Carriage returns are removed from both sides because a netascii transfer may change
            // line endings.
            Assert.Equal(Field<string>("hexdata").Replace("\r", ""), sent.Replace("\r", ""));
        }

        [Fact]
        public void Upload_with_no_server_times_out()
        {
            Assert.Equal("Timed Out", Upload("127.0.0.72", "TFTP.exe"));
        }

        [Fact]
        public void Upload_falls_back_to_the_embedded_client_when_TFTP_exe_is_missing()
        {
            string folder = Serve("127.0.0.73");
            Assert.Equal("Complete!", Upload("127.0.0.73"));
            Assert.True(File.Exists(Path.Combine(folder, "W32buff_.tmp")));
        }

        [Fact]
        public void Only_a_hex_file_with_the_header_line_is_taken_and_uploaded()
        {
            string folder = Serve("127.0.0.74");
            Start("TFTP.exe");
            Address.Text = "127.0.0.74";
            // Refused despite the header line, while other.hex is refused for lacking it, and path
            // stays empty.
            Assert.Equal(DragDropEffects.None, Drop("notes.txt", ":020000040000FA\n").Effect);
            Assert.Equal(DragDropEffects.None, Drop("other.hex", ":00000001FF\n").Effect);
            Assert.Equal("", Field<string>("path"));

            DragEventArgs drop = Drop("custom.hex", ":020000040000FA\n:00000001FF\n");
            Assert.Equal(DragDropEffects.All, drop.Effect);
            AnswerYes();
            Call("Main_DragDrop", null, drop);
            Assert.Equal("Uploading Custom File", Status);
            WaitFor("timer_tftp");
            Assert.Equal("Complete!", Status);
            // The server keeps the dropped file's own name.
            Assert.Equal(":020000040000FA\n:00000001FF\n", File.ReadAllText(Path.Combine(folder, "custom.hex")).Replace("\r", ""));
        }
    }
}
