/*
 * Exercises the flat-file plug-in the way a host would, using MEF and real files. Each test writes
 * the fixed settings file with its own watch folder and log file, and composes the plug-in
 * assembly. It starts the plug-in, drops text files into the watch folder and polls GetNextJob
 * until jobs appear. Status reports use a job-status export from the same container. The tests
 * then read the status XML files and the log back from disk. Each plug-in that Start returns is
 * recorded so that Dispose stops it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using PTPluginInterface;
using Xunit;

namespace FlatFilePlugin.Tests
{
    // The settings file has one fixed place, so every test lives in this class and they run one
    // after another. Each gets the plug-in as a host does, through MEF, and its own watch folder.
    public class PluginTests : IDisposable
    {
        static readonly string PTLabFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PTI", "PTLab");
        static readonly string ConfigFile = Path.Combine(PTLabFolder, "Plugins", "FlatFilePlugin.xml");

        /// <summary>
        /// xUnit makes a new instance for each test, so the fresh GUID gives every test a watch
        /// folder that no other test touches.
        /// </summary>
        readonly string _watchFolder = Path.Combine(Path.GetTempPath(), "FlatFilePluginTests", Guid.NewGuid().ToString("N"));
        readonly string _logFile;
        readonly List<IPTPlugin> _started = new List<IPTPlugin>();
        /// <summary>
        /// Replaced on every load. Report takes its status object from the latest container, so
        /// after a restart it uses the restarted plug-in's container.
        /// </summary>
        CompositionContainer _container;

        public PluginTests()
        {
            // The log sits beside the watch folder rather than inside it, which keeps it apart
            // from the files the tests drop and read there.
            _logFile = _watchFolder + ".log";
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            // Only the log's parent is made here, because some tests expect the plug-in itself to
            // create the watch folder.
            Directory.CreateDirectory(Path.GetDirectoryName(_logFile));
        }

        public void Dispose()
        {
            // Stops every plug-in that Start returned, including any that a test has already
            // stopped itself.
            _started.ForEach(p => p.StopPlugin());
        }

        IPTPlugin Load(string watchFolder)
        {
            // The watch path is written exactly as given, with no separator added. The log always
            // goes to this test's own file.
            File.WriteAllText(ConfigFile, "<ConfigData><LogFilePath>" + _logFile + "</LogFilePath><WatchFolderPath>" + watchFolder + "</WatchFolderPath></ConfigData>");
            return LoadAsHost();
        }

        IPTPlugin LoadAsHost()
        {
            // GetExportedValue needs exactly one IPTPlugin export. An error raised while building
            // the export surfaces as a CompositionException, which MalformedSettingsFailTheLoad
            // relies on.
            _container = new CompositionContainer(new AssemblyCatalog(Assembly.Load("FlatFilePlugin")));
            return _container.GetExportedValue<IPTPlugin>();
        }

        IPTPlugin Start(string watchFolder = null)
        {
            // A null argument means the per-test folder. An explicit path is used for the folder
            // that cannot be created.
            var plugin = Load(watchFolder ?? _watchFolder);
            plugin.StartPlugin();
            _started.Add(plugin);
            return plugin;
        }

        string DropJobFile(string name, string text)
        {
            var file = Path.Combine(_watchFolder, name);
            File.WriteAllText(file, text);
            return file;
        }

        static IPTPluginJob WaitForJob(IPTPlugin plugin, string jobId)
        {
            // Offers the same id on every 100 ms poll for up to ten seconds. The NotNull assertion
            // makes a timeout fail right here rather than later on a null job.
            var until = DateTime.Now.AddSeconds(10);
            IPTPluginJob job;
            while ((job = plugin.GetNextJob(jobId)) == null && DateTime.Now < until)
            {
                Thread.Sleep(100);
            }
            Assert.NotNull(job);
            return job;
        }

        void Report(IPTPlugin plugin, string jobName, string state)
        {
            // The status object comes from the container, as in the example host, rather than
            // being constructed by the test.
            var status = _container.GetExportedValue<IPTPluginJobStatus>();
            status.JobName = jobName;
            status.JobState = state;
            plugin.ReportJobStatus(status);
        }

        // Each record of a status file as "JobName:JobState", in file order.
        string[] Records(string fileName)
        {
            // For example, a root holding records for jobs 3 and then 1 gives ["3:...", "1:..."].
            return XDocument.Load(Path.Combine(_watchFolder, fileName)).Root.Elements()
                .Select(e => e.Element("JobName").Value + ":" + e.Element("JobState").Value).ToArray();
        }

        string LogText()
        {
            // FileShare.ReadWrite lets the read succeed while the plug-in still has the log open
            // for writing.
            using (var reader = new StreamReader(new FileStream(_logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void LoadingWithoutSettingsCreatesThemAndUsesTheDefaultWatchFolder()
        {
            // With no settings file, the load takes the path in which the plug-in writes its own
            // defaults.
            File.Delete(ConfigFile);
            // The default folder is shared with real use, so it is only removed while empty.
            var defaultFolder = Path.Combine(PTLabFolder, "WatchFolder");
            if (Directory.Exists(defaultFolder) && !Directory.EnumerateFileSystemEntries(defaultFolder).Any())
            {
                Directory.Delete(defaultFolder);
            }

            var plugin = LoadAsHost();

            var settings = XDocument.Load(ConfigFile).Root;
            // The written defaults are empty strings, yet the next assertions expect the watch
            // folder to resolve to PTLab/WatchFolder.
            Assert.Equal("", settings.Element("LogFilePath").Value);
            Assert.Equal("", settings.Element("WatchFolderPath").Value);
            // GetFullPath and trimming both separator kinds let the comparison pass whether
            // plugin.Path is relative or ends in a separator.
            Assert.Equal(defaultFolder, Path.GetFullPath(plugin.Path).TrimEnd('/', '\\'));
            Assert.True(Directory.Exists(plugin.Path));
        }

        [Fact]
        public void LoadingCreatesTheConfiguredWatchFolder()
        {
            var plugin = Load(_watchFolder);

            Assert.Equal(_watchFolder, plugin.Path);
            Assert.True(Directory.Exists(_watchFolder));
        }

        [Fact]
        public void MalformedSettingsFailTheLoad()
        {
            File.WriteAllText(ConfigFile, "<ConfigData><LogFilePath>");

            Assert.Throws<CompositionException>(() => LoadAsHost());
        }

        [Fact]
        public void EachNonEmptyLineOfATextFileBecomesAJobAndTheFileIsDeleted()
        {
            // The job files exist before StartPlugin, so the plug-in is expected to find files
            // that are already present.
            Directory.CreateDirectory(_watchFolder);
            // The blank middle line should give no job, so exactly two jobs are expected. The .dat
            // file is expected to be left alone.
            var jobFile = DropJobFile("jobs.txt", "first\n\nsecond\n");
            var otherFile = DropJobFile("jobs.dat", "not a job\n");
            var plugin = Start();

            var first = WaitForJob(plugin, "1");
            var second = WaitForJob(plugin, "2");

            Assert.Equal(new[] { "first", "second" }, new[] { first.JobData, second.JobData });
            Assert.Equal(new[] { jobFile, jobFile }, new[] { first.PluginData, second.PluginData });
            // Deletion may lag behind handing out the last job, so the check waits up to five
            // seconds.
            var until = DateTime.Now.AddSeconds(5);
            while (File.Exists(jobFile) && DateTime.Now < until)
            {
                Thread.Sleep(100);
            }
            Assert.False(File.Exists(jobFile));
            Assert.True(File.Exists(otherFile));
            Assert.Null(plugin.GetNextJob("3"));
        }

        [Fact]
        public void GetNextJobNamesTheJobAndRecordsItWaitingInsideTheWatchFolder()
        {
            // The configured folder has no trailing separator; the status files still go inside it.
            var plugin = Start();
            DropJobFile("one.txt", "only\n");

            var job = WaitForJob(plugin, "7");

            Assert.Equal("7", job.JobName);
            // The folder was configured without a trailing separator, and the status file is still
            // read from inside it.
            Assert.Equal(new[] { "7:Waiting" }, Records("CurrentSlideJobs.xml"));
            Assert.Null(plugin.GetNextJob("8"));
        }

        [Fact]
        public void ReportsUpdateTheRecordAndCompletedStatesMoveItNewestFirst()
        {
            var plugin = Start();
            DropJobFile("four.txt", "a\nb\nc\nd\n");
            foreach (var id in new[] { "1", "2", "3", "4" })
            {
                WaitForJob(plugin, id);
            }

            Report(plugin, "1", "Printing");
            // A non-completed state changes the record in place and keeps the order of the
            // records.
            Assert.Equal(new[] { "1:Printing", "2:Waiting", "3:Waiting", "4:Waiting" }, Records("CurrentSlideJobs.xml"));

            Report(plugin, "1", "CompletedSuccessfully");
            Report(plugin, "2", "CompletedError");
            Report(plugin, "3", "CompletedCancelled");
            // Job 99 was never handed out. The expected files show that reporting it adds no
            // record. Job 3 was reported last, so it comes first in the completed list.
            Report(plugin, "99", "CompletedSuccessfully");

            Assert.Equal(new[] { "4:Waiting" }, Records("CurrentSlideJobs.xml"));
            Assert.Equal(new[] { "3:CompletedCancelled", "2:CompletedError", "1:CompletedSuccessfully" }, Records("CompletedSlideJobs.xml"));
        }

        [Fact]
        public void ARestartedPluginFindsTheJobsItHandedOutBefore()
        {
            var plugin = Start();
            DropJobFile("one.txt", "only\n");
            WaitForJob(plugin, "1");
            plugin.StopPlugin();
            // An unreadable completed-jobs file is skipped and rewritten on the first report.
            DropJobFile("CompletedSlideJobs.xml", "<bad");

            // A second load reads the same settings through a fresh container. The report then
            // goes to the new instance.
            var restarted = Start();
            Report(restarted, "1", "CompletedSuccessfully");

            Assert.Equal(new[] { "1:CompletedSuccessfully" }, Records("CompletedSlideJobs.xml"));
        }

        [Fact]
        public void AnUnreadableStatusFileIsSkippedAndRewritten()
        {
            Directory.CreateDirectory(_watchFolder);
            DropJobFile("CurrentSlideJobs.xml", "<bad");
            DropJobFile("one.txt", "only\n");
            var plugin = Start();

            WaitForJob(plugin, "1");

            Assert.Equal(new[] { "1:Waiting" }, Records("CurrentSlideJobs.xml"));
        }

        [Fact]
        public void AJobFileThatCannotBeDeletedIsQueuedOnceItIsGone()
        {
            Directory.CreateDirectory(_watchFolder);
            var jobFile = DropJobFile("kept.txt", "only\n");
            // The immutable flag keeps even root from deleting the file.
            Process.Start("chattr", "+i " + jobFile).WaitForExit();
            var plugin = Start();
            Thread.Sleep(5000);
            Assert.True(File.Exists(jobFile));
            Process.Start("chattr", "-i " + jobFile).WaitForExit();

            WaitForJob(plugin, "1");

            Assert.False(File.Exists(jobFile));
            Assert.Null(plugin.GetNextJob("2"));
        }

        [Fact]
        public void AfterStopPluginAJobFileStaysInTheFolder()
        {
            var plugin = Start();
            // The pause gives the worker time to start before it is stopped. The later
            // three-second wait expects the dropped file to stay untouched.
            Thread.Sleep(500);
            plugin.StopPlugin();
            var jobFile = DropJobFile("late.txt", "late\n");

            Thread.Sleep(3000);

            Assert.True(File.Exists(jobFile));
            Assert.Null(plugin.GetNextJob("1"));
        }

        [Fact]
        public void MessagesReachTheConfiguredLogFile()
        {
            Start();

            Assert.Contains("StartPlugin", LogText());
        }

        [Fact]
        public void AWatchFolderThatCannotBeCreatedIsLoggedAndTheWorkerGoesOn()
        {
            // Directories cannot be created under /proc. At least two "Directory Not Found" lines
            // within three seconds show that the worker kept retrying after the first failure.
            Start("/proc/nope/");

            Thread.Sleep(3000);

            Assert.True(LogText().Split('\n').Count(line => line.Contains("Directory Not Found")) >= 2);
        }
    }
}
