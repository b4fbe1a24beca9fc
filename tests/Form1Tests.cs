using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Sendkeys.Tests
{
    // The program's jobs, on the X display in DISPLAY with no window manager
    // (Mono's SendKeys then types into the form's own list), with stubs/libuser32.so beside the program.
    public class Form1Tests
    {
        private const int VK_INSERT = 0x2D;

        [DllImport("user32")]
        private static extern int RegisterHotKey(int hwnd, int id, int fsModifiers, int vk);

        [DllImport("user32")]
        private static extern int UnregisterHotKey(int hwnd, int id);

        [Fact]
        public void StartShowsTheListMenusAndTrayAndHoldsInsert() => OnUiThread(() =>
        {
            var form = Shown();
            Assert.Equal("Sendkeys", form.Text);
            Assert.True(form.ListBox1.Visible);
            Assert.Equal(new[] { "文件(&F)", "帮助(&H)" }, Texts(form.MenuStrip1.Items));
            Assert.Equal(new[] { "打开(&O)", "退出(&X)" }, Texts(form.文件FToolStripMenuItem.DropDownItems));
            Assert.Equal(Keys.Control | Keys.O, form.menuOpen.ShortcutKeys);
            Assert.Equal(new[] { "基本用法", "关于Sendkeys" }, Texts(form.帮助HToolStripMenuItem.DropDownItems));
            Assert.Equal("Sendkeys", form.NotifyIcon1.Text);
            Assert.NotNull(form.NotifyIcon1.Icon);
            Assert.Equal(new[] { "Show", "Exit" }, Texts(form.ContextMenu1.Items));
            Assert.Equal(0, RegisterHotKey(1, 1, 0, VK_INSERT)); // Form1_Load holds Insert
        });

        [Fact]
        public void OpenReadsGbkLinesAndCancelLeavesThem() => OnUiThread(() =>
        {
            var file = Path.Combine(Path.GetTempPath(), "sendkeys-script.txt");
            File.WriteAllLines(file, new[] { "abc // 注释", "Sleep 1500" }, Encoding.GetEncoding(936));
            var form = Shown("旧的一行");
            form.OpenFileDialog1.FileName = file;
            OnModal(box => box.AcceptButton.PerformClick());
            form.menuOpen.PerformClick();
            Assert.Equal(new[] { "abc // 注释", "Sleep 1500" }, form.ListBox1.Items.Cast<string>());

            OnModal(box => box.CancelButton.PerformClick());
            form.menuOpen.PerformClick();
            Assert.Equal(new[] { "abc // 注释", "Sleep 1500" }, form.ListBox1.Items.Cast<string>());
        });

        [Fact]
        public void CtrlASelectsEveryLine() => OnUiThread(() =>
        {
            var form = Shown("a", "b", "c");
            Xdotool("key ctrl+a");
            Pump(() => form.ListBox1.SelectedItems.Count == 3);
            Assert.Equal(3, form.ListBox1.SelectedItems.Count);
        });

        [Fact]
        public void InsertTypesTheSelectedLines() => OnUiThread(() =>
        {
            var form = Shown("abc", "d");
            var typed = Typed(form);
            form.ListBox1.SetSelected(0, true);
            Xdotool("key Insert");
            Pump(() => typed.Length == 3);
            Assert.Equal("ABC", typed.ToString());
        });

        [Fact]
        public void LinesDropCommentsSkipInsertShowErrorsSleepAndCapsLockGoesOff() => OnUiThread(() =>
        {
            var form = Shown("a  // z", "{Ins}", "{INSERT}", "{BADKEY}", "Sleep 800");
            var typed = Typed(form);
            for (int i = 0; i < 5; i++)
                form.ListBox1.SetSelected(i, true);
            string error = null;
            var sinceError = new Stopwatch();
            OnModal(box => { error = box.Text + ": " + MessageText(box); box.Close(); sinceError.Start(); });
            Xdotool("key Caps_Lock");
            Assert.Matches(@"Caps Lock:\s+on", Xset());
            Xdotool("key Insert");
            Pump(() => sinceError.IsRunning); // returns once the whole send, which runs in one message, is done
            Assert.Equal("A", typed.ToString());
            Assert.StartsWith("Error: ", error);
            Assert.Contains("{BADKEY}", error);
            Assert.True(sinceError.ElapsedMilliseconds >= 800, "the line after the Error box pauses");
            Assert.Matches(@"Caps Lock:\s+off", Xset());
        });

        [Fact]
        public void TrayRestoresTheWindowAndExitEndsTheProgram() => OnUiThread(() =>
        {
            var form = new Form1(); // not shown: with no window manager a shown window stays Normal
            form.WindowState = FormWindowState.Minimized;
            typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form.NotifyIcon1, new object[] { EventArgs.Empty });
            Assert.Equal(FormWindowState.Normal, form.WindowState);
            form.WindowState = FormWindowState.Minimized;
            form.menuShow.PerformClick();
            Assert.Equal(FormWindowState.Normal, form.WindowState);
            AssertEnds(form, form.menuExit);
        });

        [Fact]
        public void QuitEndsTheProgramAndClosingFreesInsert() => OnUiThread(() =>
        {
            var quit = new Form1();
            AssertEnds(quit, quit.menuClose);
            Shown().Close();
            Assert.Equal(1, RegisterHotKey(1, 1, 0, VK_INSERT)); // Form1_Closed gave Insert back
            UnregisterHotKey(1, 1);
        });

        [Fact]
        public void UsageShowsTheUsageFileInNotepad() => OnUiThread(() =>
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "notepad-" + Guid.NewGuid())).FullName;
            var got = Path.Combine(dir, "got");
            File.WriteAllText(Path.Combine(dir, "Notepad.exe"), "#!/bin/sh\necho \"$1\" > '" + got + ".new' && mv '" + got + ".new' '" + got + "'\n");
            Process.Start("chmod", "+x '" + dir + "/Notepad.exe'").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
            new Form1().menuUsage.PerformClick();
            Pump(() => File.Exists(got));
            Assert.EndsWith("基本用法.txt", File.ReadAllText(got).Trim());
            Assert.Contains("Insert", File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Form1).Assembly.Location), "基本用法.txt")));
        });

        [Fact]
        public void AboutShowsTheAuthorAndProductName() => OnUiThread(() =>
        {
            string text = null;
            OnModal(box => { text = MessageText(box); box.Close(); });
            new Form1().menuAbout.PerformClick();
            Assert.StartsWith("作者：", text);
            Assert.Contains("产品名称：Sendkeys", text);
        });

        // Runs a test on a thread of its own, as the program's UI thread, and closes the forms it left open.
        private static void OnUiThread(ThreadStart test)
        {
            ExceptionDispatchInfo failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    test();
                }
                catch (Exception e)
                {
                    failure = ExceptionDispatchInfo.Capture(e);
                }
                foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
                    form.Close();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            Assert.True(thread.Join(60000), "the test ended within a minute");
            failure?.Throw();
        }

        // A shown form holding these lines, with the X input focus moved to it from elsewhere, as Mono needs.
        private static Form1 Shown(params string[] lines)
        {
            var form = new Form1();
            form.Show();
            form.ListBox1.DataSource = lines;
            Xdotool("windowfocus 1");
            Xdotool("windowfocus " + form.Handle);
            Pump(() => false, 300);
            return form;
        }

        // Acts once on the next modal box (the Open dialog, a message box) while its loop runs.
        private static void OnModal(Action<Form> act)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible);
                if (box != null)
                {
                    timer.Stop();
                    act(box);
                }
            };
            timer.Start();
        }

        // Starts the form as Module1.Main does and clicks the item: the program ends with the form disposed.
        private static void AssertEnds(Form1 form, ToolStripItem item)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            bool ended = false;
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                int hwnd = form.Handle.ToInt32();
                item.PerformClick();
                ended = form.IsDisposed;
                if (ended)
                    UnregisterHotKey(hwnd, 0); // what the end of the process does
                else
                    form.Close();
            };
            timer.Start();
            Application.Run(form);
            Assert.True(ended);
        }

        private static StringBuilder Typed(Form1 form)
        {
            var typed = new StringBuilder();
            form.ListBox1.KeyDown += (s, e) => typed.Append(e.KeyCode);
            return typed;
        }

        private static string[] Texts(ToolStripItemCollection items) => items.Cast<ToolStripItem>().Select(i => i.Text).ToArray();

        private static string MessageText(Form box) => (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);

        private static void Pump(Func<bool> done, int ms = 5000)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private static void Xdotool(string args) => Process.Start("xdotool", args).WaitForExit();

        private static string Xset()
        {
            var xset = Process.Start(new ProcessStartInfo("xset", "q") { UseShellExecute = false, RedirectStandardOutput = true });
            return xset.StandardOutput.ReadToEnd();
        }
    }
}
