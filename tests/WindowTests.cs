extern alias window;
extern alias keycheck;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using KeyCheck = keycheck::Melralia.BravoVex.ICubeDev.DzKeyLockDotNet;
using Window = window::Melralia.BravoVex.ICubeDev.DzKeyLockDotNet;

namespace Tests
{
    /// <summary>
    /// The window, open as a user opens it; the key lock stand-in has no key attached.
    /// </summary>
    public sealed class WindowFixture : IDisposable
    {
        /// <summary>
        /// Created and shown on the UI thread, since WinForms controls belong to the thread that
        /// made them.
        /// </summary>
        public readonly Window.MainForm Form = Ui.Run(() =>
        {
            Window.MainForm form = new Window.MainForm();
            form.Show();
            return form;
        });

        /// <summary>
        /// The texts and colours right after opening: txtKeyMsg, its colours, txtDBMsg.
        /// </summary>
        public readonly object[] Opened;

        public WindowFixture()
        {
            // Read once, before any test runs. All tests share this window and change its texts,
            // so later reads would not show the opened state.
            Opened = Ui.Run(() => new object[] { Form.txtKeyMsg.Text, Form.txtKeyMsg.ForeColor, Form.txtKeyMsg.BackColor, Form.txtDBMsg.Text, Form._IsReadKeyLock });
        }

        public void Dispose()
        {
            Ui.Run(() => Form.Close());
            // the closed window's pipe listener takes one more message, then ends and lets the
            // pipe go
            KeyCheck.Util.SendMessage(string.Empty);
            // Gives the listener time to end before the next fixture opens the pipe.
            System.Threading.Thread.Sleep(1000);
        }
    }

    public class WindowTests : IClassFixture<WindowFixture>
    {
        private readonly Window.MainForm _Form;
        private readonly object[] _Opened;

        public WindowTests(WindowFixture fixture)
        {
            _Form = fixture.Form;
            _Opened = fixture.Opened;
        }

        /// <summary>
        /// Expected texts come from the window's own resources, so the asserts hold in any
        /// language.
        /// </summary>
        private static string Text(string name)
        {
            return Window.Program._ResourceManager.GetString(name);
        }

        [Fact]
        public void OpeningShowsTheKeyIsGoneAndNothingGoesToTheDatabase()
        {
            Assert.Equal(new object[] { Text("DeviceDisconnectMsg"), Color.Red, Color.Azure, Text("KeyFailDBMsg"), false }, _Opened);
        }

        [Fact]
        public void ADeviceAttachedReadsTheKeyAgainAndBringsTheWindowUp()
        {
            // A unique name, so leftovers from another run do not count as this attach.
            string node = "/dev/dzkeytest" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Ui.Run(() =>
            {
                // Hidden with an empty key text, so only the attach handling can make it visible
                // and set the text again.
                _Form.Hide();
                _Form.chkShow.Checked = true;
                _Form.txtKeyMsg.Text = string.Empty;
            });
            // as under a debugger: a control changed off its own thread throws
            System.Windows.Forms.Control.CheckForIllegalCrossThreadCalls = true;
            try
            {
                string logged = Bin.LogOf(() =>
                {
                    File.WriteAllText(node, string.Empty);
                    Assert.True(Ui.WaitFor(() => _Form.Visible && _Form.txtKeyMsg.Text == Text("DeviceDisconnectMsg")));
                });
                Assert.Contains(Text("DeviceDisconnectMsg"), logged);

                // removal reads the key only while one is recorded
                Ui.Run(() => { _Form._IsReadKeyLock = true; _Form.txtKeyMsg.Text = string.Empty; });
                File.Delete(node);
                // The recorded key is cleared and the disconnect text shown again.
                Assert.True(Ui.WaitFor(() => !_Form._IsReadKeyLock && _Form.txtKeyMsg.Text == Text("DeviceDisconnectMsg")));
            }
            finally
            {
                // This setting is static and process-wide, so it must be reset for the other
                // tests.
                System.Windows.Forms.Control.CheckForIllegalCrossThreadCalls = false;
                File.Delete(node);
                Ui.Run(() => _Form.chkShow.Checked = false);
            }
        }

        [Fact]
        public void TheWindowShowsWhatTheKeyCheckReports()
        {
            // Runs the key check with no key attached; its report reaches the open window, which
            // shows it in txtDBMsg.
            Bin.RunKeyCheck(string.Empty);

            Assert.True(Ui.WaitFor(() => _Form.txtDBMsg.Text.Contains("[RESULT] FAIL")));
            Ui.Run(() => Assert.Contains("[KEY] DKZ_IsConnected (", _Form.txtDBMsg.Text));
        }

        private static T Control<T>(Form dlg, string name)
        {
            return Bin.Field<T>(dlg, name);
        }

        private static Window.DlgSetup OpenSetup(Window.MainForm form)
        {
            // Posted, not run: the dialog opens modally, so the click returns only after the
            // dialog closes.
            Ui.Post(() => Bin.Field<Button>(form, "btnSetup").PerformClick());
            Window.DlgSetup dlg = Ui.OpenForm<Window.DlgSetup>();
            Assert.NotNull(dlg);
            Assert.True(Ui.WaitFor(() => dlg.Modal && dlg.Visible));
            return dlg;
        }

