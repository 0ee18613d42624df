namespace ValdaRix.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    
    /// <summary>
    /// Contains values to use for local logging, in place of external logging for release versions
    /// </summary>
    public class LogWriter 
    {
        /// <summary>
        /// Logging thru queued entries FIFO-buffered locations (_logEntries)
        /// </summary>
        private static Queue<LogEntry> _logEntries = new Queue<LogEntry>();
        
        /// <summary>
        /// Logging thru queued entries FIFO-locking object (_logEntries)
        /// </summary>
        private static object _logLockObject = new Object();

        /// <summary>
        /// Current log-FileName { Day-based } value
        /// </summary>
        private static string _currentLogFileName = String.Empty;
        
        /// <summary>
        /// Current log-FileName { Session-based number } value (each start of Current Executing Assembly)
        /// </summary>
        private static int _currentLogFileNumber = 0;
        
        /// <summary>
        /// Current log-File { Full-Path } value
        /// </summary>
        private static string _currentLogFilePathAndName = string.Empty;

        /// <summary>
        /// Current log-File folder location parameter
        /// </summary>
        private static string _logFileLocation = string.Empty;
        
        /// <summary>
        /// Threshold value if Logging utilize FIFO-queue functionality in MemoryBuffer
        /// </summary>
        private static bool _useLogQueue = false;
        
        /// <summary>
        /// Maximum number of LogEntries in MemoryBuffer if specified 
        /// </summary>
        private static int _maxLogEntries = 50;

        /// <summary>
        /// Static Randomize-variable, used for AccessDeniedRetryPattern (thread-safe, shared by every writer)
        /// </summary>
        private static Random _rand = Random.Shared;
       
        /// <summary>
        /// Singleton-based Current instance of LogWriter
        /// </summary>
        private static LogWriter _currentLogWriter = null;

        /// <summary>
        /// Gets the complete file path of and name of the current log file.
        /// </summary>
        public static string CurrentLogFilePathAndName
        {
            get
            {
                return _currentLogFilePathAndName;
            }
        }

        /// <summary>
        /// Gets or sets the path to the log folder location ie. FileLocation
        /// </summary>
        public static string LogFileLocation
        {
            get
            {
                return _logFileLocation;
            }
            set
            {
                _logFileLocation = value;
            }
        }

        /// <summary>
        /// Gets or sets the queue of log entries in MemoryBuffer feature
        /// </summary>
        public Queue<LogEntry> LogEntries
        {
            get
            {
                return _logEntries;
            }
            set
            {
                // The getter and setter act on the static queue shared by every LogWriter.
                if (_logEntries != value)
                {
                    _logEntries = value;                    
                }
            }
        }

        /// <summary>
        /// Gets or sets whether to use the log queue or not.
        /// </summary>
        public static bool UseLogQueue
        {
            get
            {
                return _useLogQueue;
            }
            set
            {
                _useLogQueue = value;
            }
        }

        /// <summary>
        /// Logs a message with the specified type.
        /// </summary>
        /// <param name="messageType">The type of log message. This should be one of the
        /// values of the LogEntry.LogMessageType enum.</param>
        /// <param name="message">The messgae to log.</param>
        public static void LogMessage(LogEntry.LogMessageType messageType, object message)
        {
            // This overload has an empty title and uses the registered user and study values.
            LogMessage(new LogEntry(messageType, message));

        }

        /// <summary>
        /// Logs a message.
        /// </summary>
        /// <param name="messageType">The type of log message. This should be one of the
        /// values of the LogEntry.LogMessageType enum.</param>
        /// <param name="title">The title/category of the log message.</param>
        /// <param name="message">The messgae to log.</param>
        public static void LogMessage(LogEntry.LogMessageType messageType, object title, object message)
        {
            // This overload uses the registered user and study values.
            LogMessage(new LogEntry(messageType, title, message));
        }

        /// <summary>
        /// Logs an already instantiated LogEntry by creating new workingdirectory if needed and
        /// using FIFO-memorybuffer if specified { MaxLogsizeFIFO }
        /// </summary>
        /// <param name="logEntry">The log entry to log.</param>
        public static void LogMessage(LogEntry logEntry)
        {
            // If to write "thru memory" queue
            if (_useLogQueue)
            {                
                // Lock the queue while writing to prevent contention for the log file.
                lock (_logLockObject)
                {                    
                    // If buffer has reached applied limitation
                    if (_logEntries.Count >= _maxLogEntries)
                    {
                        // A single entry is dropped before each add, so the queue settles at
                        // _maxLogEntries, e.g. 50 entries with the default of 50.
                        _logEntries.Dequeue();
                    }
            
                    // And then add item to queue
                    _logEntries.Enqueue(logEntry);
                }
            }
            
            // Check if path location has been stated before logging with very first logItem            
            if (_logFileLocation != string.Empty)
            {
                // Setup is locked so that two first calls at once run it only once
                lock (_logLockObject)
                {
                    // If log-filePathAndName has not been set previously -- create unique value until AppDomain lives
                    if (_currentLogFilePathAndName == String.Empty)
                    {
                        // This block runs only once per AppDomain, until the file path is set.
                        try
                        {
                            // Maybe already created in a previous run, hence create and also delete older logfiles
                            Directory.CreateDirectory(_logFileLocation);
                        }
                        finally
                        {
                            // Delete all log-files found in directory (L<date>_<number>.txt) and no other file;
                            // a folder that could not be made is skipped, and its error goes on to the caller
                            foreach (string file in Directory.Exists(_logFileLocation) ? Directory.GetFiles(_logFileLocation, "L????????_*.txt") : new string[0])
                            {
                                File.Delete(file);
                            }
                        }

                        // Add DateTime-string to logfile-name as file-name, hence unique across time domain
                        _currentLogFileName = DateTime.Now.ToString("yyyyMMdd");                    
                    
                        // Spoofing the do-while-Assertion from Port for safe indexing
                        bool needNewLogFile = true;
                        // The loop body always runs exactly once, so the file number is always 1 in
                        // practice, e.g. L20091027_01.txt.
                        while (needNewLogFile)
                        {
                            // Add number-char-sequentially number to handle multiple logcreation during runtime 
                            // of result ...\LogBasePath\L(Date)_(SequenceNo).txt --> L20091027_01.txt
                            _currentLogFilePathAndName = Path.Combine(_logFileLocation, string.Format("L{0}_{1:00}.txt", _currentLogFileName, ++_currentLogFileNumber));
                            // Any later write in the AppDomain goes to this file, even after midnight.
                            needNewLogFile = false;
                        }
            
                    }
                }

                // Perform writing to disk
                // Retries with a random delay when the file is locked by another writer
                FileStream fs = null;
                // The file is opened, written and closed for each entry, so no handle stays open
                // between calls.
                StreamWriter sw = null;
                string logEntriesString = "{0}\t{1}\t{2}\t{3}";
                // Only the time, type, title and message go to disk; the other fields are kept
                // only in the queue.
                logEntriesString = string.Format(logEntriesString, logEntry.TimeStamp, logEntry.EventType, logEntry.Title, logEntry.Message);

                // SafeHandled Performlock in "Unsafe" Generics
                for(int performLock = 0; performLock < 100; performLock++)
                {
                    try
                    {                               
                        // FileShare.None blocks other writers, which makes them fail and retry the
                        // loop.
                        fs = (new FileStream(_currentLogFilePathAndName, FileMode.Append, FileAccess.Write, FileShare.None));
                        sw = new StreamWriter(fs);
                        sw.WriteLine(logEntriesString);
                        sw.Flush();
                        sw.Close();
                        sw = null;
                        fs = null;
                    }
                    catch (Exception)
                    {                        
                        // Close what a failed write left open, so the next try can open the file again
                        try
                        {
                            if (fs != null)
                            {
                                fs.Dispose();
                            }
                        }
                        catch (Exception)
                        {
                        }
                        fs = null;
                        sw = null;
                        // The delay is 0 to 99 ms; after 100 failed tries the entry is dropped
                        // without any error.
                        Thread.Sleep(_rand.Next(100));
                        continue;                              
                    }
                    // This break runs only after a successful write, because the catch continues
                    // the loop.
                    break;
                }
            }            
        }

        /// <summary>
        /// Registers the current user-id with the log writer.
        /// </summary>
        /// <param name="userID">User ID.</param>
        public static void RegisterUserID(string userID)
        {
            LogEntry.RegisteredUserID = userID;
        }

        /// <summary>
        /// Registers the current user with the log writer.
        /// </summary>
        /// <param name="userName">User name.</param>
        public static void RegisterUserName(string userName)
        {
            LogEntry.RegisteredUserName = userName;
        }

        /// <summary>
        /// Registers the study-confirmation code with the log writer.
        /// </summary>
        /// <param name="studyConfirmationCode">Study confirmation code.</param>
        public static void RegisterStudyConfirmationCode(string studyConfirmationCode)
        {
            LogEntry.RegisteredStudyConfirmationCode = studyConfirmationCode;
        }

        /// <summary>
        /// Registers the study PKID with the log writer.
        /// </summary>
        /// <param name="pkidStudy">Study PK identification.</param>
        public static void RegisterStudyPKID(long pkidStudy)
        {
            LogEntry.RegisteredPKIDStudy = pkidStudy;
        }

        /// <summary>
        /// Initializes a new instance of the LogWriter class and registers it
        /// as the current instance if none exists yet.
        /// </summary>
        public LogWriter()
        {
            // Only the first instance becomes current; later instances do not replace it.
            if (_currentLogWriter == null)
            {
                _currentLogWriter = this;
            }
        }

        /// <summary>
        /// Gets the singleton instance of LogWriter.
        /// </summary>
        public static LogWriter Current
        {
            get
            {
                if (_currentLogWriter == null)
                {
                    // This check is not locked, so two threads could each create an instance.
                    _currentLogWriter = new LogWriter();
                }
                return _currentLogWriter;
            }
        }

        /// <summary>
        /// Not implemented - create new window containing selected log entries.
        /// </summary>
        public static void CreateLogWindowPopup()
        {
            return;
        }
    }
}
