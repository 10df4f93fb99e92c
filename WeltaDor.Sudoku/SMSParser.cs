using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

using Microsoft.WindowsMobile.PocketOutlook;
using Microsoft.WindowsMobile.PocketOutlook.MessageInterception;
using System.Runtime.InteropServices;

namespace WeltaDor.Sudoku {
    //------------------------------------------------------------------------
    public partial class SMSParser {
        /// <summary>
        /// GetLastError
        /// </summary>
        /// <returns></returns>
        [DllImport("coredll.dll")]
        public static extern uint GetLastError();

        [DllImport("coredll.dll")]
        public static extern IntPtr GetFocus();

        /// <summary>
        /// SendMessage
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="Message"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <returns></returns>
        [DllImport("coredll.dll")]
        public static extern int SendMessage(IntPtr hWnd, uint Message, uint wParam, uint lParam);


        /// <summary>
        /// Sms Rule Name
        /// </summary>
        private const string SMS_RULE_NAME = "WeltaDor.Sudoku";
        /// <summary>
        /// Sms Keyword
        /// </summary>
        private const string SMS_KEYWORD = "AVSSDKU";

        /// <summary>
        /// The folder is relative to the executable's own directory, and the trailing backslash
        /// lets a file name be appended directly.
        /// </summary>
        private const string SMS_DROP_PATH = "SMS Sudoku\\";

        /// <summary>
        /// time out for receiving new messages block
        /// </summary>
        private const int MAX_WAIT_TIME_MM = 2;
        /// <summary>
        /// The value is in seconds. _LoopInterval_ms turns it into milliseconds, so 2 gives 2000.
        /// </summary>
        private const int LOOP_INTERVAL_TIME_SS = 2;

        private const string CryptDll = "coredll.dll";
        private const string KernelDll = "coredll.dll";

        private string _ApplicationParam;
        private MessageInterceptor _SMSInterceptor;
        private MessageCondition _SMSFilter;

        private bool _IsProcessed = false;
        private bool _IsNextComing = false;
        
        private int _ExitCode = 0;

        /// <summary>
        /// Two minutes from MAX_WAIT_TIME_MM is added to the current time whenever a message says
        /// more parts follow.
        /// </summary>
        private TimeSpan _Maximum_WaitTime = new TimeSpan(0, MAX_WAIT_TIME_MM, 0);
        private DateTime _TerminateAt;
        private int _LoopInterval_ms = LOOP_INTERVAL_TIME_SS * 1000;

        /// <summary>
        /// framework shell Executable API
        /// </summary>
        private struct SHELLEXECUTEEX {
            //framework shell Executable params
            public uint cbSize;
            public uint fMask;
            public IntPtr hwnd;
            public IntPtr lpVerb;
            public IntPtr lpFile;
            public IntPtr lpParameters;
            public IntPtr lpDirectory;
            public int nShow;
            public IntPtr hInstApp;
            public IntPtr lpIDList;
            public IntPtr lpClass;
            public IntPtr hkeyClass;
            public uint dwHotKey;
            public IntPtr hIcon;
            public IntPtr hProcess;
        }

        //-------------------------------------------------------------------------
        //-------------------------------------------------------------------------
        #region Public_Members

        public SMSParser(string param) {
            Parameter = param;
            _TerminateAt = DateTime.Now.Add(_Maximum_WaitTime);
            if (InitializeSMSInterceptor()) {
                CheckForData();
            }
        }

        public string Parameter {
            set {
                _ApplicationParam = value;
            }
        }
        public int ExitCode {
            get {
                return _ExitCode;
            }
        }

        #endregion Public_Members
        //-------------------------------------------------------------------------	
        //=========================================================================
        //-------------------------------------------------------------------------
        #region Private_Members

