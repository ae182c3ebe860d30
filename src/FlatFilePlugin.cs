using System;
using System.Collections;
using System.ComponentModel.Composition;
using System.IO;
using System.Threading;
using PTPluginInterface;

namespace FlatFilePlugin
{
    [Export(typeof(IPTPlugin))]
    public class FlatFilePlugin : IPTPlugin
    {
        private readonly ArrayList _jobs;
        private JobStatusHandler _jobStatusHandler;
        private readonly ConfigurationSettings.ConfigData _config;
        private readonly Logger _logger;
        private bool _pluginStarted;
        private Thread _workerThread;

        public FlatFilePlugin()
        {
            // Both folders sit under the machine-wide application data folder, shared by all
            // users.
            var configFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\PTI";
            var pluginConfigFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\PTI\\PTLab\\Plugins";
            var configXmlFile = pluginConfigFolder + "\\FlatFilePlugin.xml";

            // Synchronized, as the worker thread fills the list while the host empties it.
            _jobs = ArrayList.Synchronized(new ArrayList());
            _logger = Logger.Instance;


            // Runs before logging is set up, so a failure reading the config cannot reach the log
            // file.
            _config = ConfigurationSettings.GetConfigData(configXmlFile);

            string usingLogFilePath;
            //Set up logging
            if (!string.IsNullOrEmpty(_config.LogFilePath))
            {
                _logger.SetupLogger(_config.LogFilePath);
                usingLogFilePath = _config.LogFilePath;
            }
            else
            {
                _logger.SetupLogger(configFolder + "\\PTLab\\FlatFilePlugin.log");
                usingLogFilePath = configFolder + "\\PTLab\\FlatFilePlugin.log";
            }
            _logger.LogMessage("DLL Started");
            _logger.LogMessage("Logging to " + usingLogFilePath);

            //There is a chance that someone may mess up the XML file.  So do some checking and see if we have the needed parts
            if (string.IsNullOrEmpty(_config.WatchFolderPath))  //need a folder to monitor jobs  set up a default 
            {
                var defaultWatchFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\PTI\\PTLab\\WatchFolder\\";
                _logger.LogMessage("NO HOT FOLDER DEFINED USING DEFAULT " + defaultWatchFolder);

                if (!(Directory.Exists(defaultWatchFolder)))
                {
                    _logger.LogMessage("DEFAULT Watch folder Does not Exist try creating ");
                    try
                    {
                        Directory.CreateDirectory(defaultWatchFolder);
                    }
                    catch (Exception e)
                    {
                        _logger.LogMessage("ERROR Creating DEFAULT Watch Folder " + e.Message);
                    }
                }
                else
                {
                    _logger.LogMessage("DEFAULT Watch folder Exists " + defaultWatchFolder);
                }
                // The default is kept even if creating it failed; the worker then logs and retries
                // each pass.
                _config.WatchFolderPath = defaultWatchFolder;
            }
            else  //Someone -- did give us a watch folder to use
            {
                _logger.LogMessage("Watch folder defined in XML " + _config.WatchFolderPath);
                if (!(Directory.Exists(_config.WatchFolderPath))) //Make sure the directory exists
                {
                    _logger.LogMessage("Watch folder defined in XML Does not Exist try creating ");
                    try
                    {
                        Directory.CreateDirectory(_config.WatchFolderPath);
                    }
                    catch (Exception e)
                    {
                        _logger.LogMessage("ERROR Creating Watch Folder " + e.Message);
                    }
                }
                else
                {
                    _logger.LogMessage("Watch folder defined in XML Exists " + _config.WatchFolderPath);
                }
            }
        }

