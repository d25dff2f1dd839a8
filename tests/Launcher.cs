using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The setup launcher's own code, called in this process as the program calls it.
    /// </summary>
    static class Launcher
    {
        static readonly Assembly Setup = typeof(proskeSetup.SelectTomcatForm).Assembly;

        public static object Call(string type, string method, params object[] args)
        {
            Type t = Setup.GetType("proskeSetup." + type);
            try
            {
                return t.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        public static object New(string type)
        {
            return Activator.CreateInstance(Setup.GetType("proskeSetup." + type), true);
        }

        /// <summary>Holds a port as another program would; one already held elsewhere is left so.</summary>
        public static TcpListener Hold(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
            }
            catch (SocketException)
            {
            }
            return listener;
        }
    }

    /// <summary>
    /// Runs code that shows dialogs on a thread of its own, answers each dialog in turn from a
    /// Windows Forms timer, and returns the texts the dialogs showed: a message box's message,
    /// or a form's title.
    /// </summary>
    static class Dialogs
    {
        public static List<string> Run(Action body, params Action<Form>[] answers)
        {
            var shown = new List<string>();
            Exception error = null;
            var thread = new Thread(() =>
            {
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                int next = 0;
                Form answered = null;
                var seen = new List<Form>();
                timer.Tick += (s, e) =>
                {
                    Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                    if (form == answered || next >= answers.Length)
                    {
                        return;
                    }
                    answered = form;
                    if (form == null)
                    {
                        return;
                    }
                    seen.Add(form);
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    shown.Add(text != null ? (string)text.GetValue(form) : form.Text);
                    Action<Form> answer = answers[next++];
                    form.BeginInvoke((Action)(() => answer(form)));
                };
                timer.Start();
                try
                {
                    body();
                }
                catch (Exception e)
                {
                    error = e;
                }
                timer.Dispose();
                // Windows that the thread leaves would stay on the display for later tests, and
                // Mono fails to finalize forms that were not disposed.
                foreach (Form form in Application.OpenForms.Cast<Form>().Concat(seen).ToList())
                {
                    form.Dispose();
                }
                Application.DoEvents();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            // Longer than the two minutes the launcher waits for a service to start.
            Assert.True(thread.Join(180000), "a dialog stayed open: " + string.Join(" / ", shown));
            if (error != null)
            {
                throw new Exception("after " + string.Join(" / ", shown), error);
            }
            return shown;
        }

        /// <summary>Answers a message box as its button would.</summary>
        public static Action<Form> Press(DialogResult result)
        {
            return form => form.DialogResult = result;
        }

        /// <summary>Selects the list row whose first column shows this text (none where it is null), then clicks a button.</summary>
        public static Action<Form> Pick(string row, string button)
        {
            return form =>
            {
                if (row != null)
                {
                    ((ListView)form.Controls.Find("listView1", true)[0]).Items.Cast<ListViewItem>().First(i => i.Text == row).Selected = true;
                }
                ((Button)form.Controls.Find(button, true)[0]).PerformClick();
            };
        }
    }

    /// <summary>
    /// A host folder of its own, and the setup launcher run in it by the README's start command
    /// under this test's display; its dialogs are answered with xdotool.
    /// </summary>
    sealed class SetupRun : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string HostDir = Path.Combine(Path.GetTempPath(), "winhost-" + Guid.NewGuid().ToString("N"));
        Process process;

        static string FindRoot()
        {
            string dir = Path.GetDirectoryName(typeof(SetupRun).Assembly.Location);
            while (!File.Exists(Path.Combine(dir, "Setup.sln")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        public void Start(string package, string os)
        {
            var psi = new ProcessStartInfo("bash", "\"" + Root + "/stubs/start-setup.sh\" " + package + " " + os);
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["WINHOST_DIR"] = HostDir;
            process = Process.Start(psi);
        }

        /// <summary>
        /// Waits for a visible window with this title. Titles are compared as xdotool reads them,
        /// since its search does not match Mono's titles in Japanese.
        /// </summary>
        public void WaitFor(string title)
        {
            Poll(() => Xdotool("search --onlyvisible --name . getwindowname %@").Split('\n').Contains(title), title);
        }

        /// <summary>
        /// Waits for a window with this title (any, where it is empty), then clicks the button
        /// shown as text.
        /// </summary>
        public void Answer(string title, string button)
        {
            if (title != "")
            {
                WaitFor(title);
            }
            string found = null;
            Poll(() => (found = Xdotool("search --onlyvisible --name ^" + button + "$")) != "", button);
            Xdotool("mousemove --window " + found.Split('\n')[0] + " 5 5 click 1");
        }

        void Poll(Func<bool> seen, string what)
        {
            for (int i = 0; i < 300; i++)
            {
                if (seen())
                {
                    return;
                }
                Assert.False(process.HasExited, "the launcher ended before " + what);
                Thread.Sleep(200);
            }
            throw new TimeoutException(what);
        }

        static string Xdotool(string args)
        {
            var psi = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
                return output;
            }
        }

        public void WaitForExit()
        {
            Assert.True(process.WaitForExit(60000), "the launcher did not end");
            Assert.Equal(0, process.ExitCode);
        }

        public string MediaDir { get { return Path.Combine(HostDir, "media"); } }

        public string[] Log
        {
            get
            {
                string log = Path.Combine(HostDir, "host.log");
                return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
            }
        }

        string UserKeyDir(string key)
        {
            return Path.Combine(HostDir, ".mono/registry/CurrentUser", key.ToLowerInvariant().Replace('\\', '/'));
        }

        public bool UserKeyExists(string key)
        {
            return Directory.Exists(UserKeyDir(key));
        }

        /// <summary>
        /// A key's values under HKEY_CURRENT_USER, once Mono has written them to its folder
        /// (it does so a few seconds after a change).
        /// </summary>
        public Dictionary<string, string> UserValues(string key)
        {
            string file = Path.Combine(UserKeyDir(key), "values.xml");
            for (int i = 0; i < 100 && !File.Exists(file); i++)
            {
                Thread.Sleep(100);
            }
            var doc = new XmlDocument();
            doc.Load(file);
            return doc.SelectNodes("values/value").Cast<XmlElement>().ToDictionary(v => v.GetAttribute("name"), v => v.InnerText);
        }

        public void Dispose()
        {
            if (process != null && !process.HasExited)
            {
                process.Kill();
            }
            Directory.Delete(HostDir, true);
        }
    }
}