        //-------------------------------------------------------------------------
        private void CheckForData() {
            // Keeps pumping the message queue every _LoopInterval_ms while the interceptor's
            // MessageReceived event runs. The loop ends when a handler or the setup sets
            // _IsProcessed, or when no further part came before _TerminateAt.
            while (!_IsProcessed && DateTime.Now < _TerminateAt) {
                Application.DoEvents();
                System.Threading.Thread.Sleep(_LoopInterval_ms);
            }

            // The interceptor is disposed before exit so this process no longer holds it.
            Dispose();
            Application.Exit();
        }

        //-------------------------------------------------------------------------
        private string GetApplicationPath() {
            //----------------------------------
            string applicationPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Location gives the full path of the executable, and this keeps only its directory.
            applicationPath = Path.GetDirectoryName(applicationPath);

            // Adds a trailing backslash so SMS_DROP_PATH can be concatenated straight onto the
            // result.
            if (!applicationPath.Substring(applicationPath.Length - 1).Equals("\\")) {
                applicationPath += "\\";
            }

            return applicationPath;
        }

        //-------------------------------------------------------------------------
        /// <summary>
        /// Writes the content to the file using the given file mode.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="fileContent"></param>
        /// <param name="mode"></param>
        /// <returns></returns>
        public bool Write(string fileName, StringBuilder fileContent, FileMode mode) {
            //-------------------------------------------------------
            FileStream fStream = null;
            StreamWriter sWriter = null;
            try {
                // With FileMode.Append, a missing file is created and an existing one is extended.
                // Any IO error is rethrown to the caller.
                fStream = new FileStream(fileName, mode, FileAccess.Write);
                sWriter = new StreamWriter(fStream);
                sWriter.Write(fileContent);
            } catch (Exception IoError) {
                throw IoError;
            } finally {
                // The writer is flushed and closed before the stream so buffered text reaches the
                // file.
                if (sWriter != null) {
                    sWriter.Flush();
                    sWriter.Close();
                }
                if (fStream != null) {
                    fStream.Close();
                }
            }

            // Returns true only when no exception escaped. Failures surface as exceptions, not as
            // false.
            return true;
        }

        /// <summary>
        /// ModifyFilename
        /// </summary>
        /// <param name="inFilename"></param>
        /// <returns></returns>
        private string ModifyFilename(string inFilename) {
            // Strips characters that are not allowed in file names, because sender names and IDs
            // from the message become part of the file name. An input made only of these
            // characters becomes an empty string.
            string outFilename = inFilename.Replace("\\", "").
                Replace("/", "").
                Replace(":", "").
                Replace("*", "").
                Replace("?", "").
                Replace("\"", "").
                Replace("<", "").
                Replace(">", "").
                Replace("|", "");
            return outFilename;

        }

