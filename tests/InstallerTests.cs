using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace SetupCustomAction.Tests
{
    // One class, so the tests that share the product folder never run in parallel.
    public class InstallerTests
    {
        #region Fields

        /// <summary>
        /// The folder name is read by reflection from Installer's private static ProductName field.
        /// </summary>
        private static readonly string ProductDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            (string)typeof(Installer).GetField("ProductName", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));

        private readonly string _targetDir;
        private readonly string _traceFile;

        #endregion

        #region Setup

        public InstallerTests()
        {
            if (Directory.Exists(ProductDirectory)) Directory.Delete(ProductDirectory, true);
            // The trailing separator lets the trace path be built by plain concatenation.
            _targetDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(_targetDir);
            _traceFile = _targetDir + "agrsetuptrace.txt";
        }

        // Runs the stand-in host as the README's start commands do.
        private void RunHost(params string[] options)
        {
            // The assembly path goes last because the host loads args.Last().
            string[] args = options.Concat(new[] { "/TargetDir=" + _targetDir, typeof(Installer).Assembly.Location }).ToArray();
            // The host returns 1 on any exception, so this assertion surfaces installer failures.
            Assert.Equal(0, InstallUtil.Program.Main(args));
        }

        // The trace's texts, each checked for its time stamp and cut from it.
        private string[] TraceTexts()
        {
            return File.ReadAllLines(_traceFile).Select(line =>
            {
                Assert.Matches(@"^\d\d/\d\d \d\d:\d\d:\d\d    ", line);
                // The stamp is 14 characters plus four spaces, so the text starts at index 18.
                return line.Substring(18);
            }).ToArray();
        }

        #endregion

        #region Tests

        [Fact]
        public void InstallCreatesFolderMarkerAndTrace()
        {
            RunHost();

            string[] texts = TraceTexts();
            Assert.Equal(5, texts.Length);
            Assert.Equal("Setup started", texts[0]);
            Assert.Equal("End base.Install", texts[1]);
            Assert.Equal("CreateDirectory " + ProductDirectory, texts[2]);
            Assert.StartsWith("Create file " + ProductDirectory, texts[3]);
            Assert.Equal("Setup successfully finished", texts[4]);

            string marker = Path.GetFileName(Directory.GetFiles(ProductDirectory).Single());
            Assert.Matches(@"^\d{11}\.date$", marker);
            string date = Convert.ToInt32(DateTime.Now.ToOADate()).ToString();
            // For example, with date "45123" the marker's odd positions 1, 3, 5, 7 and 9 must read
            // 3, 4, 2, 5 and 1.
            Assert.Equal(new[] { date[4], date[0], date[3], date[1], date[2] },
                new[] { marker[1], marker[3], marker[5], marker[7], marker[9] });
        }

        [Fact]
        public void ReinstallKeepsTheFirstMarker()
        {
            RunHost();
            string marker = Directory.GetFiles(ProductDirectory).Single();

            RunHost();

            Assert.Equal(marker, Directory.GetFiles(ProductDirectory).Single());
            // The trace is appended across runs, so it shows both starts but only one file
            // creation.
            string[] texts = TraceTexts();
            Assert.Equal(2, texts.Count(t => t == "Setup started"));
            Assert.Single(texts, t => t.StartsWith("Create file "));
        }

        [Fact]
        public void UninstallDeletesTheTrace()
        {
            RunHost();
            Assert.True(File.Exists(_traceFile));

            RunHost("/u");

            Assert.False(File.Exists(_traceFile));
        }

        #endregion
    }
}
