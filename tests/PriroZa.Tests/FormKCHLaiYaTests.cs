/*
 * Drives FormKCHLaiYa's scan button with device lists given to DeviceFile under the
 * PRIROZA_BLE_DEVICES key, then compares the lines the scan records, in order. Each test gets its
 * own form, which Dispose releases. Ui clicks buttons and pumps messages until a condition holds
 * or a time limit passes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Windows.Devices.Bluetooth;
using Xunit;

namespace PriroZa.Tests
{
    public sealed class FormKCHLaiYaTests : IDisposable
    {
        private const string Devices = "PRIROZA_BLE_DEVICES";

        private readonly FormKCHLaiYa form = new FormKCHLaiYa();

        public void Dispose()
        {
            form.Dispose();
        }

        [Fact]
        public void Opens()
        {
            Ui.AssertOpens(form);
        }

        [Fact]
        public void ScanStopsAtTheFirstCaliperAndSubscribesToItAndAFurtherClickScansAgain()
        {
            // Only the third entry carries the name 无线卡尺, so the scan must end there and never
            // report the fourth device.
            using (DeviceFile ble = new DeviceFile(Devices, "A4C138000001 -70", "A4C138000002 -60 温度计", "A4C138000003 -55 无线卡尺", "A4C138000004 -50 无线卡尺"))
            {
                // Adding a ulong to a string gives decimal digits, so the expected addresses are
                // decimal, not the hex used in the device list.
                string[] scan = { 0xA4C138000001UL + "|Completed", 0xA4C138000002UL + "|Completed", 0xA4C138000003UL + "|Completed", "停止搜索" };
                form.Show();
                Ui.Click(form, "button1");
                Assert.True(Ui.PumpUntil(() => ble.Lines.Contains("停止搜索"), 5000));
                // Pumping against a condition that is never true simply waits a full second, so
                // any line recorded late would break the equality check.
                Ui.PumpUntil(() => false, 1000);
                Assert.Equal(scan, ble.Lines);

                BluetoothLEDevice caliper = null;
                ManualResetEvent found = new ManualResetEvent(false);
                // Looks up the caliper by address so its event subscriptions can be inspected; if
                // the lookup takes longer than a second, caliper stays null.
                BluetoothLEDevice.FromBluetoothAddressAsync(0xA4C138000003UL).Completed = (lookup, status) =>
                {
                    caliper = lookup.GetResults();
                    found.Set();
                };
                found.WaitOne(1000);
                // Reads the private field behind the ConnectionStatusChanged event; a Target equal
                // to the form shows the form subscribed its own instance handler.
                FieldInfo handlers = typeof(BluetoothLEDevice).GetField("ConnectionStatusChanged", BindingFlags.NonPublic | BindingFlags.Instance);
                Assert.Same(form, ((Delegate)handlers.GetValue(caliper)).Target);

                Ui.Click(form, "button1");
                // A second click must rerun the whole scan, so the line count doubles.
                Assert.True(Ui.PumpUntil(() => ble.Lines.Length == 2 * scan.Length, 5000));
                Ui.PumpUntil(() => false, 1000);
                Assert.Equal(scan.Concat(scan), ble.Lines);
            }
        }

        [Fact]
        public void AFurtherClickStopsTheScanBeforeAndAScanWithoutCaliperStopsAfterFifteenSeconds()
        {
            // Twenty addresses with no caliper name; ToString("X") writes uppercase hex without a
            // prefix, the same format as the first test.
            ulong[] addresses = Enumerable.Range(1, 20).Select(i => 0xA4C138000000UL + (ulong)i).ToArray();
            string[] devices = addresses.Select(a => a.ToString("X") + " -70").ToArray();
            using (DeviceFile ble = new DeviceFile(Devices, devices))
            {
                form.Show();
                Ui.Click(form, "button1");
                Ui.PumpUntil(() => false, 1000);
                Stopwatch watch = Stopwatch.StartNew();
                // The stopwatch starts at the second click, so the 15 s stop is timed from the
                // restarted scan.
                Ui.Click(form, "button1");
                Assert.True(Ui.PumpUntil(() => ble.Lines.Contains("停止搜索"), 17000));
                Assert.InRange(watch.ElapsedMilliseconds, 14900, 17000);
                // The first scan printed only what it saw before the second click.
                Assert.InRange(ble.Lines.Length - devices.Length - 1, 1, 5);
                // The last 21 lines must be one complete second scan; everything before them is
                // the interrupted first scan.
                Assert.Equal(addresses.Select(a => a + "|Completed").Concat(new[] { "停止搜索" }), ble.Lines.Skip(ble.Lines.Length - devices.Length - 1));
            }
        }
    }
}
