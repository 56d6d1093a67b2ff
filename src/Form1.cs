namespace LorlaNia
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;

    /*The window that launches the Dpdl processes: it hands the command and its parameters to an
     * ExecEnvironment and shows what the process writes in the log and the progress bar.
     **/
    public class Form1 : Form
    {
        //folder the program runs in; the cached gateway data is copied into its DpdlServices folders
        public static String FULL_PATH = Directory.GetCurrentDirectory();
        internal static TextBox gateway;
        internal TextBox cmd, param, log;
        internal CheckBox copy, shell;
        internal Button startB, stopB, runB;
        internal ProgressBar status;
        //the ExecEnvironment that Start made last, for Stop
        internal ExecEnvironment env;

        public Form1()
        {
            Directory.CreateDirectory(FULL_PATH + "\\DpdlServices\\SMS_Outbox");
            Directory.CreateDirectory(FULL_PATH + "\\DpdlServices\\SystemSMS");
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "Back end";
            this.ClientSize = new Size(520, 400);
            gateway = addField("Gateway", 10);
            cmd = addField("Command", 40);
            param = addField("Parameters", 70);
            copy = new CheckBox { Text = "copy cached data", Location = new Point(10, 100), AutoSize = true };
            shell = new CheckBox { Text = "in a shell", Location = new Point(160, 100), AutoSize = true };
            startB = addButton("Start", 10, (s, e) =>
            {
                if (copy.Checked) env = new ExecEnvironment(this, cmd.Text, param.Text, 1);
                else if (shell.Checked) env = new ExecEnvironment(this, cmd.Text, param.Text, true);
                else env = new ExecEnvironment(this, cmd.Text, param.Text);
                env.initThread();
            });
            stopB = addButton("Stop", 120, (s, e) => { if (env != null) env.killThread(); });
            runB = addButton("Run and wait", 230, (s, e) =>
                logMsg("exit code: " + new ExecEnvironment(this, cmd.Text, param.Text, true, 0, copy.Checked ? 1 : -1).getExitCode()));
            status = new ProgressBar { Location = new Point(10, 160), Size = new Size(500, 20) };
            log = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, ReadOnly = true, Location = new Point(10, 190), Size = new Size(500, 200) };
            this.Controls.AddRange(new Control[] { copy, shell, status, log });
        }

        private TextBox addField(String label, int y)
        {
            this.Controls.Add(new Label { Text = label, Location = new Point(10, y + 3), AutoSize = true });
            TextBox box = new TextBox { Location = new Point(100, y), Width = 410 };
            this.Controls.Add(box);
            return box;
        }

        private Button addButton(String text, int x, EventHandler click)
        {
            Button b = new Button { Text = text, Location = new Point(x, 125), Width = 100 };
            b.Click += click;
            this.Controls.Add(b);
            return b;
        }

        public static String getGATEWAY()
        {
            return gateway.Text;
        }

        //ExecEnvironment calls these from its reader thread: pass the call to the window's thread,
        //none once the window is closed
        private void onWindow(Action a)
        {
            if (!InvokeRequired) a();
            else if (!IsDisposed) Invoke(a);
        }

        public void logMsg(String msg)
        {
            onWindow(() => log.AppendText(msg + Environment.NewLine));
        }

        public void incrStatus()
        {
            onWindow(() => status.PerformStep());
        }

        public void resetStatus()
        {
            onWindow(() => status.Value = 0);
        }
    }
}
