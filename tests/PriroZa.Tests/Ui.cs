using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriroZa.Tests
{
    /// <summary>
    /// Drives the windows as a user does, on the test's own thread, which pumps their messages.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Runs the message loop, as the program does, until the condition holds or the time is
        /// up; returns the condition.
        /// </summary>
        internal static bool PumpUntil(Func<bool> condition, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            ApplicationContext loop = new ApplicationContext();
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 20 })
            {
                timer.Tick += (sender, e) =>
                {
                    if (condition() || watch.ElapsedMilliseconds >= milliseconds)
                    {
                        loop.ExitThread();
                    }
                };
                timer.Start();
                Application.Run(loop);
            }
            return condition();
        }

        internal static void Click(Form form, string button)
        {
            ((Button)form.Controls[button]).PerformClick();
            Application.DoEvents();
        }

        /// <summary>
        /// The window opens with the icon of its resources, its Load puts up the tray icon with
        /// the welcome balloon, and minimizing hides it.
        /// </summary>
        internal static void AssertOpens(Form form)
        {
            Func<Form[]> balloons = () => Application.OpenForms.Cast<Form>().Where(f => f.Text == "欢迎使用本系统").ToArray();
            Form[] before = balloons();
            form.Show();
            Assert.True(PumpUntil(() => balloons().Except(before).Any(), 3000));
            Icon icon = (Icon)new ComponentResourceManager(form.GetType()).GetObject("$this.Icon");
            Assert.Equal(Bytes(icon), Bytes(form.Icon));
            form.WindowState = FormWindowState.Minimized;
            Assert.True(PumpUntil(() => !form.Visible, 3000));
        }

        private static byte[] Bytes(Icon icon)
        {
            MemoryStream stream = new MemoryStream();
            icon.Save(stream);
            return stream.ToArray();
        }
    }

    /// <summary>
    /// A device file of the stand-ins, named by its environment variable, and what the program
    /// prints while it is in use.
    /// </summary>
    internal sealed class DeviceFile : IDisposable
    {
        private readonly string variable;

        private readonly string path = Path.GetTempFileName();

        private readonly StringWriter output = new StringWriter();

        private readonly TextWriter console = Console.Out;

        private readonly TextWriter writer;

        internal DeviceFile(string variable, params string[] lines)
        {
            this.variable = variable;
            File.WriteAllLines(path, lines);
            Environment.SetEnvironmentVariable(variable, path);
            writer = TextWriter.Synchronized(output);
            Console.SetOut(writer);
        }

        internal string[] Lines
        {
            get
            {
                lock (writer)
                {
                    return output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                }
            }
        }

        public void Dispose()
        {
            Console.SetOut(console);
            Environment.SetEnvironmentVariable(variable, null);
            File.Delete(path);
        }
    }
}