        private bool InitializeSMSInterceptor() {
            try {
                // If the rule is already registered, this run attaches to it instead of creating a
                // new one.
                if (MessageInterceptor.IsApplicationLauncherEnabled(SMS_RULE_NAME)) {
                    ///initialize interceptor from the SMS rule registered on Windows Mobile device
                    _SMSInterceptor = new MessageInterceptor(SMS_RULE_NAME);

                    // A parameter containing U removes the registered rule and ends the run at
                    // once, without waiting for messages.
                    if (_ApplicationParam.IndexOf("U") >= 0) {
                        //disable SMS filter
                        _SMSInterceptor.DisableApplicationLauncher();

                        _IsProcessed = true;

                        return true;
                    }
                } else {
                    // When no rule exists, U has nothing to remove, so the run just ends.
                    if (_ApplicationParam.IndexOf("U") >= 0) {
                        _IsProcessed = true;
                        return true;
                    }

                    //create new instance of sms interceptor
                    _SMSInterceptor = new MessageInterceptor();
                    // NotifyAndDelete passes the message to this app and removes it from the
                    // inbox.
                    _SMSInterceptor.InterceptionAction = InterceptionAction.NotifyAndDelete;

                    //filter all SMS using a filter keyword (Optional)
                    _SMSFilter = new MessageCondition();
                    _SMSInterceptor.MessageCondition.CaseSensitive = false;
                    //MessageProperty.Body -> goint to filter our sms if our keyword was found in the Body of the SMS
                    _SMSFilter.ComparisonType = MessagePropertyComparisonType.Contains;
                    // The rule matches when the keyword appears anywhere in the body, not only at
                    // the start.
                    _SMSFilter.Property = MessageProperty.Body;
                    _SMSInterceptor.InterceptionAction = InterceptionAction.NotifyAndDelete;

                    //case sensitive filtering (important)
                    _SMSFilter.CaseSensitive = true;
                    //set the keyword to filter. The function will get read a new SMS only if this string was found in the SMS Body.
                    _SMSFilter.ComparisonValue = SMS_KEYWORD;

                    //set filter conditions on SMS interceptor.
                    //All new SMSs incoming will be checked for conditions
                    _SMSInterceptor.MessageCondition = _SMSFilter;

                    //register this applicaiton on Windows Mobile SMS Interceptor
                    _SMSInterceptor.EnableApplicationLauncher(SMS_RULE_NAME);
                }
            } catch (System.Exception smsSetupError) {
                // Setup failure is reported only through ExitCode. _IsProcessed is left unchanged.
                _ExitCode = -1;
                return false;
            }


            // Any non-empty parameter finishes after registration. Only a run with no parameter
            // stays and listens for messages.
            if (_ApplicationParam.Length > 0) {
                _IsProcessed = true;
                return true;
            }


            //wait for first incoming messages with keyword
            _SMSInterceptor.MessageReceived += new MessageInterceptorEventHandler(SMSParser_MessageReceived);

            return true;
        }

        //-------------------------------------------------------------------------
        public void Dispose() {
            //-------------------------------
            if (_SMSInterceptor != null) {
                // The registered launcher rule is separate from this object and stays in place
                // after disposal.
                _SMSInterceptor.Dispose();
            }
        }

        //-------------------------------------------------------------------------
        private void SMSParser_MessageReceived(object sender, MessageInterceptorEventArgs e) {
            // The rule only ever matches SMS, so the cast assumes an SmsMessage.
            SmsMessage smsMessage = (SmsMessage)e.Message;
            try {
                // Checked again here with a case-sensitive match, since the handler receives
                // whatever the interceptor delivers.
                if (smsMessage.Body.IndexOf(SMS_KEYWORD) >= 0)
                {
                    ProcessMessage_Sudoku(smsMessage);
                }
            } catch (Exception ex) {
                _ExitCode = -1;
            } finally {
                // A message marked as having more parts keeps the loop running for the next one.
                // Otherwise this message ends the run.
                if (!_IsNextComing) {
                    _IsProcessed = true;
                }
            }

            return;
        }

        private string notificationMsg;
        private string gTempFileName;
        private string gFileName;
        private string gSenderName;
        private bool g_FirstReceived;

