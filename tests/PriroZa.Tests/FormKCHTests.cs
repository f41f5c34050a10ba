/*
 * Tests FormKCH against a receiver described to DeviceFile under PRIROZA_USB_RECEIVER: connect,
 * disconnect, missing devices, typing readings into another window, and the prompt on close. The
 * recorded lines list each USB call in order, so they are compared with the fixed Setup and
 * Released sequences. FormKCH.MyUsbDevice is static and shared by every form, so Dispose closes
 * and clears it. Without that, one test's connection would carry into the next.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PriroZa.Tests
{
    public sealed class FormKCHTests : IDisposable
    {
        private const string Receiver = "PRIROZA_USB_RECEIVER";

        /// <summary>
        /// The exact calls a connect must make, in order, because Assert.Equal compares the
        /// sequences element by element.
        /// </summary>
        private static readonly string[] Setup =
        {
            "usb open: 0FCF:1040", "usb configuration: 1", "usb claim interface: 0", "usb reader: 81", "usb writer: 01",
            "usb write: a4 02 4d 00 54 bf 00 00",
            "usb write: a4 01 4a 00 ef 00 00",
            "usb write: a4 01 4a 00 ef 00 00",
            "usb write: a4 03 42 00 00 00 e5 00 00",
            "usb write: a4 05 51 00 47 4c 00 01 fa 00 00",
            "usb write: a4 02 45 00 42 a1 00 00",
            "usb write: a4 01 5b 00 fe 00 00",
        };

        /// <summary>
        /// A disconnect or a confirmed close must append these calls right after Setup.
        /// </summary>
        private static readonly string[] Released = { "usb release interface: 0", "usb close", "usb exit" };

        private readonly FormKCH form = new FormKCH();

        /// <summary>
        /// The question that closing asked last.
        /// </summary>
        private static string asked;

        public void Dispose()
        {
            // Tests that never connect leave the device null.
            if (FormKCH.MyUsbDevice != null)
            {
                FormKCH.MyUsbDevice.Close();
                FormKCH.MyUsbDevice = null;
            }
            form.Dispose();
        }

        [Fact]
        public void Opens()
        {
            Ui.AssertOpens(form);
        }

        [Fact]
        public void ConnectSetsUpTheReceiverThenDisconnectReleasesItAndAFurtherClickConnectsAgain()
        {
            using (DeviceFile usb = new DeviceFile(Receiver, "0FCF:1040"))
            {
                form.Show();
                Ui.Click(form, "btnConn");
                Assert.Equal(Setup, usb.Lines);
                Assert.Equal("连接成功", form.Controls["lblinfo"].Text);
                Assert.Equal("断开连接", form.Controls["btnConn"].Text);

                Ui.Click(form, "btnConn");
                Assert.Equal(Released, usb.Lines.Skip(Setup.Length));
                Assert.Equal("断开连接", form.Controls["lblinfo"].Text);
                Assert.Equal("连    接", form.Controls["btnConn"].Text);

                // A third click connecting again shows that the disconnect left no stale state
                // behind.
                Ui.Click(form, "btnConn");
                Assert.Equal("连接成功", form.Controls["lblinfo"].Text);
            }
        }

        [Fact]
        public void ConnectFindsNoReceiverWithoutItsFileOrWithOtherIds()
        {
            form.Show();
            Ui.Click(form, "btnConn");
            Assert.Equal("未发现设备。", form.Controls["lblinfo"].Text);
            // A different id must produce no USB calls at all, so nothing is recorded.
            using (DeviceFile usb = new DeviceFile(Receiver, "0FCF:1041"))
            {
                Ui.Click(form, "btnConn");
                Assert.Empty(usb.Lines);
            }
            Assert.Equal("未发现设备。", form.Controls["lblinfo"].Text);
            Assert.Equal("连    接", form.Controls["btnConn"].Text);
        }

        [Fact]
        public void ReadingsAreTypedIntoTheFocusedFieldOneSecondApart()
        {
            // The leading number of each entry is the delay in milliseconds after the previous
            // one, so 400 + 800 puts the short frame 1.2 s after +003.50. Traced: p012.35 becomes
            // " -12.35" and +003.50 becomes " 3.50". The short frame and the non-number each
            // become " 0". Focus moves one field after every typed value.
            using (new DeviceFile(
                Receiver,
                "0FCF:1040",
                "100 a4 09 4e 00 2b 30 39 39 2e 39 39",     // +099.99 during setup: not typed
                "1900 a4 09 4e 00 70 30 31 32 2e 33 35",    // p012.35
                "1300 a4 09 4e 00 2b 30 30 33 2e 35 30",    // +003.50
                "400 a4 09 4e 00 2b 30 30 39 2e 39 39",     // +009.99 within 1 s: dropped
                "800 a4 03 4e 00 70 30",                    // too short, 1.2 s after the last accepted one
                "1300 a4 09 4e 00 2b 30 78 31 2e 32 33"))   // +0x1.23 is not a number
            using (Form target = new Form())
            {
                // The fields are stacked 25 px apart in a separate window, so the typed keys must
                // reach another application's focused control.
                TextBox[] fields = Enumerable.Range(0, 5).Select(i => new TextBox { Top = 25 * i }).ToArray();
                target.Controls.AddRange(fields);
                form.Show();
                target.Show();
                target.Activate();
                // Focus has to sit in the target window before connecting, or the keys would land
                // in FormKCH.
                fields[0].Focus();
                Ui.Click(form, "btnConn");
                // The delays add up to about 5.8 s, which is within the 8 s limit.
                Assert.True(Ui.PumpUntil(() => fields[3].Text.Length > 0, 8000));
                // The extra 300 ms would reveal a stray fifth value.
                Ui.PumpUntil(() => false, 300);
                Assert.Equal(new[] { " -12.35", " 3.50", " 0", " 0", "" }, fields.Select(f => f.Text));
                Assert.Same(fields[4], target.ActiveControl);
            }
        }

        [Fact]
        public void CloseAsksOnlyWhileConnectedAndCancelKeepsTheWindow()
        {
            form.Show();
            form.Close();
            // When no receiver is connected, closing asks nothing and disposes the form at once.
            Assert.True(form.IsDisposed);

            using (DeviceFile usb = new DeviceFile(Receiver, "0FCF:1040"))
            using (FormKCH connected = new FormKCH())
            {
                connected.Show();
                Ui.Click(connected, "btnConn");
                // The answering thread must start before Close, because Close blocks inside the
                // modal dialog.
                Answer("Cancel");
                connected.Close();
                Assert.Equal("尚在连接中，确定要退出程序吗？", asked);
                Assert.False(connected.IsDisposed);
                // Cancel must leave the receiver open.
                Assert.True(FormKCH.MyUsbDevice.IsOpen);

                Answer("OK");
                connected.Close();
                Assert.True(connected.IsDisposed);
                Assert.Null(FormKCH.MyUsbDevice);
                Assert.Equal(Released, usb.Lines.Skip(Setup.Length));
            }
        }

        /// <summary>
        /// Waits on another thread for the question that closing asks, then clicks its button.
        /// </summary>
        private static void Answer(string button)
        {
            // Polls every 50 ms for the visible dialog. The dialog's controls belong to the
            // blocked UI thread, so the click goes through BeginInvoke. msgbox_text is a private
            // field read by reflection. As a background thread, it cannot keep the process alive
            // if no dialog appears.
            new Thread(() =>
            {
                Form dialog = null;
                while (dialog == null)
                {
                    Thread.Sleep(50);
                    dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "操作提示" && f.Visible);
                }
                dialog.BeginInvoke((Action)(() =>
                {
                    asked = (string)dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
                    dialog.Controls.Cast<Control>().OfType<Button>().Single(b => b.Text == button).PerformClick();
                }));
            }) { IsBackground = true }.Start();
        }
    }
}