        private void WorkerFunction()
        {
            _logger.LogMessage("Thead to monitor system for jobs/messages STARTED!");
            bool firstTime = true;
            // Read without a lock or volatile, so StopPlugin may take a pass to be seen; the
            // worker ends after its current sleep.
            while (_pluginStarted) //this is the control rod for our thread if True we are processing job/message if False we fall through and end thread
            {
                if (firstTime)
                {
                    _logger.LogMessage("Scanning for Jobs at " + _config.WatchFolderPath);
                }

                DirectoryInfo di = null;
                FileInfo[] rgFiles = null;
                try
                {
                    // The constructor does not check that the folder exists, so a missing folder
                    // is caught here when GetFiles lists it.
                    di = new DirectoryInfo(_config.WatchFolderPath);
                    rgFiles = di.GetFiles();
                }
                catch (Exception)
                {
                    _logger.LogMessage("Directory Not Found): " + _config.WatchFolderPath);
                }

                if (rgFiles != null)
                {
                    foreach (var fi in rgFiles)
                    {
                        // Extension includes the dot, so "job.TXT" matches and "job.txt.bak" does
                        // not.
                        if (fi.Extension.ToLower() == ".txt") //we only process text job files.
                        {
                            {
                                _logger.LogMessage("Found New Job (txt): " + fi.FullName);
                                // A failed file is not deleted, so it is tried again on every
                                // two-second pass.
                                var fileJobs = new ArrayList();
                                if (!(StartJob(fi.FullName, fileJobs))) //it will put the file's jobs on fileJobs if response is true
                                {
                                    _logger.LogMessage("StartJob Failed Deleting" + fi.FullName);
                                }
                                else
                                {
                                    _logger.LogMessage("StartJob Success Deleting" + fi.FullName);
                                    try
                                    {
                                        File.Delete(fi.FullName);
                                        // Queued only once the file is gone, so a file that stays
                                        // is not queued again on the next pass.
                                        _jobs.AddRange(fileJobs);
                                    }
                                    catch (Exception e)
                                    {
                                        _logger.LogMessage("Exception Deleting" + fi.FullName + " " + e.Message);
                                    }
                                    // After a delete, the rest of the array is left for the next
                                    // pass, so at most one job file is taken per two seconds.
                                    break; //we have deleted a file collection has changes so start over
                                }

                            }
                        }
                    }
                }
                firstTime = false;
                Thread.Sleep(2000);  //rest for 2 seconds
            }
            _logger.LogMessage("Worker Thread Stopped");
        }

        /// <summary>
        /// Adds one job per non-empty line to fileJobs; the file path is kept on each so status
        /// records can point back to it.
        /// </summary>
        private Boolean StartJob(string jobFile, ArrayList fileJobs)
        {
            //this will load the job file and put a job on the list for each line

            _logger.LogMessage("StartJob "+jobFile);

            try
            {
                _logger.LogMessage("Open " + jobFile);
                // FileShare.Read keeps a file still being written by another process from being
                // opened, so it is tried again on the next pass.
                using (var fs = new FileStream(jobFile, FileMode.Open,FileAccess.Read, FileShare.Read))
                {
                    TextReader tr = new StreamReader(fs);
                    _logger.LogMessage("Read " + jobFile);

                    while(true) //Continiously read lines from the file.  If line is null (not string.empty) then we are done. 
                    {
                        var line = tr.ReadLine();
                        if (line == null)  //Must have come to the end of file.
                        {
                            break;
                        }
                        // Blank lines are skipped so they never become empty jobs.
                        if (line.Length == 0)
                        {
                            continue;
                        }
                        var job = new PTPluginJob();

                        job.PluginData = jobFile; //The path and filename of the file
                        job.PluginFrom = this.Name;
                        job.JobType = PTJobType.png; //Since this is a flat file plugin - there is  no data so it is just a tag
                        job.JobData = line;
                        fileJobs.Add(job);
                    }
                    tr.Close();
                }
            }
            catch(Exception e)
            {
                _logger.LogMessage("Excpetion Reading Job "+e.Message);
                return(false);
            }
            return(true);
        }

        public void StopPlugin()
        {
            _logger.LogMessage("StopPlugin");
            _pluginStarted = false;
        }

        public void StartPlugin()
        {
            _logger.LogMessage("StartPlugin");
            _pluginStarted = true;
            // The worker starts before _jobStatusHandler exists, so GetNextJob called in that gap
            // would find a null handler.
            _workerThread = new Thread(WorkerFunction);
            _workerThread.Start();
            _logger.LogMessage("Startup Completed");
            _logger.LogMessage("Set up JobStatusHanlder ");
            // Loads any saved status files from the watch folder.
            _jobStatusHandler = new JobStatusHandler(_config.WatchFolderPath);

            _logger.LogMessage("FlatFilePlugin setup ");
        }

