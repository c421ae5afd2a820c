/*
 * Runs one background instance per machine, gated by a global named mutex. On CLR 4 or later it
 * first forces each of three config files to carry a startup section asking for the v4.0 runtime,
 * and ends early if its own file had to change. Otherwise it opens a WCF named-pipe service and
 * sits in a Windows Forms message loop with no form. Once the loop goes idle or a 10-second timer
 * fires, a second global mutex is taken to mark the instance ready, retried until it succeeds, and
 * each try also hooks the exit of the parent process, which makes the host call Environment.Exit.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using System.Timers;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml;

namespace IBuEngHost
{
    static class Program
    {
        public delegate void InitServiceDelegate();

        /// <summary>
        /// Both names get the Global\ prefix where they are used, so the kernel object is shared by
        /// every session on the machine, not only by the current user session.
        /// </summary>
        private const string kAppMutex = "Intuit.IBuEngHost.Exe";
        private const string kAppInitializedMutex = "Intuit.IBuEngHost.Initialized";

        /// <summary>
        /// Set only by CreateInitializedMutex once this process creates and owns the initialized
        /// mutex; null means not yet marked ready. Main's finally releases and closes it.
        /// </summary>
        static Mutex s_appInitializedMutex = null;
        /// <summary>
        /// Guards creation of s_appInitializedMutex, because CreateInitializedMutex runs both on
        /// the UI thread (OnIdle) and on a thread-pool thread (the timer).
        /// </summary>
        static object s_lock = new object();
        /// <summary>
        /// One-shot retry timer; CreateInitializedMutex success disposes it and sets this back to
        /// null.
        /// </summary>
        static System.Timers.Timer s_initializedTimer = null;
        /// <summary>
        /// Stays false while no parent process is found, so every later MonitorParent call searches
        /// again.
        /// </summary>
        static bool s_parentMonitored = false; // Is true once the parent has been Monitored

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                try
                {
                    bool createdNew = false;

                    // Granting the World SID full control lets processes running under other
                    // accounts open the same named mutex.
                    MutexSecurity ms = new MutexSecurity();
                    MutexAccessRule rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
                    ms.AddAccessRule(rule);

                    // initiallyOwned is true, so createdNew tells whether this process made the
                    // mutex and owns it; false means another instance already holds it and this
                    // process simply falls through and exits.
                    using (Mutex mutex = new Mutex(true, @"Global\" + kAppMutex, out createdNew, ms))
                    {
                        if (createdNew)
                        {
                            Application.EnableVisualStyles();
                            Application.SetCompatibleTextRenderingDefault(false);

                            try
                            {

                                // Registered first, so failures in the config and service setup
                                // below are also logged by UnhandledExceptionHandler.
                                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);

                                #region diagnose Version issues

                                string assemblyVersion = "1.52.21.4001";
                                string osInfo = Environment.OSVersion.VersionString;
                                string clrVersion = Environment.Version.ToString();
                                // Major is 2 on the older CLR and 4 on CLR 4, so this branch runs
                                // only under the newer runtime.
                                if (Environment.Version.Major > 3)
                                {
                                    //Make sure you have the right config
                                    //We are assuming only two possibilites of OS versions here. i.e < 3 and > 3   
                                    string configPath = ProgramFilesx86() + @"\Common Files\Intuit\DataProtect\IntuitDataProtect.exe.config";
                                    // Try getting through the path...may throw an error...will get caught by the try-catch block.
                                    UpdateConfig(configPath);
                                    // The first two results are ignored; only a change to this
                                    // host's own file stops startup.
                                    configPath = ProgramFilesx86() + @"\Common Files\Intuit\DataProtect\QBIDPService.exe.config";
                                    // Try getting through the path...may throw an error...will get caught by the try-catch block.
                                    UpdateConfig(configPath);
                                    configPath = ProgramFilesx86() + @"\Common Files\Intuit\DataProtect\IBuEngHost.exe.config";
                                    // Try getting through the path...may throw an error...will get caught by the try-catch block.
                                    if (UpdateConfig(configPath))
                                    {
                                        Logger.WriteToLog("Fixed the app.config.");
                                        // The throw jumps to the catch below, which logs it, then
                                        // the finally releases the mutex and Main returns. The
                                        // process ends because a .NET app reads its config file
                                        // only at startup, so the rewritten file takes effect on
                                        // the next launch.
                                        throw new Exception("Fixed up the app.config file to accomodate for .NET 4.0 env");
                                    }
                                }
                                Logger.WriteToLog("*** App Start ***\nVersion: {0}, WindowsOS: {1}, .NET: {2}", assemblyVersion, osInfo, clrVersion, Logger.OLBULogLevel.INFO);

                                #endregion

                                // From here on, whenever Logger raises LogException,
                                // OnLogException tries to forward the error to the current WCF
                                // caller.
                                Logger.LogException += new Logger.LogExceptionHandler(OnLogException);

                                // Invoke on a delegate is synchronous, so the service is fully
                                // opened on this thread before the message loop starts.
                                InitServiceDelegate initServiceDelegate = new InitServiceDelegate(intializeService);

                                // Initialize the parent watchdog
                                MonitorParent();

                                initServiceDelegate.Invoke();

                                // Idle fires once the message loop started by Application.Run has
                                // emptied its queue, which gives the first chance to mark the
                                // instance ready.
                                Application.Idle += OnIdle;

                                // AutoReset is false, so the timer fires once after 10,000 ms;
                                // InitializedTimerCallback restarts it on failure, giving a retry
                                // every 10 seconds until the mutex is created.
                                s_initializedTimer = new System.Timers.Timer();
                                s_initializedTimer.AutoReset = false;
                                s_initializedTimer.Elapsed += new ElapsedEventHandler(InitializedTimerCallback);
                                s_initializedTimer.Interval = 10000;
                                s_initializedTimer.Start();

                                // With no form, this loop never ends by itself; the shown way out
                                // is Environment.Exit in parentProcess_Exited or intializeService.
                                Application.Run();
                            }
                            catch (Exception ex)
                            {
                                #region diagnose System.ServiceModel issue. Try to update IBu.app.config file
                                // A missing assembly whose name contains ServiceModel, such as the
                                // WCF assembly failing to load, leads to all three config files
                                // being rewritten, with results ignored; the host still shuts down
                                // below.
                                if (ex is System.IO.FileNotFoundException && (ex as System.IO.FileNotFoundException).FileName.Contains("ServiceModel"))
                                {
                                    Logger.WriteToLog("Fixing the app.config.");
                                    string configPath = ProgramFilesx86() + @"\Common Files\Intuit\DataProtect\IntuitDataProtect.exe.config";
                                    //Try getting through the path...may throw an error...will get caught by the try-catch block.
                                    UpdateConfig(configPath);
                                    configPath = ProgramFilesx86() + @"\Common Files\Intuit\DataProtect\QBIDPService.exe.config";
                                    UpdateConfig(configPath);
                                    configPath = ProgramFilesx86() + @"\Common Files\Intuit\DataProtect\IBuEngHost.exe.config";
                                    UpdateConfig(configPath);
                                }

                                #endregion

                                Logger.WriteToLog("ERROR running IBuEngHost.exe, shutting down.", ex);
                            }
                            finally
                            {
                                // Releases ownership taken by the constructor before the using
                                // block disposes the handle, so a later instance can create the
                                // mutex anew.
                                mutex.ReleaseMutex();
                            }
                        }
                        else
                        {
                            // Multiple runs of this process is expected when the thread lock fails to get the mutex ownership first for the first time.
                        }
                    }
                }

                catch (Exception ev)
                {
                    Logger.WriteToLog("ERROR creating mutex for IBuEngHost.exe, shutting down.", ev);
                }
            }
            finally
            {
                // Runs even when the outer mutex could not be made; the initialized mutex is
                // non-null only if this process created it.
                if (s_appInitializedMutex != null)
                {
                    s_appInitializedMutex.ReleaseMutex();
                    s_appInitializedMutex.Close();
                }
            }
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            Logger.WriteToLog("In App.OnIdle", Logger.OLBULogLevel.TRACE);

            // Unsubscribes after success so later idle passes do no work; on failure the handler
            // stays attached and retries on the next idle.
            if (CreateInitializedMutex())
            {
                Application.Idle -= OnIdle;
            }
        }

        private static void InitializedTimerCallback(object sender, ElapsedEventArgs args)
        {
            Logger.WriteToLog("In InitializedTimerCallback", Logger.OLBULogLevel.TRACE);

            // Runs on a thread-pool thread. On success the timer is torn down; otherwise Start
            // rearms it for another 10,000 ms, because AutoReset is false.
            if (CreateInitializedMutex())
            {
                s_initializedTimer.Stop();
                s_initializedTimer.Dispose();
                s_initializedTimer = null;
            }
            else
            {
                s_initializedTimer.Start();
            }
        }

        /// <summary>
        /// Returns true once this process owns the initialized mutex. The null check is repeated
        /// inside the lock so two threads entering together create at most one mutex. Once a call
        /// succeeds, later calls skip straight to the return.
        /// </summary>
        private static bool CreateInitializedMutex()
        {
            Logger.WriteToLog("Starting CreateInitializedMutex", Logger.OLBULogLevel.TRACE);

            if (s_appInitializedMutex == null)
            {
                lock (s_lock)
                {
                    try
                    {
                        if (s_appInitializedMutex == null)
                        {
                            Logger.WriteToLog("Creating app initialized mutex", Logger.OLBULogLevel.INFO);

                            bool createdNew = false;

                            MutexSecurity ms = new MutexSecurity();
                            MutexAccessRule rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
                            ms.AddAccessRule(rule);

                            // initiallyOwned is true, so when createdNew is true this thread owns
                            // the new mutex; when false another process already marked itself
                            // ready.
                            Mutex mutex = new Mutex(true, @"Global\" + kAppInitializedMutex, out createdNew, ms);

                            if (createdNew)
                            {
                                s_appInitializedMutex = mutex;

                                Logger.WriteToLog("Success creating initialized mutex", Logger.OLBULogLevel.TRACE);
                            }
                            else
                            {
                                Logger.WriteToLog("ERROR - App initialized mutex already exists", Logger.OLBULogLevel.INFO);

                                // Closing only drops this handle; s_appInitializedMutex stays
                                // null, so the caller gets false and keeps retrying.
                                mutex.Close();
                            }
                        }

                        // Make sure we monitor the parent.  The parent may start after we will depending on what
                        // program invoked us.
                        MonitorParent();
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteToLog("Error creating app initialized mutex", ex);
                    }
                }
            }

            Logger.WriteToLog("Completing CreateInitializedMutex", Logger.OLBULogLevel.TRACE);

            // Example: first call creates the mutex and returns true; a call while another process
            // holds it returns false and logs the ERROR line above.
            return s_appInitializedMutex != null;
        }
        //For 64 bit OS, return the program files x86 present.
        private static string ProgramFilesx86()
        {
            // A 64-bit process has IntPtr.Size 8. A 32-bit process on 64-bit Windows runs under
            // WOW64, which sets PROCESSOR_ARCHITEW6432. In both cases the x86 Program Files folder
            // is chosen; on 32-bit Windows the plain ProgramFiles variable already points there.
            if (8 == System.IntPtr.Size || (!String.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return System.Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }
            return System.Environment.GetEnvironmentVariable("ProgramFiles");
        }

        // Try updating the config file given the path; the file is created when it does not exist.
        private static bool UpdateConfig(string inPath)
        {
            // Returns true only when the file was written: created, given a startup element, or
            // had its startup element rebuilt. Returns false when the file was already current or
            // any step threw.
            bool retval = false;
            try
            {
                if (System.IO.File.Exists(inPath))
                {
                    System.Xml.XmlDocument xmlFile = new System.Xml.XmlDocument();
                    // A null resolver stops Load from fetching external DTDs or entities
                    // referenced by the file.
                    xmlFile.XmlResolver = null;
                    xmlFile.Load(inPath);
                    // The XPath is relative to the document node, so it matches only a startup
                    // element directly under the root configuration element.
                    XmlNode startupNode = xmlFile.SelectSingleNode(@"configuration/startup");
                    if (startupNode == null)
                    {
                        Logger.WriteToLog("Updating the  " + inPath);
                        // If the file has no root configuration element, this is null and
                        // AppendChild throws; the catch logs it and the method returns false.
                        startupNode = xmlFile.SelectSingleNode(@"configuration");

                        System.Xml.XmlElement startupElem = xmlFile.CreateElement("startup");
                        startupElem.SetAttribute("useLegacyV2RuntimeActivationPolicy", "true");
                        startupElem.InnerXml = "<supportedRuntime version=\"v4.0\"/>";
                        startupNode.AppendChild(startupElem);
                        xmlFile.Save(inPath);

                        retval = true;
                    }
                    else
                    {
                        Logger.WriteToLog("Found a configuration/startup Node,Checking the useLegacyV2RuntimeActivationPolicy value for " + inPath, Logger.OLBULogLevel.TRACE);
                        string attribValue = (startupNode as System.Xml.XmlElement).GetAttribute("useLegacyV2RuntimeActivationPolicy");
                        Logger.WriteToLog("value for the useLegacyV2RuntimeActivationPolicy is " + attribValue, Logger.OLBULogLevel.TRACE);
                        // The file counts as current only if the attribute is true, compared
                        // without regard to case, and the inner XML mentions both supportedRuntime
                        // and v4.0. Example: useLegacyV2RuntimeActivationPolicy="false" falls
                        // through and the element is rebuilt.
                        if (!String.IsNullOrEmpty(attribValue) && String.Compare(attribValue, "true", StringComparison.CurrentCultureIgnoreCase) == 0)
                        {
                            string innerXmlValue = (startupNode as System.Xml.XmlElement).InnerXml;
                            if (!String.IsNullOrEmpty(innerXmlValue) && innerXmlValue.Contains("supportedRuntime") && innerXmlValue.Contains("v4.0"))
                            {
                                // already up to date, nothing changed
                                return retval;
                            }
                        }
                        //we go to have to update the value in this case
                        startupNode.RemoveAll();
                        (startupNode as System.Xml.XmlElement).SetAttribute("useLegacyV2RuntimeActivationPolicy", "true");
                        (startupNode as System.Xml.XmlElement).InnerXml = "<supportedRuntime version=\"v4.0\"/>";
                        xmlFile.Save(inPath);
                        retval = true;
                    }
                }
                else
                {
                    
                    // A missing file gets a complete minimal configuration with only the startup
                    // section.
                    System.Xml.XmlDocument xmlFile = new System.Xml.XmlDocument();
                    xmlFile.LoadXml("<configuration><startup  useLegacyV2RuntimeActivationPolicy=\"true\"><supportedRuntime version=\"v4.0\"/></startup></configuration>");
                    // Creating and closing the file first ensures the path exists before Save
                    // writes the XML into it.
                    System.IO.File.Create(inPath).Close();
                    xmlFile.Save(inPath);
                    retval = true;
                }

            }
            catch (Exception ex)
            {
                // Any I/O, XML or access error ends up here, so callers never see an exception
                // from this method.
                Logger.WriteToLog("Exception reading file: " + inPath, ex);
            }
            return retval;
        }

        static void UnhandledExceptionHandler(object sender, System.UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;
            Logger.WriteToLog("Host: Unhandled exception", ex);

            // Delay for two seconds so this message has enough time to be logged and then flushed to disk
            // since I don't know when this thread will terminate the process

            Thread.Sleep(2000);
        }

        /// <summary>
        /// Walks the current thread's stack, not the exception's stack. Frame 0 is this method, so
        /// depth skips that many frames from here. It returns Namespace.Class.Method for the first
        /// frame whose declaring type name starts with the IBuEngHost prefix, or an empty string
        /// when none matches or the stack has no more than depth frames.
        /// </summary>
        static string getIDPMethodName(Exception ex, int depth)
        {
            string fullname = String.Empty, className = String.Empty;
            StackTrace trace = new StackTrace();
            if (trace.FrameCount > depth)
            {
                for (int i = depth; i < trace.FrameCount; i++)
                {
                    StackFrame frame = trace.GetFrame(i);
                    className = frame.GetMethod().DeclaringType.ToString();
                    if (className.StartsWith("IBuEngHost"))
                    {
                        fullname = className + "." + frame.GetMethod().Name;
                        break;
                    }
                }
            }
            return fullname;
        }

        static void OnLogException(string msg, Exception ex)
        {
            // OperationContext.Current is non-null only on a thread that is handling a WCF call,
            // so errors logged elsewhere are not forwarded.
            if (OperationContext.Current != null)
            {
                // Gets the duplex callback channel of the client that made the current call, so
                // the report goes back to that caller.
                IBuEngCallbacks callback = OperationContext.Current.GetCallbackChannel<IBuEngCallbacks>();

                if (callback != null)
                {
                    // Send the exception back to the backup engine trait tracking
                    string fullmessage = String.Format("{0}: {1}", msg, ex.Message);
                    string shortname = ex.GetType().FullName;
                    // A depth of 4 skips this call chain's own frames before searching for the
                    // first host-namespace frame.
                    string idpMethod = getIDPMethodName(ex, 4);
                    callback.backupEngine_OnException(fullmessage, shortname, idpMethod);
                }
            }
        }

        /// <summary>
        /// Get processId of the parent process and monitor it.  If we already did this exit quickly.
        /// </summary>
        private static void MonitorParent()
        {
            if (!s_parentMonitored)
            {
                Process parentProcess = null;
                try
                {
                    // Only the first process with this name is watched; if several are running,
                    // which one comes first depends on the order the system returns them in.
                    System.Diagnostics.Process[] procs = System.Diagnostics.Process.GetProcessesByName("IntuitDataProtect");

                    if (procs.Length > 0)
                    {
                        parentProcess = procs[0];
                    }

                }
                catch (Exception err)
                {
                    Logger.WriteToLog("Exception looking for IntuitDataProtect process", err);
                }

                if (parentProcess != null)
                {
                    Logger.WriteToLog("Found IntuitDataProtect process");

                    // Register to get the event
                    parentProcess.EnableRaisingEvents = true;
                    Logger.WriteToLog("adding exited handler for parent process");
                    parentProcess.Exited += new EventHandler(parentProcess_Exited);

                    // Set only after the handler is attached, so a failed or empty search leaves
                    // it false for CreateInitializedMutex to retry.
                    s_parentMonitored = true;
                }
                else
                {
                    Logger.WriteToLog("No IntuitDataProtect process detected");
                }
            }
        }

        static void parentProcess_Exited(object sender, EventArgs e)
        {//this method is automatically called when IntuitDataProtect exit

            // Runs on a thread-pool thread; exit code 1 ends the whole process, including the
            // message loop and the pipe service.
            Logger.WriteToLog("Backup application has stopped. Exiting...");

            //Environment.Exit exits the process
            Environment.Exit(1);
        }

        // Sets up the initialization of the utilities code
        // Kept this function ( even though it is now called from the Main() for the .NET 4.0 lockup issue, 
        // just so theret is no confusion in what needs to be set to be called for set up.
        static void intializeService()
        {
            try
            {
                NetNamedPipeBinding pipeBinding = new NetNamedPipeBinding();
                // 64 * 1024 * 1024 is 67,108,864 bytes. WCF requires MaxBufferSize to equal
                // MaxReceivedMessageSize in buffered mode, so both get the same value.
                pipeBinding.MaxBufferPoolSize = 64 * 1024 * 1024;
                pipeBinding.MaxBufferSize = 64 * 1024 * 1024;
                pipeBinding.MaxReceivedMessageSize = 64 * 1024 * 1024;
                pipeBinding.OpenTimeout = new TimeSpan(0, 60, 0);//one hour
                
                //custom settings, might want to override default values
                string SendReceiveNPTimeoutInMinsTAKey = OLBUDebugProperties.GetOLBUProperty("NamedPipeSendReceiveTimeoutInMinutes");
                // Six hours applies unless the property holds a whole number. Example: "90" gives
                // 90 minutes; "abc" or an empty value keeps six hours.
                TimeSpan namedPipesSendRcvTimeout = new TimeSpan(6, 0, 0); //default value
                if (!string.IsNullOrEmpty(SendReceiveNPTimeoutInMinsTAKey))
                {
                    try
                    {
                        // int.Parse throws on non-numeric text or overflow, which the empty catch
                        // turns into keeping the default.
                        int npTimeoutInMins = int.Parse(SendReceiveNPTimeoutInMinsTAKey);
                        namedPipesSendRcvTimeout = new TimeSpan(0, npTimeoutInMins, 0);
                    }
                    catch (Exception) {//nothng to s, fall back on the default values
                    }
                }
                pipeBinding.SendTimeout =  namedPipesSendRcvTimeout; //default timeout to 6hrs
                pipeBinding.ReceiveTimeout = namedPipesSendRcvTimeout;
                

                // tried Increasing the ReaderQuota setting
                XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas();
                // Limits for a single message read: 64 MiB for strings, 1 MiB (1,048,576) for
                // arrays, bytes per read and name table characters, and 256 levels of nesting.
                quotas.MaxStringContentLength = 64 * 1024 * 1024;
                quotas.MaxArrayLength = 1 * 1024 * 1024; //default 16384
                quotas.MaxBytesPerRead = 1 * 1024 * 1024;
                quotas.MaxDepth = 256;
                quotas.MaxNameTableCharCount = 1 * 1024 * 1024; //default 16384

                pipeBinding.ReaderQuotas = quotas;

                // Create the Service Host and service for this app
                ServiceHost serviceHost = new ServiceHost(typeof(SymantecBackup));

                // Add the binding on the specific pipe
                serviceHost.AddServiceEndpoint(typeof(IBuEngWCFInterface), pipeBinding, "net.pipe://localhost/PipeIDP");
 
                //Increase the Maximum Number of items in the Object graph for the Incoming data
                try
                {
                   // The fallback int.MaxValue is passed in case the property is not set.
                   int  maxItems= OLBUDebugProperties.GetOLBUDebugPropertyInt("MaxItemsInObjectGraph", int.MaxValue);
                    // The description must be changed before Open, because the behaviors are
                    // applied when the host opens.
                    foreach (var endPoint in serviceHost.Description.Endpoints)
                    {
                        foreach (OperationDescription op in endPoint.Contract.Operations)
                        {
                            DataContractSerializerOperationBehavior dataContractBehavior = op.Behaviors[typeof(DataContractSerializerOperationBehavior)] as DataContractSerializerOperationBehavior;
                            if (dataContractBehavior != null)
                            {
                                dataContractBehavior.MaxItemsInObjectGraph = maxItems;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This is not a serious error log it and continue
                    Logger.WriteToLog("Error setting 'MaxItemsInObjectGraph", ex);
                }

                // Start the service and wait for calls
                serviceHost.Open();
                // Open returns once the listener is running; incoming calls are then handled on
                // WCF threads while Main goes on to the message loop.
                Logger.WriteToLog("service Start on different thread");
            }
            catch (Exception e)
            {
                Logger.WriteToLog("exception in Host:", e);
                Logger.WriteToLog("Exiting..");

                // Logger has automatically flushed the log to disk (in WriteToLog above)

                // Delay for two seconds so this message has enough time to be logged and then flushed to disk
                // since I don't know when this thread will terminate the process

                Thread.Sleep(2000);

                // Exit code 2 ends the process here, so Main never reaches Application.Run and no
                // instance stays running without a service.
                System.Environment.Exit(2);
            }
        }
    }

}
