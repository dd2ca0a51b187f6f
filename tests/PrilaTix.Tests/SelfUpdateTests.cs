using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace PrilaTix.Tests
{
    public sealed class SelfUpdateTests
    {
        [Fact]
        public void StartPutsPendingLauncherInPlaceAndRunsIt()
        {
            string folder = Path.Combine(Path.GetTempPath(), "prilatix-" + Guid.NewGuid().ToString("N"));
            string exePath = Path.Combine(folder, "PrilaTix.exe");
            Directory.CreateDirectory(folder);
            File.Copy(typeof(LauncherForm).Assembly.Location, exePath);
            UpdateTests.CompileMarkerProgram(exePath + ".pending");
            byte[] pending = File.ReadAllBytes(exePath + ".pending");
            using (Process launcher = Process.Start(new ProcessStartInfo("mono", "\"" + exePath + "\"") { UseShellExecute = false }))
            {
                bool exited = launcher.WaitForExit(30000);
                if (!exited)
                {
                    launcher.Kill();
                }
                Assert.True(exited);
            }
            Stopwatch watch = Stopwatch.StartNew();
            while (!File.Exists(Path.Combine(folder, "ran.txt")) && watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(Path.Combine(folder, "ran.txt")));
            Assert.Equal(pending, File.ReadAllBytes(exePath));
            Assert.Equal(File.ReadAllBytes(typeof(LauncherForm).Assembly.Location), File.ReadAllBytes(exePath + ".old"));
            Assert.False(File.Exists(exePath + ".pending"));
            Directory.Delete(folder, true);
        }
    }
}
