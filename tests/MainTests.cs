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
        private readonly string work = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string old_dir = Environment.CurrentDirectory;
        private Main form;

        public MainTests()
        {
            Directory.CreateDirectory(work);
            Environment.CurrentDirectory = work;
        }

        public void Dispose()
        {
            if (form != null) form.Close();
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
            while (Field<System.Windows.Forms.Timer>(timer).Enabled && waited.Elapsed.TotalSeconds < 30)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void Start_shows_the_revision_and_reads_the_built_in_image()
        {
            Start();
            Assert.EndsWith("Rev 2.9", form.Text);
            Assert.StartsWith(":020000040000FA", Field<string>("hexdata"));
        }

        [Fact]
        public void The_address_is_remembered_for_the_next_start()
        {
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
    }
}
