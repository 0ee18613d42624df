using System;

namespace ValdaRix.Utilities
{
    /// <summary>
    /// Class used to store specific message data for the logging activity
    /// </summary>
    public class LogEntry
    {
        /// <summary>
        /// Different types of log messages
        /// </summary>
        public enum LogMessageType
        {            
            /// <summary>
            /// Critical error message.
            /// </summary>
            Critical = 1,
            /// <summary>
            /// Error message.
            /// </summary>
            Error = 2,
            /// <summary>
            /// Warning message.
            /// </summary>
            Warning = 4,
            /// <summary>
            /// Informational messaage.
            /// </summary>
            Information = 8,
            ///<summary>
            /// Verbose/debug message.
            /// </summary>
            Verbose = 16,
            /// <summary>
            /// Start event.
            /// </summary>
            Start = 256,
            /// <summary>
            /// Stop event.
            /// </summary>
            Stop = 512,
        }

        // Every of these fields are used separately in LogWriter.LogMessage(LogEntry entry)
        // thru entry.FieldName property access.
        private string message = string.Empty;
        /// <summary>
        /// Every instance field below is copied into LogWriter output or into the formatted
        /// strings.
        /// </summary>
        private string title = string.Empty;
        private long gcTotalMemory;
        private long pkidMasterStudy;
        private string machineName = String.Empty;
        private string osVersion = string.Empty;
        private string browserVersion = string.Empty;
        private string slVersion = string.Empty;
        private string libVersion = string.Empty;
        /// <summary>
        /// MaxValue is replaced in the constructor, so an entry that has been built never keeps it.
        /// </summary>
        private DateTime timeStamp = DateTime.MaxValue;
        private DateTime timeStampUTC = DateTime.MaxValue;
        private LogMessageType eventType = LogMessageType.Information;
        private string threadName = String.Empty;
        
        // userID ( nameOfUser (name of simulated user) ).
        private string userID = string.Empty;
        private string userName = string.Empty;
        /// <summary>
        /// The static fields below are shared by all entries, and the Registered values are used by
        /// the shorter constructors.
        /// </summary>
        private static string _libVersion = string.Empty;
        private static string _osVersion = string.Empty;
        private static string _slVersion = string.Empty;
        private static string _browserVersion = string.Empty;
        private static string _registeredUserID = string.Empty;
        private static string _registeredUserName = string.Empty;
        /// <summary>
        /// Zero means no study has been registered yet.
        /// </summary>
        private static long _registeredPKIDStudy = 0;
        private static string _registeredStudyConfirmationCode = string.Empty;

        // studyInstanceUID ( accessionNumber of Study ).
        private string studyConfirmationCode = string.Empty;

        /// <summary>
        /// This runs once per AppDomain from the static constructor, so the version strings stay
        /// the same for every entry.
        /// </summary>
        private static void InitLogInfo()
        {
            // This is the only working way to find out one's own assembly
            // from one-self :).
            System.Reflection.Assembly currentAssembly =
                System.Reflection.Assembly.GetExecutingAssembly();

            // The full name is parsed again here only to read the Version.
            System.Reflection.AssemblyName assemblyName =
                new System.Reflection.AssemblyName(currentAssembly.FullName);

            _libVersion = assemblyName.Version.ToString(3);
            _osVersion = System.Environment.OSVersion.ToString();
            // This is the runtime version, not an OS or browser version, though the output labels
            // it "Silverlight".
            _slVersion = System.Environment.Version.ToString();
            _browserVersion = "Native";
        }

        static LogEntry()
        {
            // The static fields must be filled before any constructor copies them into an
            // instance.
            InitLogInfo();
        }

        /// <summary>
        /// Ctor for LogEntry, using the registered user and study values.
        /// </summary>
        /// <param name="messageType">The type of log message. This should be one of the
        /// values of the LogEntry.LogMessageType enum.</param>
        /// <param name="message">The messgae to log.</param>
        public LogEntry(LogMessageType messageType, object message) :
            this(messageType, String.Empty, message, _registeredUserID, _registeredUserName, _registeredPKIDStudy, _registeredStudyConfirmationCode)
        {
            // EMPTY CONSTRUCTOR TO FIND OLD RESIDENS ON CALLS OF THIS TYPE    
        }

