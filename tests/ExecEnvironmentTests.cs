/*
 * Exercises Form1 and ExecEnvironment end to end: each test sets the command and parameters,
 * clicks a button, then pumps the message loop until the log or the file system shows the expected
 * result. Every test gets a fresh temporary folder as both working directory and FULL_PATH, and
 * Dispose deletes it. The commands rely on sh and /proc, so the tests assume a Unix-like system.
 */
namespace LorlaNia
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;
    using Xunit;

    //drives a real Form1 through its fields and buttons, in a temporary working folder
    public class ExecEnvironmentTests : IDisposable
    {
        private readonly String dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly Form1 form;

        public ExecEnvironmentTests()
        {
            Directory.CreateDirectory(dir);
            // Child processes inherit this directory, which is why the pid file and shell-made
            // land in dir.
            Environment.CurrentDirectory = dir;
            // FULL_PATH is static and set once when the type loads, so each test must point it at
            // its own folder before Form1 creates its DpdlServices folders.
            Form1.FULL_PATH = dir;
            form = new Form1();
            // Showing creates the window handle, so reader-thread calls go through Invoke and run
            // when wait pumps messages.
            form.Show();
        }

        public void Dispose()
        {
            // Once the form is closed and disposed, late calls from a reader thread are dropped by
            // the IsDisposed check.
            form.Close();
            Directory.Delete(dir, true);
        }

        private void press(Button b, String cmd, String param)
        {
            form.cmd.Text = cmd;
            form.param.Text = param;
            b.PerformClick();
        }

        //pumps the window's messages until done() holds, for at most 10 s
        private bool wait(Func<bool> done)
        {
            // done is checked before each pump, so a condition that already holds returns at once;
            // 500 rounds of 20 ms give the 10 s limit.
            for (int i = 0; i < 500 && !done(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        private bool waitLog(String text)
        {
            return wait(() => form.log.Text.Contains(text));
        }

        [Fact]
        public void StartLogsOutputInOrderThenNoStdout()
        {
            press(form.startB, "sh", "-c \"echo one; echo two\"");
            Assert.True(waitLog("No stdout"));
            // Each line written by the process is logged in order between the start message and
            // the end-of-stdout message; two lines give a progress count of 2.
            Assert.Equal("starting Dpdl-Engine...|one|two|No stdout|", form.log.Text.Replace(Environment.NewLine, "|"));
            Assert.Equal(2, form.env.getProgCnt());

            //more stderr than a pipe holds does not block the child
            form.log.Clear();
            press(form.startB, "sh", "-c \"yes x | head -c 200000 >&2; echo done\"");
            Assert.True(waitLog("No stdout"));

            form.log.Clear();
            press(form.startB, "no-such-command", "");
            // A command that cannot start still logs the start message first, then the error.
            Assert.True(waitLog("Error in starting Dpdl support"));
            Assert.StartsWith("starting Dpdl-Engine...", form.log.Text);
        }

        [Fact]
        public void ErrorLineLogsStderrAndStopsReading()
        {
            // After a line starting with ERROR, stderr is expected in the log and stdout reading
            // ends, so neither later output nor the end message appears.
            press(form.startB, "sh", "-c \"echo ERROR x; echo the-stderr >&2; echo after\"");
            Assert.True(waitLog("the-stderr"));
            Assert.DoesNotContain("after", form.log.Text);
            Assert.DoesNotContain("No stdout", form.log.Text);
        }

        [Fact]
        public void StartWithCopyMovesCachedFiles()
        {
            form.copy.Checked = true;
            press(form.startB, "true", "");
            // With no cached folder for the gateway, the copy step only reports that no data
            // exists.
            Assert.True(waitLog("No Online data available"));

            Form1.gateway.Text = "gw";
            // The cache is looked up under SMS_Outbox, then the gateway name, then
            // cyvidor/DpdlServices.
            String cache = dir + "/DpdlServices/SMS_Outbox/gw/cyvidor/DpdlServices/";
            Directory.CreateDirectory(cache + "SMS_Outbox");
            Directory.CreateDirectory(cache + "SystemSMS");
            foreach (String f in new[] { "SMS_Outbox/out.txt", "SMS_Outbox/wget.exe", "SystemSMS/in.ini", "SystemSMS/other.txt" })
                File.WriteAllText(cache + f, f);
            press(form.startB, "true", "");
            // The .ini leaving the cache marks that the copy step has finished.
            Assert.True(wait(() => !File.Exists(cache + "SystemSMS/in.ini")));
            // Expected: SMS_Outbox .txt files move, wget.exe is copied and kept, SystemSMS .ini
            // files move, and other SystemSMS files stay.
            Assert.Equal("SMS_Outbox/out.txt", File.ReadAllText(dir + "/DpdlServices/SMS_Outbox/out.txt"));
            Assert.False(File.Exists(cache + "SMS_Outbox/out.txt"));
            Assert.True(File.Exists(dir + "/DpdlServices/SMS_Outbox/wget.exe"));
            Assert.True(File.Exists(cache + "SMS_Outbox/wget.exe"));
            Assert.True(File.Exists(dir + "/DpdlServices/SystemSMS/in.ini"));
            Assert.False(File.Exists(cache + "SystemSMS/in.ini"));
            Assert.False(File.Exists(dir + "/DpdlServices/SystemSMS/other.txt"));
            Assert.True(File.Exists(cache + "SystemSMS/other.txt"));
        }

        [Fact]
        public void RunAndWaitLogsExitCode()
        {
            // Run and wait blocks until the process exits, so no pumping is needed.
            press(form.runB, "sh", "-c \"exit 3\"");
            Assert.Contains("exit code: 3", form.log.Text);
            press(form.runB, "no-such-command", "");
            Assert.Contains("error in executing shell" + Environment.NewLine + "exit code: -1", form.log.Text);
        }

        [Fact]
        public void StopKillsTheRunningProcess()
        {
            // exec replaces the shell with sleep under the same pid, so that pid stays alive until
            // Stop kills it.
            press(form.startB, "sh", "-c \"echo $$ > pid; echo a; exec sleep 30\"");
            Assert.True(waitLog("a" + Environment.NewLine));
            String pid = File.ReadAllText(dir + "/pid").Trim();
            form.stopB.PerformClick();
            Assert.True(wait(() => !Directory.Exists("/proc/" + pid)));
            //the reader thread is not left suspended
            Assert.True(waitLog("No stdout"));
        }

        [Fact]
        public void StartInAShellRunsTheCommand()
        {
            form.shell.Checked = true;
            press(form.startB, "touch", "shell-made");
            Assert.True(wait(() => File.Exists(dir + "/shell-made")));
            Assert.DoesNotContain("Error", form.log.Text);
        }
    }
}
