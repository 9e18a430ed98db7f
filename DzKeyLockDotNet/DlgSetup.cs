/*
 * Collects database connection settings (provider, server, port, catalog, user ID and password),
 * checks them with a test connection and stores them under a LocalMachine registry key. On load
 * the provider list is filled with the MSSQL and MariaDB names, and then LoadConfig copies any
 * stored values back into the fields, decrypting the password through CryptoDateTime. Save runs
 * ConnectionTest before SaveConfig, so settings that fail to connect are not written, and the
 * dialog closes with OK only when both steps succeed. Server and port are stored together as one
 * "server,port" string and are split apart again on load.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using System.Data;
using System.Data.SqlClient;

namespace Melralia.BravoVex.ICubeDev.DzKeyLockDotNet
{
    public class DlgSetup : Form
    {
        private GroupBox grpTarget;
        private Label label1;
        private ComboBox cmbProvider;
        private Label label5;
        private Label label6;
        private Label label7;
        private Label label8;
        private TextBox txtPass;
        private TextBox txtID;
        private TextBox txtDBName;
        private TextBox txtServer;
        private Button btnSave;
        private Button btnCancel;
        private Label label2;
        private TextBox txtPort;
        private Button btnTest;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Registry path under HKEY_LOCAL_MACHINE that LoadConfig reads and SaveConfig writes.
        /// Writing there usually needs administrative rights, and a refusal appears as the message
        /// box in SaveConfig.
        /// </summary>
        private readonly string _RegkeyString = @"Software\MelraliaDASS\DzKeyLockProduct\NEOI3_NET";
        /// <summary>
        /// Passed to CryptoDateTime both when encrypting and when decrypting the password, so both
        /// calls must use the same value for a saved password to load back.
        /// </summary>
        private readonly string _PRODUCT_CODE = @"NEO I3";
        /// <summary>
        /// Capacity given to the StringBuilder buffers that the password encrypt and decrypt calls
        /// fill.
        /// </summary>
        private readonly int _ENCRYPT_MAX_LENGTH = 255;

        public DlgSetup()
        {
            InitializeComponent();
            // Load fills the provider list before LoadConfig runs. Selecting a stored provider
            // needs those items to exist, because a SelectedItem that is not in the list leaves
            // nothing selected.
            Load += DlgSetup_Load;
            cmbProvider.SelectedValueChanged += cmbProvider_SelectedValueChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DlgSetup));
            grpTarget = new GroupBox();
            label2 = new Label();
            txtPort = new TextBox();
            label1 = new Label();
            cmbProvider = new ComboBox();
            label5 = new Label();
            label6 = new Label();
            label7 = new Label();
            label8 = new Label();
            txtPass = new TextBox();
            txtID = new TextBox();
            txtDBName = new TextBox();
            txtServer = new TextBox();
            btnSave = new Button();
            btnCancel = new Button();
            btnTest = new Button();
            grpTarget.SuspendLayout();
            SuspendLayout();
            // 
            // grpTarget
            // 
            grpTarget.Controls.Add(label2);
            grpTarget.Controls.Add(txtPort);
            grpTarget.Controls.Add(label1);
            grpTarget.Controls.Add(cmbProvider);
            grpTarget.Controls.Add(label5);
            grpTarget.Controls.Add(label6);
            grpTarget.Controls.Add(label7);
            grpTarget.Controls.Add(label8);
            grpTarget.Controls.Add(txtPass);
            grpTarget.Controls.Add(txtID);
            grpTarget.Controls.Add(txtDBName);
            grpTarget.Controls.Add(txtServer);
            resources.ApplyResources(grpTarget, "grpTarget");
            grpTarget.Name = "grpTarget";
            grpTarget.TabStop = false;
            // 
            // label2
            // 
            resources.ApplyResources(label2, "label2");
            label2.Name = "label2";
            // 
            // txtPort
            // 
            txtPort.BackColor = Color.LemonChiffon;
            resources.ApplyResources(txtPort, "txtPort");
            txtPort.Name = "txtPort";
            txtPort.KeyPress += new KeyPressEventHandler(txtPort_KeyPress);
            // 
            // label1
            // 
            resources.ApplyResources(label1, "label1");
            label1.Name = "label1";
            // 
            // cmbProvider
            // 
            cmbProvider.BackColor = Color.LemonChiffon;
            cmbProvider.FormattingEnabled = true;
            resources.ApplyResources(cmbProvider, "cmbProvider");
            cmbProvider.Name = "cmbProvider";
            // 
            // label5
            // 
            resources.ApplyResources(label5, "label5");
            label5.Name = "label5";
            // 
            // label6
            // 
            resources.ApplyResources(label6, "label6");
            label6.Name = "label6";
            // 
            // label7
            // 
            resources.ApplyResources(label7, "label7");
            label7.Name = "label7";
            // 
            // label8
            // 
            resources.ApplyResources(label8, "label8");
            label8.Name = "label8";
            // 
            // txtPass
            // 
            txtPass.BackColor = Color.LemonChiffon;
            resources.ApplyResources(txtPass, "txtPass");
            txtPass.Name = "txtPass";
            txtPass.UseSystemPasswordChar = true;
            // 
            // txtID
            // 
            txtID.BackColor = Color.LemonChiffon;
            resources.ApplyResources(txtID, "txtID");
            txtID.Name = "txtID";
            // 
            // txtDBName
            // 
            txtDBName.BackColor = Color.LemonChiffon;
            resources.ApplyResources(txtDBName, "txtDBName");
            txtDBName.Name = "txtDBName";
            // 
            // txtServer
            // 
            txtServer.BackColor = Color.LemonChiffon;
            resources.ApplyResources(txtServer, "txtServer");
            txtServer.Name = "txtServer";
            // 
            // btnSave
            // 
            resources.ApplyResources(btnSave, "btnSave");
            btnSave.Name = "btnSave";
            btnSave.UseVisualStyleBackColor = true;
            btnSave.Click += new EventHandler(btnSave_Click);
            // 
            // btnCancel
            // 
            resources.ApplyResources(btnCancel, "btnCancel");
            btnCancel.Name = "btnCancel";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += new EventHandler(btnCancel_Click);
            // 
            // btnTest
            // 
            resources.ApplyResources(btnTest, "btnTest");
            btnTest.Name = "btnTest";
            btnTest.UseVisualStyleBackColor = true;
            btnTest.Click += new EventHandler(btnTest_Click);
            // 
            // DlgSetup
            // 
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(btnTest);
            Controls.Add(btnCancel);
            Controls.Add(btnSave);
            Controls.Add(grpTarget);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "DlgSetup";
            grpTarget.ResumeLayout(false);
            grpTarget.PerformLayout();
            ResumeLayout(false);
        }

        /// <summary>
        /// Item text is the enum name. Every later provider comparison is done on this string
        /// rather than on the enum value.
        /// </summary>
        private void DlgSetup_Load(object sender, EventArgs e)
        {
            cmbProvider.Items.Add(DBConnection.Provider.MSSQL.ToString());
            cmbProvider.Items.Add(DBConnection.Provider.MariaDB.ToString());

            LoadConfig();
        }

        private void btnTest_Click(object sender, EventArgs e)
        {
            // ConnectionTest shows the missing-fields message itself, so only a success is
            // reported here.
            if (ConnectionTest())
                MessageBox.Show(Program._ResourceManager.GetString("DBSuccessMsg"), Program._ResourceManager.GetString("ConfirmMsg"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            // The connection is checked before anything is written, so unreachable settings never
            // reach the registry and the dialog stays open.
            if (!ConnectionTest())
                return;

            if (!SaveConfig())
                return;

            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void txtPort_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Only digits and Backspace are accepted as typed keys. Text pasted into the box does
            // not pass through this handler.
            if (!char.IsDigit(e.KeyChar) && e.KeyChar != Convert.ToChar(Keys.Back))
            {
                e.Handled = true;
            }
        }

        private void cmbProvider_SelectedValueChanged(object sender, EventArgs e)
        {
            // Picking a provider overwrites the catalog and user ID fields with that provider's
            // default pair, discarding whatever the user had typed there.
            if (cmbProvider.SelectedItem.ToString().Equals(DBConnection.Provider.MariaDB.ToString()))
            {
                txtDBName.Text = "dzmaria";
                txtID.Text = "dzmaria";
            }
            else
            {
                txtDBName.Text = "dzicube";
                txtID.Text = "dzicube";
            }
        }

        #region [Registry] 설정값 확인 및 등록

        private void LoadConfig()
        {
            try
            {
                // If the key does not exist, OpenSubKey returns null and the fields keep their
                // designer defaults.
                Microsoft.Win32.RegistryKey basekey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(_RegkeyString, true);
                if (basekey == null)
                    return;

                // Order matters. server_type comes first, and selecting the provider fires
                // cmbProvider_SelectedValueChanged, which writes default catalog and user ID
                // values. The catalog and userID entries read afterward then replace those
                // defaults with the stored values.
                string[] keys = { "server_type", "server", "catalog", "userID", "password", "key_lock" };
                foreach (string key in keys)
                {
                    object value = basekey.GetValue(key);
                    if (value == null)
                        continue;

                    switch (key)
                    {
                        case "server_type":
                            // The value is cast to int, so a stored value of another type throws
                            // and the catch skips all the remaining keys. Any number other than
                            // the MariaDB value selects MSSQL.
                            cmbProvider.SelectedItem = ((int)value).Equals((int)DBConnection.Provider.MariaDB) ? DBConnection.Provider.MariaDB.ToString() : DBConnection.Provider.MSSQL.ToString();
                            break;
                        case "server":
                            string server = (string)value;
                            string port = string.Empty;
                            // For example, "host,5000" gives server "host" and port "5000". A
                            // string with more than one comma is shown whole in the server box
                            // with an empty port.
                            if (server.Contains(","))
                            {
                                string[] split = server.Split(',');
                                if (split.Length == 2)
                                {
                                    server = split[0].Trim();
                                    port = split[1].Trim();
                                }
                            }

                            txtServer.Text = server;
                            txtPort.Text = port;
                            break;
                        case "catalog":
                            txtDBName.Text = (string)value;
                            break;
                        case "userID":
                            txtID.Text = (string)value;
                            break;
                        case "password":
                            StringBuilder _sb = new StringBuilder(_ENCRYPT_MAX_LENGTH);
                            // The decrypted text is written into _sb, whose capacity is
                            // _ENCRYPT_MAX_LENGTH.
                            CryptoDateTime.DecryptPassword((string)value, _PRODUCT_CODE, _sb);
                            txtPass.Text = _sb.ToString();
                            break;
                    }
                }
                basekey.Close();
            }
            catch (Exception err)
            {
                // Failures are only traced, so the dialog opens with whatever fields were filled
                // before the exception.
                Trace.WriteLine(err.Message);
            }
        }

        private bool SaveConfig()
        {
            try
            {
                Microsoft.Win32.RegistryKey basekey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(_RegkeyString, true);
                if (basekey == null)
                {
                    // Each level of the path is created in turn, and then the full path is
                    // reopened with write access, because the chained call's result is not kept.
                    Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software").CreateSubKey("MelraliaDASS").CreateSubKey("DzKeyLockProduct").CreateSubKey("NEOI3_NET");
                    basekey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(_RegkeyString, true);
                }

                string[] keys = { "server_type", "server", "catalog", "userID", "password" };
                foreach (string key in keys)
                {
                    object value = basekey.GetValue(key);
                    if (value == null)
                        basekey.CreateSubKey(key);

                    switch (key)
                    {
                        case "server_type":
                            // The provider is stored as the integer enum value, which matches the
                            // (int) cast in LoadConfig.
                            basekey.SetValue(key, cmbProvider.SelectedItem.ToString().Equals(DBConnection.Provider.MariaDB.ToString()) ? (int)DBConnection.Provider.MariaDB : (int)DBConnection.Provider.MSSQL);
                            break;
                        case "server":
                            string server = txtServer.Text;
                            string port = txtPort.Text;
                            // Same rule as ConnectionTest. Server "host" with port "5000" is
                            // stored as "host,5000". If the server text already contains a comma,
                            // the port box is ignored.
                            if (!server.Contains(","))
                                server = string.Format("{0},{1}", server, port);
                            basekey.SetValue(key, server);
                            break;
                        case "catalog":
                            basekey.SetValue(key, txtDBName.Text);
                            break;
                        case "userID":
                            basekey.SetValue(key, txtID.Text);
                            break;
                        case "password":
                            StringBuilder _sb = new StringBuilder(_ENCRYPT_MAX_LENGTH);
                            CryptoDateTime.EncryptPassword(txtPass.Text, _PRODUCT_CODE, _sb);
                            basekey.SetValue(key, _sb.ToString());
                            break;
                    }
                }
                basekey.Close();
                return true;
            }
            catch (Exception err)
            {
                // Any exception, such as lacking registry permission, is shown to the user.
                // Returning false keeps the dialog open.
                MessageBox.Show(err.Message);
                return false;
            }
        }

        #endregion [Registry] 설정값 확인 및 등록

        /// <summary>
        /// DB (접속) 테스트
        /// </summary>
        private bool ConnectionTest()
        {
            // All five text fields and a provider selection are required. The port must be
            // non-empty even when the server text already carries a port after a comma.
            if (string.IsNullOrEmpty(txtServer.Text) || string.IsNullOrEmpty(txtPort.Text) || string.IsNullOrEmpty(txtDBName.Text) || string.IsNullOrEmpty(txtID.Text) || string.IsNullOrEmpty(txtPass.Text) || cmbProvider.SelectedItem == null || string.IsNullOrEmpty(cmbProvider.SelectedItem.ToString()))
            {
                MessageBox.Show(Program._ResourceManager.GetString("DBInfoEnterMsg"), Program._ResourceManager.GetString("ConfirmMsg"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            else
            {
                string server = txtServer.Text;
                // Builds the same "server,port" string that SaveConfig stores, so the test
                // connects to exactly what will be saved.
                if (!server.Contains(","))
                    server = string.Format("{0},{1}", server, txtPort.Text);

                DBConnection.Provider type = cmbProvider.SelectedItem.ToString().Equals(DBConnection.Provider.MariaDB.ToString()) ? DBConnection.Provider.MariaDB : DBConnection.Provider.MSSQL;
                DBConnection conn = new DBConnection(type, server, txtDBName.Text, txtID.Text, txtPass.Text);
                if (!conn.ConnectionTest())
                    return false;

                return true;
            }
        }
    }
}
