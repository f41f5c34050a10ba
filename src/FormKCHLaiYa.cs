/*
 * Runs a Bluetooth LE advertisement scan from button1 and looks for a device whose name contains
 * 卡尺; it has the same tray-icon hide and restore behaviour as the USB form. Each click replaces
 * the watcher and restarts a 15-second timer whose tick stops the scan. Every advertisement
 * received starts an asynchronous lookup of the device by its address. A matching device stops the
 * scan and gets a connection-status handler, and any other device is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Foundation;
using PriroZa.Properties;

namespace PriroZa
{
    public class FormKCHLaiYa : Form
    {
        /// <summary>
        ///     侦听线程
        /// </summary>
        private Thread listenthread;
        string recdir = null;
        /// <summary>
        /// 暂时未使用
        /// </summary>
        private Thread sendthread;

        /// <summary>
        /// Started with each scan and stopped by its own tick after 15 s, or earlier, through
        /// timer1_Tick, when a matching device is found.
        /// </summary>
        private System.Windows.Forms.Timer timer;

        /// <summary>
        /// Replaced on every button1 click; OnAdvertisementReceived compares against it to tell
        /// whether a callback belongs to the current scan.
        /// </summary>
        private BluetoothLEAdvertisementWatcher Watcher = null;

        private Button btnConn;

        private Label lblinfo;

        private Button button1;

        private TextBox textBox1;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///     同上
        /// </summary>
        public FormKCHLaiYa()
        {
            InitializeComponent();
        }

        /// <summary>
        ///     窗体初始化加载
        /// </summary>
        /// <param name="sender">参数忽略</param>
        /// <param name="e">参数忽略</param>
        /// <history>2016年1月9日 10:20 表单加载事件</history>
        private void Form1_Load(object sender, System.EventArgs e)
        {
            this.Resize += new System.EventHandler(this.Form1_Resize);
            NotifyIcon notify = new NotifyIcon();
            // Disposed with the form, which takes the icon out of the tray.
            this.components.Add(notify);
            //初始化一个引用
            //设置是否显示 和显示的文字
            notify.Visible = true;
            notify.Text = "我的托盘程序";
            // The welcome text is shown once, then replaced by the tray title for any later
            // balloon.
            notify.BalloonTipText = "欢迎使用本系统";
            notify.Icon = Resources.logo;
            notify.ShowBalloonTip(1000);
            notify.BalloonTipText = "我的托盘程序";
            // Double-clicking the tray icon brings back the form that Form1_Resize hid on
            // minimize.
            notify.MouseDoubleClick += MyNotifyIcon_MouseDoubleClick;
        }

        private void MyNotifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            this.Show();
            // Show alone would leave the window minimized, so the state is reset to Normal.
            this.WindowState = FormWindowState.Normal;
        }

        private void Form1_Resize(object sender, System.EventArgs e)
        {
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.Hide();
            }
        }

        /// <summary>
        /// 窗体关闭事件
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        /// <summary>
        ///     模拟区用来模拟键盘按键发送事件
        /// </summary>
        /// <param name="txt">预发送数字</param>
        /// <history>2016年1月9日 10:20 修改未记录</history>
        public void SetText(string txt)
        {
            // Types a space, the value and a Tab keystroke into whichever window has focus.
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
           
        }

        /// <summary>
        /// Called both by the timer and directly from OnAdvertisementReceived with null arguments,
        /// so it must not rely on sender or e.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            this.StopBleDeviceWatcher();
            Console.WriteLine("停止搜索");
            timer.Stop();
        }
        /// <summary>
        /// 停止搜索
        /// </summary>
        public void StopBleDeviceWatcher()
        {
            // Does nothing before the first scan, while Watcher is still null.
            if (this.Watcher != null)
                this.Watcher.Stop();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Each click stops the previous scan and its timer, then creates a fresh list and a
            // fresh watcher.
            this.StopBleDeviceWatcher();
            timer.Stop();
            DeviceList = new List<BluetoothLEDevice>();
            // Active mode sends scan requests, so scan-response data is received along with the
            // advertisements.
            this.Watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
             // The handler and the signal filter are set up before Start, so no advertisement
             // arrives before the handler is attached.
             Watcher.Received +=OnAdvertisementReceived;
            Watcher.SignalStrengthFilter.OutOfRangeTimeout = TimeSpan.FromMilliseconds(5000);
            Watcher.SignalStrengthFilter.SamplingInterval = TimeSpan.FromMilliseconds(2000);
            // The 15 s timer interval bounds how long each scan runs when no match is found.
            timer.Start();
            Watcher.Start();
          
        }
        List<BluetoothLEDevice> DeviceList
        {
            get;
            set;
        }

        private void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs eventArgs)
        {
            var signalStrength = eventArgs.RawSignalStrengthInDBm;
            // The result is handled in the Completed callback rather than awaited, so this handler
            // returns at once and several lookups can be in flight together.
            BluetoothLEDevice.FromBluetoothAddressAsync(eventArgs.BluetoothAddress).Completed = (asyncInfo, asyncStatus) =>
     {
         Console.WriteLine(eventArgs.BluetoothAddress.ToString()+"|"+asyncStatus.ToString());
         // Errors and cancellations only log their status; a null result, where no device object
         // was obtained, is skipped.
         if (asyncStatus == AsyncStatus.Completed)
         {
             if (asyncInfo.GetResults() == null)
                 return;
             var currentDevice = asyncInfo.GetResults();
             // This is a substring match, so any name containing 卡尺 anywhere counts.
             if (currentDevice.Name.IndexOf("卡尺") > -1)
             {
                 // Stops scanning at the first matching name, unless a newer scan has replaced
                 // this watcher; lookups already in flight can still match and subscribe again.
                 if (watcher == this.Watcher)
                     timer1_Tick(null, null);
                 // The matching device is not disposed; its status handler stays subscribed.
                 currentDevice.ConnectionStatusChanged += new TypedEventHandler<BluetoothLEDevice, object>(this.CurrentDevice_ConnectionStatusChanged1);
             }
             else
             {
                 // Non-matching devices are disposed at once, releasing the object the lookup
                 // created.
                 currentDevice.Dispose();
             }
          
         }
     };


        }
        /// <summary>
        /// 连接状态变化
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void CurrentDevice_ConnectionStatusChanged1(
   BluetoothLEDevice sender, object args)
        {
         
            if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
            }
            else
            {
            }
        }

        /// <summary>
        /// Disposing components removes the tray icon and disposes the scan timer.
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormKCHLaiYa));
            this.btnConn = new Button();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.lblinfo = new Label();
            this.button1 = new Button();
            this.textBox1 = new TextBox();
            this.SuspendLayout();
            // 
            // btnConn
            // 
            this.btnConn.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.btnConn.Location = new Point(29, 24);
            this.btnConn.Name = "btnConn";
            this.btnConn.Size = new Size(484, 23);
            this.btnConn.TabIndex = 2;
            this.btnConn.Text = "连    接";
            this.btnConn.UseVisualStyleBackColor = true;
            this.btnConn.Click += new System.EventHandler(this.btnConn_Click);
            // 
            // timer
            // 
            this.timer.Interval = 15000;
            this.timer.Tick += new System.EventHandler(this.timer1_Tick);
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
            // button1
            // 
            this.button1.Location = new Point(41, 131);
            this.button1.Name = "button1";
            this.button1.Size = new Size(75, 23);
            this.button1.TabIndex = 3;
            this.button1.Text = "button1";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // textBox1
            // 
            this.textBox1.Location = new Point(223, 131);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new Size(290, 125);
            this.textBox1.TabIndex = 4;
            // 
            // FormKCHLaiYa
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(545, 268);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.lblinfo);
            this.Controls.Add(this.btnConn);
            this.FormBorderStyle = FormBorderStyle.Fixed3D;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.Name = "FormKCHLaiYa";
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "示例检测中间件 -无线卡尺 v 1.0.2";
            this.FormClosing += new FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private delegate void setRichTexBox(string s);
        public static DateTime LastDataEventDate = DateTime.Now;

    }
}
