/*
 * Keeps the main form's key-lock status in step with hardware changes by listening for WMI device
 * arrival and removal events. Each event may call ReadKeyLock, which moves itself onto the form's
 * UI thread and asks KeyLock whether the key can be read. It then updates the two message boxes,
 * their colors, the log and the form's _IsReadKeyLock flag. That flag is shared by both event
 * handlers and decides whether an event triggers a read. Dispose stops and releases both watchers,
 * and the finalizer also calls it.
 */
using System;
using System.Text;
using System.Management;
using System.Windows.Forms;
using System.Drawing;

namespace Melralia.BravoVex.ICubeDev.DzKeyLockDotNet {
    public class DeviceControl {

        private ManagementEventWatcher watcherAttach;
        private ManagementEventWatcher watcherDetach;

        /// <summary>
        /// The constructor sets this before starting the watchers, so the handlers can use the form
        /// as soon as an event arrives.
        /// </summary>
        private MainForm _Form = null;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="form"></param>
        public DeviceControl(MainForm form) {
            // Main Form
            _Form = form;
            
            // For Device Attach
            watcherAttach = new ManagementEventWatcher();
            watcherAttach.EventArrived += new EventArrivedEventHandler(watcherAttach_EventArrived);
            // WMI EventType 2 is device arrival; the watcher starts delivering events once Start
            // is called on the next line.
            watcherAttach.Query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2");
            watcherAttach.Start();

            // For Device Detach
            watcherDetach = new ManagementEventWatcher();
            watcherDetach.EventArrived += new EventArrivedEventHandler(watcherDetach_EventArrived);
            // EventType 3 is device removal.
            watcherDetach.Query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3");
            watcherDetach.Start();
        }

        //////////////////////////////////////////////////////
        // Private Methods
        //////////////////////////////////////////////////////

        #region Attach - watcherAttach_EventArrived
        /// <summary>
        /// Attach - watcherAttach_EventArrived
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void watcherAttach_EventArrived(object sender, EventArrivedEventArgs e) {
            // On arrival, a read runs only while no key is recorded as read, so a second arrival
            // with a key already present does nothing.
            if (!_Form._IsReadKeyLock)
                ReadKeyLock();
        }
        #endregion

        #region Detach - watcherDetach_EventArrived
        /// <summary>
        /// Detach - watcherDetach_EventArrived
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void watcherDetach_EventArrived(object sender, EventArrivedEventArgs e) {
            // On removal, a read runs only while a key is recorded as read, so the lost key is
            // detected.
            if (_Form._IsReadKeyLock)
                ReadKeyLock();
        }
        #endregion

        #region Read KeyLock - ReadKeyLock
        /// <summary>
        /// Read KeyLock
        /// </summary>
        internal void ReadKeyLock() {
            try {
                // The device events come on the watcher's thread; the form is changed on its own.
                if (_Form.InvokeRequired) {
                    // BeginInvoke queues this same method on the UI thread and returns at once.
                    // The queued call sees InvokeRequired false and continues. Any exception from
                    // the whole method is discarded by the catch below.
                    _Form.BeginInvoke(new MethodInvoker(ReadKeyLock));
                    return;
                }

                if (!KeyLock.ReadKeyLock()) {
                    string msg = Program._ResourceManager.GetString("DeviceDisconnectMsg");
                    
                    _Form.txtKeyMsg.Text = msg;
                    _Form.txtKeyMsg.BackColor = Color.Azure;
                    _Form.txtKeyMsg.ForeColor = Color.Red;
                    
                    _Form.txtDBMsg.Text = Program._ResourceManager.GetString("KeyFailDBMsg");
                    _Form.txtDBMsg.BackColor = Color.Azure;
                    _Form.txtDBMsg.ForeColor = Color.Red;

                    Util.WriteLog(msg);

                    // Clearing the flag lets the next arrival event start a new read.
                    _Form._IsReadKeyLock = false;

                    // 키가 연결되지 않을 경우 창 보임
                    if (_Form.chkShow.Checked)
                        _Form.ShowMainForm();
                } else {
                    // Combines the key text from KeyLock.GetKeyLock with a localized suffix,
                    // giving the form "key (suffix)".
                    string msg = string.Format("{0} ({1})", KeyLock.GetKeyLock(), Program._ResourceManager.GetString("ValidMsg"));

                    _Form.txtKeyMsg.Text = msg;
                    _Form.txtKeyMsg.BackColor = Color.Black;
                    _Form.txtKeyMsg.ForeColor = Color.White;
                    
                    // The DB box is reset only while it still has the Azure failure coloring from
                    // a failed read, so any other DB message is kept.
                    if (_Form.txtDBMsg.BackColor.Equals(Color.Azure)) {
                        _Form.txtDBMsg.Text = Program._ResourceManager.GetString("AppStartMsg");
                        _Form.txtDBMsg.BackColor = Color.Black;
                        _Form.txtDBMsg.ForeColor = Color.White;
                    }

                    // Setting the flag lets a later removal event re-check the key.
                    _Form._IsReadKeyLock = true;
                }
            } catch { }
        }
        #endregion

        //////////////////////////////////////////////////////
        // Public Methods
        //////////////////////////////////////////////////////
        
        #region Disposable - Dispose
        /// <summary>
        /// Disposable
        /// </summary>
        public void Dispose() {
            try {
                // Both watchers are stopped before either is disposed, and any exception from
                // these steps is discarded.
                watcherAttach.Stop();
                watcherDetach.Stop();
                watcherAttach.Dispose();
                watcherDetach.Dispose();
            } catch { }
        }
        #endregion

        /// <summary>
        /// Destructor
        /// </summary>
        ~DeviceControl() {
            // Dispose
            Dispose();
        }
    }
}
