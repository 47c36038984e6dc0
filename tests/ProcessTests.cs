// The example host started as its own process, as a user starts it: the self test and the
// settings take-over run in the plug-in's Awake, once per start.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace KnotLog.Tests
{
    public class ProcessTests
    {
        /// <summary>
        /// Runs the built example host with dotnet for a single frame against the given directory,
        /// with any extra environment variables, and fails unless it exits with code 0.
        /// </summary>
        private static void Start(string dir, params (string name, string value)[] env)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), dir, "--frames=1" }) start.ArgumentList.Add(arg);
            foreach (var (name, value) in env) start.Environment[name] = value;
            using Process process = Process.Start(start);
            process.StandardOutput.ReadToEnd(); // drained, so a full pipe cannot stall the host
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        /// <summary>
        /// Each run gets a fresh temporary directory, so no settings or output carry over from one
        /// start to the next.
        /// </summary>
        private static string NewDir() => Path.Combine(Path.GetTempPath(), "knotlog-run-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void SelfTestWritesImagesAndReportThenQuits()
        {
            string dir = NewDir(), output = Path.Combine(dir, "selftest");
            // Setting KNOTLOG_SELFTEST to a folder makes the start write its report and images
            // there.
            Start(dir, ("KNOTLOG_SELFTEST", output));
            string report = File.ReadAllText(Path.Combine(output, "report.txt"));
            Assert.Contains("ok: props", report);
            Assert.Contains("ok: icons", report);
            Assert.Contains("shot: hud_4_result", report);
            string[] images = Directory.GetFiles(output, "*.png");
            Assert.Contains(Path.Combine(output, "icon_chiplog.png"), images);
            // Every image must begin with the PNG signature bytes.
            Assert.All(images, png => Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png).Take(4)));
        }

        [Fact]
        public void OlderSettingsAreTakenOverOnlyWhenTheirKeysMatch()
        {
            string dir = NewDir(), config = Path.Combine(dir, "config");
            Directory.CreateDirectory(config);
            string ownFile = Path.Combine(config, KnotLogPlugin.PluginGuid + ".cfg");
            string stranger = Path.Combine(config, "other.knotlog.cfg");
            // The keys in this file do not match the plug-in's own set, so the start must write
            // the default 5 into its own file and leave this file in place.
            File.WriteAllText(stranger, "LogbookSize = 8\nVolume = 1\nMode = 2\n");
            Start(dir);
            Assert.Contains("LogbookSize = 5", File.ReadAllText(ownFile));
            Assert.True(File.Exists(stranger));

            string old = Path.Combine(config, "old.knotlog.cfg");
            // The old file is the plug-in's own file with LogbookSize changed to 9 and one extra
            // key added; the own file and the stranger are removed, so it is the only candidate
            // left.
            File.WriteAllText(old, File.ReadAllText(ownFile).Replace("LogbookSize = 5", "LogbookSize = 9") + "Retired = 1\n");
            File.Delete(ownFile);
            File.Delete(stranger);
            Start(dir);
            // The next start takes its value over and then deletes it.
            Assert.Contains("LogbookSize = 9", File.ReadAllText(ownFile));
            Assert.False(File.Exists(old));
        }
    }
}
