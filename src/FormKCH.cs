/*
 * Connects to a USB device through LibUsbDotNet and sends it a fixed sequence of seven setup
 * writes. After setup, each reading the device reports is turned into keystrokes typed into
 * whatever window has focus. The connect button toggles the shared static MyUsbDevice: when it is
 * null the click opens, configures and initializes the device, otherwise it releases and closes
 * it. Incoming data arrives in OnRxEndPointData, is throttled through the static
 * LastDataEventDate, parsed as text, and passed to SetText only once issendkey has been set by a
 * complete setup. Minimizing hides the form behind a tray icon, and closing while the device is
 * open asks for confirmation first.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using PriroZa.Properties;

namespace PriroZa
{
    public class FormKCH : Form
    {

        /// <summary>
        /// 取操作器的vid、pid
        /// </summary>
        public static UsbDeviceFinder MyUsbFinder = new UsbDeviceFinder(0x0FCF, 0x1040);
        /// <summary>
        /// 取操作器的usb设备
        /// </summary>
        public static UsbDevice MyUsbDevice;

        private Timer timer1;

        /// <summary>
        ///     连接开关
        /// </summary>
        private Button btnConn;

        /// <summary>
        ///     提示
        /// </summary>
        private Label lblinfo;

        /// <summary>
        /// Set true only after the seventh setup write succeeds and set false on disconnect; while
        /// it is false, OnRxEndPointData still moves the throttle timestamp but types nothing.
        /// </summary>
        private bool issendkey = false;
         /// <summary>
        /// 写数据
        /// </summary>
               byte[] b1 = new byte[] { 0xa4, 0x02, 0x4d, 0x00, 0x54, 0xbf, 0x00, 0x00 };
               /// <summary>
               /// 写数据
               /// </summary>
               byte[] b2 = new byte[] { 0xa4, 0x01, 0x4a, 0x00, 0xef, 0x00, 0x00 };
               /// <summary>
               /// 写数据
               /// </summary>
               byte[] b3 = new byte[] { 0xa4, 0x01, 0x4a, 0x00, 0xef, 0x00, 0x00 };
               /// <summary>
               /// 写数据
               /// </summary>
               byte[] b4 = new byte[] { 0xa4, 0x03, 0x42, 0x00, 0x00, 0x00, 0xe5, 0x00, 0x00 };
               /// <summary>
               /// 写数据
               /// </summary>
               byte[] b5 = new byte[] { 0xa4, 0x05, 0x51, 0x00, 0x47, 0x4c, 0x00, 0x01, 0xfa, 0x00, 0x00 };
               /// <summary>
               /// 写数据
               /// </summary>
               byte[] b6 = new byte[] { 0xa4, 0x02, 0x45, 0x00, 0x42, 0xa1, 0x00, 0x00 };
               /// <summary>
               /// 写数据
               /// </summary>
               byte[] b7 = new byte[] { 0xa4, 0x01, 0x5b, 0x00, 0xfe, 0x00, 0x00 };
        /// <summary>
        /// Holds the result of the latest write; shown when an exception is caught.
        /// </summary>
        ErrorCode ec = ErrorCode.None;

        /// <summary>
        /// Holds timer1 and the tray icon added in Form1_Load, so both are disposed together in
        /// Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///     无线卡尺构造
        /// </summary>
        public FormKCH()
        {
            // Builds the controls and wires Load and FormClosing; the Resize handler is only
            // attached later, in Form1_Load.
            InitializeComponent();
        }

        /// <summary>
        ///     窗体初始化加载
        /// </summary>
        /// <param name="sender">参数忽略</param>
        /// <param name="e">参数忽略</param>
        /// <history>2016年1月9日 10:20 表单加载事件</history>
        private void Form1_Load(object sender, EventArgs e)
        {
            this.Resize += new System.EventHandler(this.Form1_Resize);
            NotifyIcon notify = new NotifyIcon();
            // Disposed with the form, which takes the icon out of the tray.
            this.components.Add(notify);
            //初始化一个引用
            //设置是否显示 和显示的文字
            notify.Visible = true;
            notify.Text = "我的托盘程序";
            // The welcome text is used for the balloon shown next; the text is replaced right
            // after ShowBalloonTip, so any later balloon would show the tray title instead.
            notify.BalloonTipText = "欢迎使用本系统";
            notify.Icon = Resources.logo;
            notify.ShowBalloonTip(1000);
            notify.BalloonTipText = "我的托盘程序";
            // Double-clicking the tray icon is the only way back once Form1_Resize has hidden the
            // minimized form.
            notify.MouseDoubleClick += MyNotifyIcon_MouseDoubleClick;
        }

        private void MyNotifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            this.Show();
            // After Hide the form is still in the Minimized state, so Show alone would not bring
            // it back on screen; the state is reset to Normal as well.
            this.WindowState = FormWindowState.Normal;
        }

        private void Form1_Resize(object sender, EventArgs e)
        {
            if (this.WindowState == FormWindowState.Minimized)
            {
                // Hiding takes the form off the taskbar, leaving only the tray icon.
                this.Hide();
            }
        }

        /// <summary>
        /// Written both by the 1-second throttle in OnRxEndPointData and by the 100 ms waits in
        /// btnConn_Click, so each setup wait also pushes the throttle window forward.
        /// </summary>
        public static DateTime LastDataEventDate = DateTime.Now;
        /// <summary>
        ///     读卡尺数据回调
        /// </summary>
        /// <param name="sender">参数忽略</param>
        /// <param name="e">参数忽略</param>
        /// <history>2016年1月9日 10:20 读到数据将转换为数字发送</history>
        private void OnRxEndPointData(object sender, EndpointDataEventArgs e)
        {
            
            //当该时间内，无数据采集
            var now = DateTime.Now;
            var ts = now.Subtract(LastDataEventDate);
            Console.WriteLine(ts.TotalSeconds);
            // An event less than 1 s after the last accepted one, or after the last setup wait,
            // returns without moving the timestamp, so the window counts from the last accepted
            // event: events at 0.0, 0.6 and 1.1 s are accepted, dropped and accepted.
            if (ts.TotalSeconds < 1)
            {
                return;
            }
            LastDataEventDate = now;
            if (this.issendkey)
            {
                try
                {
                    // The buffer is decoded with the system default code page and characters 4 to
                    // 10 are kept; a buffer shorter than 11 characters makes Substring throw, and
                    // the catch then types 0.
                    string val = System.Text.Encoding.Default.GetString(e.Buffer, 0, e.Count).Substring(4, 7);
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    // Text that starts with p gets a minus sign in front.
                    if (val.IndexOf("p")==0)
                    {
                        sb.Append("-");
                    }
                    // Characters 1 to 3 go through int.Parse to drop leading zeros, character 4 is
                    // skipped, and characters 5 and 6 become the decimals: p012.34 gives -12.34
                    // and 0000.50 gives 0.50. A non-digit in characters 1 to 3 throws.
                    sb.Append(int.Parse(val.Substring(1, 3)).ToString());
                    sb.Append("." + val.Substring(5, 2));
                    System.Console.WriteLine(sb.ToString());
                    SetText(sb.ToString());
                }
                catch
                {
                    // A failed parse still types a value, 0, rather than skipping the reading.
                    SetText("0");
                }
            }
        }

        /// <summary>
        /// 窗体关闭事件
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A device that is assigned but not open skips the prompt, and the form closes without
            // UsbDevice.Exit being called.
            if (MyUsbDevice != null && MyUsbDevice.IsOpen)
            {
                DialogResult dr = MessageBox.Show("尚在连接中，确定要退出程序吗？", "操作提示", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                if (dr == DialogResult.OK)
                {
                    // The interface is released only when the device exposes IUsbDevice, the same
                    // condition under which btnConn_Click claimed it.
                    var wholeUsbDevice = MyUsbDevice as IUsbDevice;
                    if (!ReferenceEquals(wholeUsbDevice, null))
                    {
                        // Release interface #0.
                        wholeUsbDevice.ReleaseInterface(0);
                    }

                    MyUsbDevice.Close();
                    MyUsbDevice = null;
                    UsbDevice.Exit();
                    e.Cancel = false;
                }
                else
                {
                    //是否取消关闭事件
                    e.Cancel = true;
                }
            }
            else
            {
                e.Cancel = false;
            }
            
        }

        /// <summary>
        ///     模拟区用来模拟键盘按键发送事件
        /// </summary>
        /// <param name="txt">预发送数字</param>
        /// <history>2016年1月9日 10:20 修改未记录</history>
        public void SetText(string txt)
        {
            // Types into the focused window a space, the value, then a Tab keystroke; for example
            // -12.34 is sent as " -12.34{TAB}". The digits, minus sign and dot produced by
            // OnRxEndPointData are not special characters for SendKeys.
            SendKeys.SendWait(" " + txt + "{TAB}");
        }
        /// <summary>
        ///     连接断开按钮
        /// </summary>
        /// <param name="sender">参数忽略</param>
        /// <param name="e">参数忽略</param>
        /// <history>2016年1月9日 10:20</history>
        private void btnConn_Click(object sender, EventArgs e)
        {
            // A non-null device means an earlier connect got at least as far as opening, even if
            // its setup writes then failed, so this branch also cleans up after a failed connect.
            if (MyUsbDevice != null)
            {
                if (MyUsbDevice.IsOpen)
                {

                    var wholeUsbDevice = MyUsbDevice as IUsbDevice;
                    if (!ReferenceEquals(wholeUsbDevice, null))
                    {
                        // Release interface #0.
                        wholeUsbDevice.ReleaseInterface(0);
                    }
                    MyUsbDevice.Close();
                }
                // Cleared even when the device was not open, so the next click starts a fresh
                // connect.
                MyUsbDevice = null;
                this.issendkey = false;
                UsbDevice.Exit();
                btnConn.Text = "连    接";
                lblinfo.Text = "断开连接";

            }
            else
            {
                try
                {
                    // Find and open the usb device.
                    MyUsbDevice = UsbDevice.OpenUsbDevice(MyUsbFinder);
                    // If the device is open and ready

                    if (MyUsbDevice == null) throw new Exception("未发现设备。");
                    // If this is a "whole" usb device (libusb-win32, linux libusb-1.0)
                    // it exposes an IUsbDevice interface. If not (WinUSB) the 
                    // 'wholeUsbDevice' variable will be null indicating this is 
                    // an interface of a device; it does not require or support 
                    // configuration and interface selection.
                    var wholeUsbDevice = MyUsbDevice as IUsbDevice;
                    if (!ReferenceEquals(wholeUsbDevice, null))
                    {
                        // This is a "whole" USB device. Before it can be used, 
                        // the desired configuration and interface must be selected.

                        // Select config #1
                        wholeUsbDevice.SetConfiguration(1);

                        // Claim interface #0.
                        wholeUsbDevice.ClaimInterface(0);
                    }
             

                    // open read endpoint 1.
                    UsbEndpointReader reader = MyUsbDevice.OpenEndpointReader((ReadEndpointID)0x81);
                    // Reading is enabled before the first write, so data can arrive during setup;
                    // issendkey, still false, keeps any of it from being typed.
                    UsbEndpointWriter writer = MyUsbDevice.OpenEndpointWriter((WriteEndpointID)0x01);
                    reader.DataReceived += new EventHandler<EndpointDataEventArgs>(OnRxEndPointData);
                    reader.DataReceivedEnabled = true;
                    int tranceferLength;

                    // The seven commands go out in this fixed order, each with a 2000 ms timeout;
                    // the first that fails stops the setup with its code in ec.
                    ec = writer.Write(b1, 2000, out tranceferLength);
                    if (ec != ErrorCode.None) throw new Exception("连接失败");
                    LastDataEventDate = DateTime.Now;
                    // Busy-waits about 100 ms on the UI thread between commands. Resetting
                    // LastDataEventDate here also restarts the 1-second throttle in
                    // OnRxEndPointData.
                    while ((DateTime.Now - LastDataEventDate).TotalMilliseconds < 100)
                    {
                    }
                    ec = writer.Write(b2, 2000, out tranceferLength);
                    if (ec != ErrorCode.None) throw new Exception("连接失败");
                    LastDataEventDate = DateTime.Now;
                    while ((DateTime.Now - LastDataEventDate).TotalMilliseconds < 100)
                    {
                    }

                    // b3 holds the same bytes as b2, so that command is sent twice in a row.
                    ec = writer.Write(b3, 2000, out tranceferLength);
                    if (ec != ErrorCode.None) throw new Exception("连接失败");
                    LastDataEventDate = DateTime.Now;
                    while ((DateTime.Now - LastDataEventDate).TotalMilliseconds < 100)
                    {
                    }
                    ec = writer.Write(b4, 2000, out tranceferLength);
                    if (ec != ErrorCode.None) throw new Exception("连接失败");
                    LastDataEventDate = DateTime.Now;
                    while ((DateTime.Now - LastDataEventDate).TotalMilliseconds < 100)
                    {
                    }
                    ec = writer.Write(b5, 2000, out tranceferLength);
                    if (ec != ErrorCode.None) throw new Exception("连接失败");
                    LastDataEventDate = DateTime.Now;
                    while ((DateTime.Now - LastDataEventDate).TotalMilliseconds < 100)
                    {
                    }
                    ec = writer.Write(b6, 2000, out tranceferLength);
                    if (ec != ErrorCode.None) throw new Exception("连接失败");
                    LastDataEventDate = DateTime.Now;
                    while ((DateTime.Now - LastDataEventDate).TotalMilliseconds < 100)
                    {
                    }
                    ec = writer.Write(b7, 2000, out tranceferLength);
                    if (ec != ErrorCode.None) throw new Exception("连接失败");
                    LastDataEventDate = DateTime.Now;
                    while ((DateTime.Now - LastDataEventDate).TotalMilliseconds < 100)
                    {
                    }
                    // Typing starts only now, and any reading that arrives within a second of the
                    // last wait is still dropped by the throttle.
                    this.issendkey = true;
                    btnConn.Text = "断开连接";
                    lblinfo.Text = "连接成功";
                }
                catch (Exception ex)
                {
                    // Shows the error code only if a write failed or had left a code other than
                    // None before the exception.
                    lblinfo.Text = (ec != ErrorCode.None ? ec + ":" : String.Empty) + ex.Message;
                }
            }
        }

        /// <summary>
        /// Disposing components disposes timer1 and removes the tray icon.
        /// </summary>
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormKCH));
            this.btnConn = new Button();
            this.timer1 = new Timer(this.components);
            this.lblinfo = new Label();
            this.SuspendLayout();
            // 
            // btnConn
            // 
            this.btnConn.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.btnConn.Location = new Point(29, 24);
            this.btnConn.Name = "btnConn";
            this.btnConn.Size = new Size(306, 23);
            this.btnConn.TabIndex = 2;
            this.btnConn.Text = "连    接";
            this.btnConn.UseVisualStyleBackColor = true;
            this.btnConn.Click += new System.EventHandler(this.btnConn_Click);
            // 
            // timer1
            // 
            this.timer1.Interval = 5000;
            // 
            // lblinfo
            // 
            this.lblinfo.AutoSize = true;
            this.lblinfo.ForeColor = Color.Red;
            this.lblinfo.Location = new Point(27, 68);
            this.lblinfo.Name = "lblinfo";
            this.lblinfo.Size = new Size(239, 12);
            this.lblinfo.TabIndex = 1;
            this.lblinfo.Text = "*设备在连接时请勿移除，可能会损坏原器件";
            // 
            // FormKCH
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(367, 110);
            this.Controls.Add(this.lblinfo);
            this.Controls.Add(this.btnConn);
            this.FormBorderStyle = FormBorderStyle.Fixed3D;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.Name = "FormKCH";
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "无线卡尺采集程序";
            this.FormClosing += new FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }


        private delegate void setRichTexBox(string s);

    }
}
