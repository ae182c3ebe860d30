using System;
using System.Diagnostics;

namespace FlatFilePlugin
{
    class Logger
    {
        #region SingletonCode

        /// <summary>
        /// Double-checked locking; volatile keeps another thread from seeing a half-built instance
        /// through the unlocked first check.
        /// </summary>
        private static volatile Logger _instance;
        private static object syncRoot = new Object();

        public static Logger Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (syncRoot)
                    {
                        if (_instance == null)
                            _instance = new Logger();
                    }
                }

                return _instance;
            }
        }

        #endregion

        /// <summary>
        /// Static, so every caller of Instance shares one source and its listeners.
        /// </summary>
        private static TraceSource mySource = new TraceSource("FlatFilePlugin");

        private Logger()
        {
        }
        /// <summary>
        /// Each call adds another file listener, so calling this twice writes every message to both
        /// files.
        /// </summary>
        public void SetupLogger(string logFile)
        {
            //Set the level of tracing that is allowed by the switch, or the application. 
            //SourceLevels.Error does not permit SourceLevels.Warning, SourceLevels.Information, or SourceLevels.Verbose to be traced.
            mySource.Switch = new SourceSwitch("sourceSwitch", "Error");

            //Remove the Default TraceListener instance. 
            mySource.Listeners.Remove("Default");
            //Create a text writer trace-listener and add it to the collection.
            TextWriterTraceListener myListener = new
            TextWriterTraceListener(logFile);
            //Set the filter for the source.
            myListener.Filter = new EventTypeFilter(SourceLevels.Error);
            // The filter passes only Error events, so everything must be logged as Error to reach
            // the file.
            mySource.Listeners.Add(myListener);

            //Set the level of tracing that is allowed by the switch, or the application.
            mySource.Switch.Level = SourceLevels.All;
        }

        public void LogMessage(string message)
        {
           // Every message goes out as Error, whatever its meaning, because only Error passes the
           // listener filter.
           mySource.TraceEvent(TraceEventType.Error, 1, message);
           mySource.Flush();
        }
    }
}
