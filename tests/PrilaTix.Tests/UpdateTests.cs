using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.CSharp;
using Xunit;

namespace PrilaTix.Tests
{
    public sealed class UpdateTests : IDisposable
    {
        private const string PatchesPath = "/downloads/patches/";
        private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, byte[]> _served = new Dictionary<string, byte[]>();
        private readonly List<string> _entries = new List<string>();

        public UpdateTests()
        {
            RemoveClientFiles();
            Directory.CreateDirectory(Path.Combine(Root, "data"));
            File.WriteAllText(Path.Combine(Root, "data", "kept.txt"), "kept");
            File.WriteAllText(Path.Combine(Root, "data", "old.txt"), "old");
            _listener.Prefixes.Add("http://127.0.0.1:47613/");
            _listener.Start();
            Task.Run(() => Serve());
        }

        public void Dispose()
        {
            _listener.Close();
            RemoveClientFiles();
        }

        private static void RemoveClientFiles()
        {
            foreach (string dir in new[] { "data", ".prilatix" })
            {
                if (Directory.Exists(Path.Combine(Root, dir)))
                {
                    Directory.Delete(Path.Combine(Root, dir), true);
                }
            }
            foreach (string file in new[] { "config.ini", "Main.exe", "ran.txt" })
            {
                File.Delete(Path.Combine(Root, file));
            }
        }

        [Fact]
        public void UpdateDownloadsNewKeepsCurrentSkipsConfigAndBacksUpReplaced()
        {
            Publish("data/kept.txt", Encoding.UTF8.GetBytes("kept"));
            Publish("data/old.txt", Encoding.UTF8.GetBytes("new"));
            Publish("data/added.txt", Encoding.UTF8.GetBytes("added"));
            Publish("config.ini", Encoding.UTF8.GetBytes("[Window]\nWidth=800"));
            using (LauncherForm form = new LauncherForm())
            {
                Assert.Equal(0, ClickAndWait(form, "updateButton"));
                Assert.Equal("Clientul este la zi.", form.Controls.Find("statusLabel", true)[0].Text);
            }
            Assert.Equal("added", File.ReadAllText(Path.Combine(Root, "data", "added.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(Root, "data", "old.txt")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(Root, "data", "kept.txt")));
            Assert.Contains("Width=1024", File.ReadAllText(Path.Combine(Root, "config.ini")));
            string backup = Directory.GetFiles(Path.Combine(Root, ".prilatix", "backup"), "*", SearchOption.AllDirectories).Single();
            Assert.EndsWith(Path.Combine("data", "old.txt"), backup);
            Assert.Equal("old", File.ReadAllText(backup));
        }

        [Theory]
        [InlineData("incomplete", "updateButton", "Manifestul de update nu este complet.")]
        [InlineData("mismatch", "updateButton", "Un fisier descarcat nu a trecut verificarea: data/old.txt")]
        [InlineData("unsafe", "updateButton", "Manifestul contine o cale nesigura.")]
        [InlineData("no game", "playButton", "Nu gasesc fisierul jocului langa launcher.")]
        public void FailedUpdateOrPlayShowsErrorAndReplacesNothing(string fault, string button, string message)
        {
            Publish(fault == "unsafe" ? "../data/old.txt" : "data/old.txt", Encoding.UTF8.GetBytes(fault == "no game" ? "old" : "new"));
            if (fault == "incomplete")
            {
                _served[PatchesPath + "manifest.json"] = Encoding.UTF8.GetBytes("{\"version\":\"2\",\"files\":[]}");
            }
            if (fault == "mismatch")
            {
                _served[PatchesPath + "data/old.txt"] = Encoding.UTF8.GetBytes("tampered");
            }
            using (LauncherForm form = new LauncherForm())
            {
                Assert.Equal(1, ClickAndWait(form, button));
                Assert.Equal("Actiunea nu a reusit.", form.Controls.Find("statusLabel", true)[0].Text);
                Assert.Contains("Actiunea nu a reusit. " + message, form.Controls.Find("logBox", true)[0].Text);
            }
            Assert.Equal("old", File.ReadAllText(Path.Combine(Root, "data", "old.txt")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Root, ".prilatix", "backup")));
        }

        [Fact]
        public void UpdateAndPlayInstallsAndStartsTheGame()
        {
            string gamePath = Path.Combine(Path.GetTempPath(), "prilatix-main.exe");
            CompileMarkerProgram(gamePath);
            Publish("Main.exe", File.ReadAllBytes(gamePath));
            using (LauncherForm form = new LauncherForm())
            {
                Assert.Equal(0, ClickAndWait(form, "playButton"));
                Assert.Equal("Jocul a fost pornit.", form.Controls.Find("statusLabel", true)[0].Text);
            }
            Stopwatch watch = Stopwatch.StartNew();
            while (!File.Exists(Path.Combine(Root, "ran.txt")) && watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(Path.Combine(Root, "ran.txt")));
        }

        internal static void CompileMarkerProgram(string outputPath)
        {
            CompilerParameters parameters = new CompilerParameters { GenerateExecutable = true, OutputAssembly = outputPath };
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, "static class Marker { static void Main() { System.IO.File.WriteAllText(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, \"ran.txt\"), \"ran\"); } }");
            Assert.Empty(results.Errors);
        }

        private static int ClickAndWait(LauncherForm form, string buttonName)
        {
            int dialogs = 0;
            Button button = (Button)form.Controls.Find(buttonName, true)[0];
            using (System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                closer.Tick += delegate
                {
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(open => open != form).ToList())
                    {
                        dialog.Close();
                        dialogs++;
                    }
                };
                form.Show();
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                closer.Start();
                button.PerformClick();
                Stopwatch watch = Stopwatch.StartNew();
                while (!button.Enabled && watch.Elapsed < TimeSpan.FromSeconds(30))
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                Application.DoEvents();
            }
            return dialogs;
        }

        private void Publish(string path, byte[] content)
        {
            using (SHA256 sha = SHA256.Create())
            {
                _entries.Add("{\"path\":\"" + path + "\",\"sha256\":\"" + BitConverter.ToString(sha.ComputeHash(content)).Replace("-", string.Empty) + "\"}");
            }
            _served[PatchesPath + path] = content;
            _served[PatchesPath + "manifest.json"] = Encoding.UTF8.GetBytes("{\"version\":\"2\",\"baseUrl\":\"http://127.0.0.1:47613" + PatchesPath + "\",\"files\":[" + string.Join(",", _entries) + "]}");
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                byte[] body;
                context.Response.StatusCode = _served.TryGetValue(context.Request.Url.AbsolutePath, out body) ? 200 : 404;
                if (body != null)
                {
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
        }
    }
}
