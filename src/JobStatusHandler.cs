/*
 * Keeps two lists of job status records, one for jobs in progress and one for finished jobs, each
 * mirrored to its own XML file in the given folder. The constructor reloads both lists from disk.
 * AddJobToQueue appends a record and rewrites the current file. UpdateJobState copies new state
 * onto the matching record; for the three completed states it moves the record to the front of the
 * completed list, and then both files are rewritten. Most changes and file writes happen while
 * holding a lock on the current list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace FlatFilePlugin
{
    class JobStatusHandler
    {

        /// <summary>
        /// Records handed to the host that are not yet in a completed state.
        /// </summary>
        private List<XMLJobStatus> _currentJobs;
        /// <summary>
        /// Finished records, newest first, because UpdateJobState inserts at index 0.
        /// </summary>
        private List<XMLJobStatus> _completedJobs;
        private readonly string _currentFile;
        private readonly string _completedFile;
        private readonly Logger _logger;

        public JobStatusHandler(string pathForFiles)
        {
            _currentJobs = new List<XMLJobStatus>();
            _completedJobs = new List<XMLJobStatus>();
            _logger = Logger.Instance;
            // Both files use fixed names in the folder passed in, so state written in one run is
            // read back in the next.
            _currentFile = Path.Combine(pathForFiles, "CurrentSlideJobs.xml");
            _completedFile = Path.Combine(pathForFiles, "CompletedSlideJobs.xml");
            // If a file is missing or cannot be parsed, its list stays empty as created above and
            // the error is only logged.
            DeSerializeCurrentJobs();
            DeSerializeCompletedJobs();
        }

        private void SerializeCurrentJobs()
        {
            _logger.LogMessage("SerializeCurrentJobs");

            // Serialized in memory first, so if serializing fails the file is left as it was.
            lock (_currentJobs)
            {
                var stream = new MemoryStream();
                try
                {
                    XmlSerializer writer = new XmlSerializer(typeof(List<XMLJobStatus>));
                    writer.Serialize(stream, _currentJobs);
                    // WriteAllBytes creates or overwrites the whole file, so the XML on disk holds
                    // the full list rather than an appended part.
                    File.WriteAllBytes(_currentFile, stream.ToArray());
                }
                catch (Exception e)
                {
                    _logger.LogMessage("Exception Serializing "+e.Message);
                }
            }

            _logger.LogMessage("SerializeCurrentJobs Return");
        }

        private void DeSerializeCurrentJobs()
        {
            _logger.LogMessage("DeSerializeCurrentJobs");
            lock (_currentJobs)
            {
                if (File.Exists(_currentFile))
                {
                    try
                    {
                        using (FileStream fsIn = new FileStream(_currentFile, FileMode.Open))
                        {
                            XmlSerializer reader = new XmlSerializer(typeof(List<XMLJobStatus>));
                            // The loaded list takes the place of the empty one built in the
                            // constructor.
                            _currentJobs = (List<XMLJobStatus>)reader.Deserialize(fsIn);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogMessage("DeSerializeCurrentJobs Exception " + e.Message);
                    }
                }
            }
            _logger.LogMessage("DeSerializeCurrentJobs Return");
        }

        /// <summary>
        /// Works the same way as SerializeCurrentJobs, for the completed list and file; a failure
        /// is logged and the old file is kept.
        /// </summary>
        private void SerializeCompletedJobs()
        {
            _logger.LogMessage("SerializeCompletedJobs");
            lock (_completedJobs)
            {
                var stream = new MemoryStream();
                try
                {
                    XmlSerializer writer = new XmlSerializer(typeof(List<XMLJobStatus>));
                    writer.Serialize(stream, _completedJobs);
                    File.WriteAllBytes(_completedFile, stream.ToArray());
                }
                catch (Exception e)
                {
                    _logger.LogMessage("Exception in SerializeCompletedJobs " + e.Message);
                }
            }
            _logger.LogMessage("SerializeCompletedJobs Return");
        }

        private void DeSerializeCompletedJobs()
        {
            _logger.LogMessage("DeSerializeCompletedJobs");
            lock (_completedJobs)
            {
                if (File.Exists(_completedFile))
                {
                    try
                    {
                        using (FileStream fsIn = new FileStream(_completedFile, FileMode.Open))
                        {
                            XmlSerializer reader = new XmlSerializer(typeof(List<XMLJobStatus>));
                            _completedJobs = (List<XMLJobStatus>)reader.Deserialize(fsIn);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogMessage("Exception in DeSerializeCompletedJobs " + e.Message);
                    }
                }
            }
            _logger.LogMessage("DeSerializeCompletedJobs Return");
        }

        public void UpdateJobState(PTPluginInterface.IPTPluginJobStatus status)
        {
            _logger.LogMessage("Updating Job State of "+status.JobName + " to "+status.JobState);
            lock (_currentJobs)
            {
                XMLJobStatus foundJobStatus = null;
                // This is a linear search by JobName, and the first match wins, so if two records
                // share a name only the earlier one is updated.
                foreach (XMLJobStatus js in _currentJobs)
                {
                    if (js.JobName == status.JobName)
                    {
                        foundJobStatus = js;
                        break;
                    }
                }
                // A status for a name not in the current list, for example one already completed
                // and moved, is ignored and no file is written.
                if (foundJobStatus != null)
                {
                    _logger.LogMessage("Job " + status.JobName + " " + status.JobState);
                    foundJobStatus.JobState = status.JobState;
                    foundJobStatus.StatusString = status.StatusString;
                    foundJobStatus.Error = status.Error;

                    // Only these three exact strings count as finished. Any other state, such as
                    // "Waiting", just updates the record in place.
                    if ((status.JobState == "CompletedCancelled") || (status.JobState == "CompletedError") || (status.JobState == "CompletedSuccessfully"))
                    {
                        foundJobStatus.TimeCompleted = DateTime.Now;
                        _logger.LogMessage("Adding Completed Job to XML: " + foundJobStatus.JobName);
                        // The same object is moved, so the fields set above go with it into the
                        // completed list.
                        _completedJobs.Insert(0, foundJobStatus);
                        // The loop breaks right after Remove, so the list is not enumerated again
                        // after it has changed.
                        foreach (XMLJobStatus js in _currentJobs)
                        {
                            if (foundJobStatus.JobName == js.JobName)
                            {
                                _logger.LogMessage("Removing Current Job from XML: " + foundJobStatus.JobName);
                                _currentJobs.Remove(js);
                                break;
                            }
                        }
                    }
                    // Both files are rewritten on every accepted update, even when only the
                    // current record's fields changed.
                    SerializeCurrentJobs();
                    SerializeCompletedJobs();
                }
            }
            _logger.LogMessage("Updated Job State of " + status.JobName + " to " + status.JobState);
        }

        /// <summary>
        /// No existing record is checked for, so adding a name twice gives two records, and
        /// UpdateJobState will only find the first.
        /// </summary>
        public void AddJobToQueue(XMLJobStatus status)
        {
            lock (_currentJobs)
            {
                _logger.LogMessage("Adding Current Job to XML: " + status.JobName);
                _currentJobs.Add(status);
                // The record is on disk before the call returns, so a restart reloads it from the
                // current file.
                SerializeCurrentJobs();
                _logger.LogMessage("Added Current Job to XML: " + status.JobName);
            }
        }
    }

    [Serializable]
    public class XMLJobStatus  
    {
        /// <summary>
        /// This keeps DateTime's default value until UpdateJobState sets it to local time on
        /// completion.
        /// </summary>
        public DateTime TimeCompleted { get; set; }
        public string JobPath { get; set; }
        public string JobName { get; set; }  
        public string PluginFrom { get; set; } 
        public int Error { get; set; }    
        public string JobState { get; set; }   
        public string StatusString { get; set; }
    }
}