        private static void Fill(Window.DlgSetup dlg, string password)
        {
            Ui.Run(() =>
            {
                // Provider goes first, because choosing it fills the database name and ID with
                // that provider's defaults.
                Control<ComboBox>(dlg, "cmbProvider").SelectedItem = "MariaDB";
                Control<TextBox>(dlg, "txtServer").Text = "127.0.0.1";
                Control<TextBox>(dlg, "txtPort").Text = "3306";
                Control<TextBox>(dlg, "txtPass").Text = password;
            });
        }

        [Fact]
        public void TheSetupDialogLaysOutItsFieldsAndFillsTheProvidersDefaults()
        {
            Window.DlgSetup dlg = OpenSetup(_Form);
            try
            {
                Ui.Run(() =>
                {
                    Assert.False(string.IsNullOrEmpty(dlg.Text));
                    foreach (string label in new[] { "label1", "label2", "label5", "label6", "label7", "label8" })
                        Assert.False(string.IsNullOrEmpty(Control<Label>(dlg, label).Text));
                    Assert.Equal(new Point(110, 115), Control<TextBox>(dlg, "txtDBName").Location);
                    Assert.True(dlg.ClientRectangle.Contains(Control<Button>(dlg, "btnCancel").Bounds));

                    ComboBox provider = Control<ComboBox>(dlg, "cmbProvider");
                    provider.SelectedItem = "MariaDB";
                    Assert.Equal("dzmaria", Control<TextBox>(dlg, "txtDBName").Text);
                    Assert.Equal("dzmaria", Control<TextBox>(dlg, "txtID").Text);
                    provider.SelectedItem = "MSSQL";
                    Assert.Equal("dzicube", Control<TextBox>(dlg, "txtID").Text);

                    KeyPressEventArgs letter = new KeyPressEventArgs('a'), digit = new KeyPressEventArgs('7');
                    // Handlers are called directly with no sender. A handled letter means it is
                    // rejected; a digit passes.
                    Bin.Call(dlg, "txtPort_KeyPress", null, letter);
                    Bin.Call(dlg, "txtPort_KeyPress", null, digit);
                    Assert.True(letter.Handled);
                    Assert.False(digit.Handled);
                });
            }
            finally
            {
                Ui.Run(() => dlg.Close());
            }
        }

        [Fact]
        public void TheSetupTestReportsTheConnection()
        {
            Window.DlgSetup dlg = OpenSetup(_Form);
            try
            {
                Button test = Control<Button>(dlg, "btnTest");
                Fill(dlg, Database.Password);
                Assert.Equal(Text("DBSuccessMsg"), Ui.MessageBoxText(() => test.PerformClick()));

                Fill(dlg, "wrong");
                // A failed connection message starts with the provider's short name.
                Assert.Equal("Maria " + Text("FailConnectMsg"), Ui.MessageBoxText(() => test.PerformClick()));

                Ui.Run(() => Control<TextBox>(dlg, "txtPort").Text = string.Empty);
                // An empty port is refused with a prompt before any connection is tried.
                Assert.Equal(Text("DBInfoEnterMsg"), Ui.MessageBoxText(() => test.PerformClick()));
            }
            finally
            {
                Ui.Run(() => dlg.Close());
            }
        }

        [Fact]
        public void TheSetupSavesOnlyAfterAGoodTestAndLoadsItBack()
        {
            // Start with no saved settings, so the failed save can be shown to write nothing.
            // Passing false means no error if the key is absent.
            Registry.LocalMachine.DeleteSubKeyTree(Bin.Config, false);
            try
            {
                Window.DlgSetup dlg = OpenSetup(_Form);
                Fill(dlg, "wrong");
                Ui.MessageBoxText(() => Control<Button>(dlg, "btnSave").PerformClick());
                Assert.Null(Registry.LocalMachine.OpenSubKey(Bin.Config));

                Fill(dlg, Database.Password);
                // Posted, because a good save closes the dialog from inside the click.
                Ui.Post(() => Control<Button>(dlg, "btnSave").PerformClick());
                Assert.True(Ui.WaitFor(() => !dlg.Visible));
                Assert.Equal(DialogResult.OK, Ui.Run(() => dlg.DialogResult));

                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(Bin.Config))
                {
                    Assert.Equal(1, rk.GetValue("server_type"));
                    Assert.Equal("127.0.0.1,3306", rk.GetValue("server"));
                    Assert.Equal("dzmaria", rk.GetValue("catalog"));
                    Assert.Equal("dzmaria", rk.GetValue("userID"));
                    // The password is not stored as typed, yet reopening the dialog shows it as
                    // typed.
                    Assert.NotEqual(Database.Password, rk.GetValue("password"));
                }

                dlg = OpenSetup(_Form);
                Ui.Run(() =>
                {
                    Assert.Equal("MariaDB", Control<ComboBox>(dlg, "cmbProvider").SelectedItem);
                    Assert.Equal("127.0.0.1", Control<TextBox>(dlg, "txtServer").Text);
                    Assert.Equal("3306", Control<TextBox>(dlg, "txtPort").Text);
                    Assert.Equal(Database.Password, Control<TextBox>(dlg, "txtPass").Text);
                    dlg.Close();
                });
            }
            finally
            {
                // Removes the saved settings even when an assert fails.
                Registry.LocalMachine.DeleteSubKeyTree(Bin.Config, false);
            }
        }
    }
}
