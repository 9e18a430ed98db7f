using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Melralia.BravoVex.ICubeDev.DzKeyLockDotNet
{
    /// <summary>
    /// Shows the key state, and in txtDBMsg each report that the key check sends over the
    /// "DzkeyLockDotNet" pipe.
    /// </summary>
    public class MainForm : Form
    {
        internal TextBox txtKeyMsg;
        internal TextBox txtDBMsg;
        internal CheckBox chkShow;
        private Button btnSetup;

        /// <summary>
        /// Set by DeviceControl while a valid key is recorded.
        /// </summary>
        internal bool _IsReadKeyLock = false;
        private DeviceControl _DeviceControl = null;

        public MainForm()
        {
            InitializeComponent();
            Load += MainForm_Load;
            FormClosed += MainForm_FormClosed;
        }

        private void InitializeComponent()
        {
            txtKeyMsg = new TextBox();
            txtDBMsg = new TextBox();
            chkShow = new CheckBox();
            btnSetup = new Button();
            SuspendLayout();
            // 
            // txtKeyMsg
            // 
            txtKeyMsg.BackColor = Color.Black;
            txtKeyMsg.ForeColor = Color.White;
            txtKeyMsg.Location = new Point(12, 12);
            txtKeyMsg.Name = "txtKeyMsg";
            txtKeyMsg.ReadOnly = true;
            txtKeyMsg.Size = new Size(400, 21);
            txtKeyMsg.TabIndex = 0;
            // 
            // txtDBMsg
            // 
            txtDBMsg.BackColor = Color.Black;
            txtDBMsg.ForeColor = Color.White;
            txtDBMsg.Location = new Point(12, 39);
            txtDBMsg.Multiline = true;
            txtDBMsg.Name = "txtDBMsg";
            txtDBMsg.ReadOnly = true;
            txtDBMsg.ScrollBars = ScrollBars.Vertical;
            txtDBMsg.Size = new Size(400, 150);
            txtDBMsg.TabIndex = 1;
            // 
            // chkShow
            // 
            chkShow.Location = new Point(12, 199);
            chkShow.Name = "chkShow";
            chkShow.Size = new Size(280, 21);
            chkShow.TabIndex = 2;
            chkShow.Text = "키가 연결되지 않으면 창 보이기";
            // 
            // btnSetup
            // 
            btnSetup.Location = new Point(312, 197);
            btnSetup.Name = "btnSetup";
            btnSetup.Size = new Size(100, 25);
            btnSetup.TabIndex = 3;
            btnSetup.Text = "DB 설정";
            btnSetup.Click += new EventHandler(btnSetup_Click);
            // 
            // MainForm
            // 
            ClientSize = new Size(424, 232);
            Controls.Add(txtKeyMsg);
            Controls.Add(txtDBMsg);
            Controls.Add(chkShow);
            Controls.Add(btnSetup);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Name = "MainForm";
            Text = "DzKeyLockDotNet";
            ResumeLayout(false);
            PerformLayout();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            txtDBMsg.Text = Program._ResourceManager.GetString("AppStartMsg");

            _DeviceControl = new DeviceControl(this);
            // This runs on the UI thread, so the first read happens at once instead of waiting for
            // a device event.
            _DeviceControl.ReadKeyLock();

            Thread listener = new Thread(ListenReport);
            // A background thread does not keep the process alive once the form closes and
            // Application.Run returns.
            listener.IsBackground = true;
            listener.Start();
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_DeviceControl != null)
                _DeviceControl.Dispose();
        }

        private void btnSetup_Click(object sender, EventArgs e)
        {
            using (DlgSetup dlg = new DlgSetup())
            {
                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Brings the window up; DeviceControl calls it when the key is gone.
        /// </summary>
        public void ShowMainForm()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(ShowMainForm));
                return;
            }

            Show();
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Waits for the key check, one connection at a time, and shows what it reports. A client
        /// that leaves before its message is skipped.
        /// </summary>
        private void ListenReport()
        {
            try
            {
                while (true)
                {
                    // A fresh pipe instance is made for each client and disposed before the next
                    // one, so clients are served strictly one after another.
                    using (NamedPipe server = NamedPipe.CreateServer("DzkeyLockDotNet", PipeDirection.PIPE_ACCESS_DUPLEX))
                    {
                        server.WaitForConnection();

                        string message;
                        try
                        {
                            message = server.ReadString();
                        }
                        catch (IOException)
                        {
                            continue;
                        }

                        // Each report replaces the previous text instead of being appended to it.
                        BeginInvoke(new MethodInvoker(delegate { txtDBMsg.Text = message; }));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other exception, including one from BeginInvoke after the form is gone, ends
                // listening for the rest of the run.
                Util.WriteLog(ex, "[PIPE] DzkeyLockDotNet");
            }
        }
    }
}