        private bool ProcessMessage_Sudoku(SmsMessage smsMessage) {
            string folder = GetApplicationPath() + SMS_DROP_PATH;
            string filename;

            // Removes a "+1" country prefix from the sender, so "+15551234" becomes "5551234" in
            // the file name.
            string messageString, contactName = smsMessage.From.Name.Replace("+1", ""), uniqueID = "";
            string reqType = "", uploadData = "", quickRequest = "";
            string newLineSignal = "#";

            gSenderName = contactName;

            bool ok = false;
            try {
                messageString = smsMessage.Body;

                // Expected body: reqID!uniqueID!reqType!data!quick, for example
                // "AVSSDKU!42!P!data!Y". Fewer than five fields throws, and the error is recorded
                // in ExitCode; the flag is cleared first so such a message ends the run.
                _IsNextComing = false;
                string[] val = messageString.Split('!');
                string reqID = val[0];
                uniqueID = val[1];
                reqType = val[2];
                uploadData = val[3];
                quickRequest = val[4];

                // Only an exact, case-sensitive "Y" means more messages follow.
                _IsNextComing = quickRequest.Equals("Y");

                StringBuilder fileData = new StringBuilder();
                fileData.Append(uploadData);

                // Type P starts a puzzle, and "#" is appended after its data as a line separator.
                if (reqType.Equals("P"))
                {
                    g_FirstReceived = true;
                    fileData.Append(newLineSignal);
                }

                

                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                //inPhoneNumber remove special signals as request during write file for receiver
                contactName = ModifyFilename(contactName);
                uniqueID = ModifyFilename(uniqueID);
                // Gives one file per sender and puzzle ID, for example "5551234_42.sdk".
                gTempFileName = string.Format("{0}_{1}.sdk", contactName, uniqueID);
                filename = string.Format("{0}{1}", folder, gTempFileName);

                // P writes only when no file exists yet, and U writes only when one does. A
                // repeated P or an orphan U is ignored, and ok stays false.
                if ( ((reqType.Equals("P")) && (!File.Exists(filename))) ||
                    ((reqType.Equals("U")) && (File.Exists(filename)))
                    ) {
                    ok = Write(filename, fileData, FileMode.Append);
                }
            } catch (Exception Error) {
                _ExitCode = -1;

                ok = false;
            }

            if (_IsNextComing) {
                // Moves the deadline for the next part two minutes ahead from now.
                _TerminateAt = DateTime.Now.Add(_Maximum_WaitTime);
            }


            return (ok);
        }

        //-------------------------------------------------------------------------
        [DllImport("coredll")]
        private static extern int ShellExecuteEx(ref SHELLEXECUTEEX ex);
        bool ExecuteApp(string application, string parameter, bool wait) {
            //-------------------------------
            try {
                //------------------------------------------------------------------
                SHELLEXECUTEEX execInfo;

                //allocate memory for parameters

                var applicationByteLength = application.Length * 2 + 2;
                // 0x40 requests zero-filled memory, so the two extra bytes form the UTF-16 null
                // terminator.
                var applicationPtr = LocalAlloc(0x40, applicationByteLength);
                // Copies application.Length * 2 bytes, for example 12 for "abcdef", which leaves
                // the zeroed terminator in place.
                System.Runtime.InteropServices.Marshal.Copy(Encoding.Unicode.GetBytes(application), 0, applicationPtr, applicationByteLength - 2);

                var parameterByteLength = parameter.Length * 2 + 2;
                var parameterPtr = LocalAlloc(0x40, parameterByteLength);
                System.Runtime.InteropServices.Marshal.Copy(Encoding.Unicode.GetBytes(parameter), 0, parameterPtr, parameterByteLength - 2);

                execInfo = new SHELLEXECUTEEX();
                // 60 is the size of the structure with 4-byte fields: 15 fields times 4.
                execInfo.cbSize = 60;
                execInfo.dwHotKey = 0;
                execInfo.fMask = 0;
                execInfo.hIcon = System.IntPtr.Zero;
                execInfo.hInstApp = System.IntPtr.Zero;
                execInfo.hProcess = System.IntPtr.Zero;
                execInfo.lpClass = System.IntPtr.Zero;
                execInfo.lpDirectory = System.IntPtr.Zero;
                execInfo.lpIDList = System.IntPtr.Zero;
                execInfo.lpParameters = parameterPtr;
                execInfo.lpVerb = System.IntPtr.Zero;
                execInfo.nShow = 0;

                execInfo.lpFile = applicationPtr;

                // The result is not checked. ExecuteApp returns true whenever no managed exception
                // occurs.
                ShellExecuteEx(ref execInfo);

                //-------------------------------
                //free data
                LocalFree(applicationPtr);
                // Both buffers are freed only on the normal path. An exception before this point
                // skips the LocalFree calls.
                LocalFree(parameterPtr);

            } catch (Exception e) {
                return false;
            }
            return true;
        }

        [DllImport("coredll")]
        private static extern IntPtr LocalAlloc(int flags, int size);

        [DllImport("coredll")]
        private static extern void LocalFree(IntPtr ptr);


        #endregion Private_Members
        //-------------------------------------------------------------------------	
    }
}