        /// <summary>
        /// Ctor for LogEntry.
        /// </summary>
        /// <param name="messageType">The type of log message. This should be one of the
        /// values of the LogEntry.LogMessageType enum.</param>
        /// <param name="title">The title/category of the log message.</param>
        /// <param name="message">The messgae to log.</param>        
        public LogEntry(LogMessageType messageType, object title, object message) :
            this(messageType, title, message, _registeredUserID, _registeredUserName, _registeredPKIDStudy, _registeredStudyConfirmationCode)
        {
            // EMPTY CONSTRUCTOR TO FIND OLD RESIDENS ON CALLS OF THIS TYPE
        }

        /// <summary>
        /// Ctor for LogEntry.
        /// </summary>
        /// <param name="messageType">The type of log message. This should be one of the
        /// values of the LogEntry.LogMessageType enum.</param>
        /// <param name="title">The title/category of the log message.</param>
        /// <param name="message">The messgae to log.</param>
        /// <param name="userID">User identification (index)</param>
        /// <param name="userName">User name</param>
        /// <param name="pkidStudy">Study identification (index)</param>
        /// <param name="studyConfirmationCode">Study confirmation code.</param>
        public LogEntry(LogMessageType messageType, object title, object message, string userID, string userName, long pkidStudy, string studyConfirmationCode)
        {
            // The registered user and study values are copied now, so a later Register call does
            // not change this entry.
            eventType = messageType;
            // A null title or message throws here, because ToString is called with no null check.
            this.title = title.ToString();
            this.message = message.ToString();
            this.userID = userID;
            this.userName = userName;
            this.pkidMasterStudy = pkidStudy;
            this.studyConfirmationCode = studyConfirmationCode;

            libVersion = _libVersion;
            osVersion = _osVersion;
            slVersion = _slVersion;
            browserVersion = _browserVersion;
            timeStamp = DateTime.Now;
            // The UTC time is taken from the same local time, so both stamps mark the same moment.
            timeStampUTC = timeStamp.ToUniversalTime();

            // False means no collection is forced, so the number is an estimate that may include
            // garbage not yet collected.
            gcTotalMemory = GC.GetTotalMemory(false);
            // Unnamed threads fall back to the managed thread id, so the field is never null.
            threadName = System.Threading.Thread.CurrentThread.Name == null ?
                System.Threading.Thread.CurrentThread.ManagedThreadId.ToString() :
                System.Threading.Thread.CurrentThread.Name;
        }

        /// <summary>
        /// Formatted string describing the current LogEntry.
        /// </summary>
        /// <returns>A formatted string.</returns>
        public override string ToString()
        {
            // The current culture is used, so dates and numbers differ between machines.
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                "Timestamp: {0} (UTC: {1})\nType: {2}\nTitle: {3}\nMessage: {4}\nUser: {5}({6})\nStudy: {7}({8})\nThread: {9}\nMemory: {10}\nOS: {11}\nSilverlight: {12}\nLibrary: {13}\nBrowser: {14}", 
                timeStamp, timeStampUTC, eventType, title, message, userName, userID, pkidMasterStudy, studyConfirmationCode, threadName, gcTotalMemory,
                osVersion, slVersion, libVersion, browserVersion);
        }