        public string Name
        {
            get { return "Flat File Plugin"; }
        }
        //Provide where to look for the message.
        public string Path
        {
            get { return (_config.WatchFolderPath); }
        }
        public string Description
        {
            get { return "Plugin to monitor folder for jobs"; }
        }
        public string Author
        {
            get { return "Torlafen Technology"; }
        }
        public string Version
        {
            get { return "1.0.1.0"; }
        }

        /// <summary>
        /// _jobs is filled by the worker thread and emptied here; only the host takes jobs off it.
        /// </summary>
        public IPTPluginJob GetNextJob(string jobID) //provide the next job -- return null if there are no jobs todo
        {
            if (_jobs.Count > 0)
            {
                _logger.LogMessage("Plugin returning Job for JobID " + jobID);
                _logger.LogMessage("   Jobs on List = "+_jobs.Count.ToString());
                // Jobs go out first in, first out.
                PTPluginJob job = (PTPluginJob)_jobs[0];
                // The name comes from the caller's jobID, replacing nothing set earlier.
                job.JobName = jobID;  //Set teh job id on the job to be the incoming job ID (as this is incremented by the plugin)
                _jobs.RemoveAt(0);
                //The orchestratorr ALWAYS calls this and if it gets a job then it increments the job index ID and calls it again.  Therefore we will always need to call AddJobToQueue

                XMLJobStatus js = new XMLJobStatus();
                js.JobName = job.JobName;
                js.PluginFrom = Name;
                js.JobState = "Waiting";
                js.StatusString = "";
                js.Error = 0;
                _logger.LogMessage("   Job Flat File Length = "+job.PluginData.Length.ToString());
                _logger.LogMessage("   Job Data Length = " + job.JobData.Length.ToString());
                js.JobPath = job.PluginData;
                _logger.LogMessage("Adding Job to queue");
                // Every job handed out gets a "Waiting" record first, so later status reports can
                // find it by name.
                _jobStatusHandler.AddJobToQueue(js);
                _logger.LogMessage("Added Job to queue");
                return (job);
            }
            return null;
        }

        /// <summary>
        /// Called before StartPlugin, _jobStatusHandler is still null.
        /// </summary>
        public void ReportJobStatus(IPTPluginJobStatus status) //must have this to make an inherited class
        {
            _jobStatusHandler.UpdateJobState(status);
        }

        public void ReportSystemStatus(IPTPluginSystemStatus status)  //must have this to make an inherited class
        {
        }
    }

    [Export(typeof(IPTPluginJob))]
    public class PTPluginJob : IPTPluginJob  // Holds everything we need to know about a job.
    {
        public PTJobType JobType { get; set; }  // Should be file,message,shred
        public string JobData { get; set; }
        public string JobName { get; set; }  // Name of the job for reporting purposes.  This is a unique ID within the software.
        public string PluginFrom { get; set; }  // The Name of the plugin
        public string PluginData { get; set; }  // if we are a file any relevant data (such as file path)
    }

    [Export(typeof(IPTPluginSystemStatus))]
    public class PTPluginSystemStatus : IPTPluginSystemStatus  //Reports system status
    {
        public int StockRemaining { get; set; }
        public int InkRemaining { get; set; }
        public int Error { get; set; }
        public PTSystemStatus Status { get; set; } //Enumeration for system status.
    }

    [Export(typeof(IPTPluginJobStatus))]
    public class PTPluginJobStatus : IPTPluginJobStatus  //Reports job status
    {
        public string JobName { get; set; }  // This is the name of the job this status is for.
        public string PluginFrom { get; set; }  // This is who the PluginBase reports info is from.
        /// <summary>
        /// 0 means no error, below zero a serious one, above zero one the operator can recover
        /// from.
        /// </summary>
        public int Error { get; set; }   // 0 = no error  < 0 major error (serious unexpected) > 0 minor errors (operator recoverable)
        public string JobState { get; set; }  // Used by UI only use Completed...... and Cancelled
        public string StatusString { get; set; } // Message included information from equipment about progress - Does not need to be used.
    }
}