        /// <summary>
        /// Formatted string describing the current LogEntry with all possible information.
        /// </summary>
        /// <returns>A formatted string.</returns>
        public string ToLongString()
        {
            // This gives the same output as ToString.
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                "Timestamp: {0} (UTC: {1})\nType: {2}\nTitle: {3}\nMessage: {4}\nUser: {5}({6})\nStudy: {7}({8})\nThread: {9}\nMemory: {10}\nOS: {11}\nSilverlight: {12}\nLibrary: {13}\nBrowser: {14}",
                timeStamp, timeStampUTC, eventType, title, message, userName, userID, pkidMasterStudy, studyConfirmationCode, threadName, gcTotalMemory,
                osVersion, slVersion, libVersion, browserVersion);
        }

        /// <summary>
        /// Formatted string describing the current LogEntry with important information.
        /// </summary>
        /// <returns>A formatted string.</returns>
        public string ToShortString()
        {
            // The short form leaves out the UTC time, thread, memory and version fields.
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                "Timestamp: {0}\nType: {1}\nTitle: {2}\nMessage: {3}\nUser: {4}({5})\nStudy: {6}({7})",
                timeStamp, eventType, title, message, userName, userID, pkidMasterStudy, studyConfirmationCode);
        }

        /// <summary>
        /// Gets the log message.
        /// </summary>
        public string Message
        {
            get
            {
                return message;
            }
            set
            {
                // Unlike most fields, the message, title and machine name can be changed after
                // construction.
                message = value;
            }
        }

        /// <summary>
        /// Gets the log title/category.
        /// </summary>
        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
            }
        }

        /// <summary>
        /// Gets the log machine name.
        /// </summary>
        public string MachineName
        {
            get
            {
                return machineName;
            }
            set
            {
                machineName = value;
            }
        }

        /// <summary>
        /// Gets the current OS information.
        /// </summary>
        public string OsVersion
        {
            get
            {
                return osVersion;
            }
        }

        /// <summary>
        /// Gets the current browser information.
        /// </summary>
        public string BrowserVersion
        {
            get
            {
                return browserVersion;
            }
        }

        /// <summary>
        /// Gets the current Silverlight version.
        /// </summary>
        public string SlVersion
        {
            get
            {
                return slVersion;
            }
        }

        /// <summary>
        /// Gets the current library version
        /// </summary>
        public string LibVersion
        {
            get
            {
                return libVersion;
            }
        }

        /// <summary>
        /// Gets the current GC total memory (managed code only?).
        /// </summary>
        public long GcTotalMemory
        {
            get
            {
                return gcTotalMemory;
            }
        }

        /// <summary>
        /// Gets the time stamp of the log entry.
        /// </summary>
        public DateTime TimeStamp
        {
            get
            {
                return timeStamp;
            }
        }

        /// <summary>
        /// Gets the UTC time stamp of the log entry.
        /// </summary>
        public DateTime TimeStampUTC
        {
            get
            {
                return timeStampUTC;
            }
        }

        /// <summary>
        /// Gets the message type.
        /// </summary>
        public LogMessageType EventType
        {
            get
            {
                return eventType;
            }
        }

        /// <summary>
        /// Gets the current thread name.
        /// </summary>
        public string ThreadName
        {
            get
            {
                return threadName;
            }
        }


        /// <summary>
        /// Gets UserID.
        /// </summary>
        public string UserID
        {
            get
            {
                return userID;
            }
        }


        /// <summary>
        /// Gets the user.
        /// </summary>
        public string UserName
        {
            get
            {
                return userName;
            }
        }

        /// <summary>
        /// Gets the identification (index) of the study we're currently working on.
        /// </summary>
        public long PkidMasterStudy
        {
            get
            {
                return pkidMasterStudy;
            }
        }

        /// <summary>
        /// Gets the StudyInstanceUID of the current study.
        /// </summary>
        public string StudyConfirmationCode
        {
            get
            {
                return studyConfirmationCode;
            }
        }


        /// <summary>
        /// Gets or sets UserID.
        /// </summary>
        public static string RegisteredUserID
        {
            get
            {
                return _registeredUserID;
            }
            set
            {
                // Changes here affect only entries created afterwards.
                _registeredUserID = value;
            }
        }
        
        /// <summary>
        /// Gets or sets name of the Logged In User.
        /// </summary>
        public static string RegisteredUserName
        {
            get
            {
                return _registeredUserName;
            }
            set
            {
                _registeredUserName = value;
            }
        }

        /// <summary>
        /// Gets or sets the identification (index) of the study we're currently working on.
        /// </summary>
        public static long RegisteredPKIDStudy
        {
            get
            {
                return _registeredPKIDStudy;
            }
            set
            {
                // The new value is picked up only by entries created after this setter runs.
                _registeredPKIDStudy = value;
            }
        }

        /// <summary>
        /// Gets or sets the StudyInstanceUID of the current study.
        /// </summary>
        public static string RegisteredStudyConfirmationCode
        {
            get
            {
                return _registeredStudyConfirmationCode;
            }
            set
            {
                _registeredStudyConfirmationCode = value;
            }
        }
    }
}
