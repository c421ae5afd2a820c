/*
 * Hosts a WCF service in front of a native backup engine library. The static constructor sets the
 * DLL search directory, loads the engine and binds each named export to a cdecl delegate field; if
 * any step fails it calls Application.Exit. Each W-prefixed service method clears the static
 * cancel flags, may switch to the UI process's user through ImpersonationHelper, then calls one
 * bound native function inside try/catch and returns its uint code, or 1 when the call throws or
 * never runs. Static callbacks passed into the native calls forward progress and failed files to
 * the WCF callback channel. Cancellation goes the other way through two static flags that the
 * cancel callback polls. Strings that come back from the engine sit in COM task memory and are
 * freed here after they are read.
 */
using System;
using System.Windows.Forms;
using System.ServiceModel;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Principal;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace IBuEngHost
{
    /// <summary>
    /// ConcurrencyMode.Multiple lets service calls run at the same time. The cancel flags and
    /// logCnt are static, so every concurrent operation on this host reads and writes the same
    /// values.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true,
        ConcurrencyMode = ConcurrencyMode.Multiple)]
  internal class SymantecBackup : IBuEngWCFInterface
  {
    /// <summary>
    /// Called once from the static constructor with the engine directory. Libraries that the engine
    /// DLL depends on are then searched for in that directory too.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetDllDirectory(string lpPathName);
    /// <summary>
    /// Signature of the progress callback the engine calls while scanning. The directory and file
    /// names arrive as Unicode LPWStr strings. backupEngine_OnScan always returns 0.
    /// </summary>
    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.U4)]
    public delegate uint ScanDelegate([MarshalAs(UnmanagedType.I4)] int reason,
                                      [MarshalAs(UnmanagedType.LPWStr)] string directory,
                                      [MarshalAs(UnmanagedType.LPWStr)] string file,
                                      [MarshalAs(UnmanagedType.U8)] UInt64 byteCount,
                                      [MarshalAs(UnmanagedType.I8)] Int64 deltaByteCount);

    /// <summary>
    /// Signature of the transfer progress callback. phase and the two byte counters are passed
    /// through unchanged to the WCF client by backupEngine_OnTransfer.
    /// </summary>
    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.U4)]
    public delegate uint TransferDelegate([MarshalAs(UnmanagedType.I4)] int phase,
                                          [MarshalAs(UnmanagedType.U8)] UInt64 bytesToTransfer,
                                          [MarshalAs(UnmanagedType.U8)] UInt64 bytesCompleted);
    /// <summary>
    /// Signature of the callback the engine polls for cancellation. backupEngine_OnCancel returns 1
    /// once per user cancel and 0 otherwise.
    /// </summary>
    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.U4)]
    public delegate uint CancelCheckDelegate();
    /// <summary>
    /// Signature of the callback the engine calls for a file it could not process. It carries the
    /// path and a numeric error code, and both are forwarded to the WCF client.
    /// </summary>
    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.U4)]
    public delegate uint FailedFileDelegate([MarshalAs(UnmanagedType.LPWStr)] string pathname, [MarshalAs(UnmanagedType.U4)] UInt32 errcode);

    #region Internal APIs
    /// <summary>
    /// Used by ImpersonationHelper to open the UI process by id. It returns IntPtr.Zero on failure,
    /// and the helper checks for that before asking for the token.
    /// </summary>
    [DllImport("kernel32.dll")]
    internal static extern IntPtr OpenProcess(ProcessAccess dwDesiredAccess,
       [MarshalAs(UnmanagedType.Bool)]
       Boolean bInheritHandle,
       Int32 dwProcessId);
    /// <summary>
    /// Win32 process access rights as flags. Within this class only AllAccess is passed to
    /// OpenProcess.
    /// </summary>
    [Flags]
    public enum ProcessAccess : int
    {
      AllAccess = 0x001F0FFF,
      Terminate = 0x00000001,
      CreateThread = 0x00000002,
      VMOperation = 0x00000008,
      VMRead = 0x00000010,
      VMWrite = 0x00000020,
      DuplicateHandle = 0x00000040,
      SetInformation = 0x00000200,
      QueryInformation = 0x00000400,
      Synchronize = 0x00100000
    }
    /// <summary>
    /// Fills TokenHandle with the token of the opened process. ImpersonationHelper impersonates
    /// with that handle and later closes it through CloseHandles.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool OpenProcessToken(
       [In] IntPtr ProcessToken,
       [In] TokenAccessLevels DesiredAccess,
       [In, Out] ref IntPtr TokenHandle
    );
    /// <summary>
    /// Closes the process and token handles in CloseHandles. A false return is logged together with
    /// GetLastError and turns the result of CloseHandles into 1.
    /// </summary>
    [DllImport("Kernel32.dll", SetLastError = true)]
    internal static extern Boolean CloseHandle(IntPtr handle);
    /// <summary>
    /// Read right after a failed CloseHandle so that the logged number belongs to that call.
    /// </summary>
    [DllImport("Kernel32.dll", SetLastError = false)]
    internal static extern uint GetLastError();
    #endregion

    #region Result callbacks to the UI
    /// <summary>
    /// These four delegate instances are handed to every native call that takes callbacks. Holding
    /// them in fields keeps the delegate objects reachable while the service instance lives.
    /// </summary>
    private ScanDelegate scanFunc = new ScanDelegate(backupEngine_OnScan);
    private TransferDelegate transferFunc = new TransferDelegate(backupEngine_OnTransfer);
    private CancelCheckDelegate cancelFunc = new CancelCheckDelegate(backupEngine_OnCancel);
    private FailedFileDelegate failedFileFunc = new FailedFileDelegate(backupEngine_OnFailedFile);
    /* If using a delegate type, the actual data needs to be a static function
     * so that the delegate does not contain a pointer to the "this" pointer
     */
    private static UInt32 backupEngine_OnScan(int reason,
                                              string directory,
                                              string file,
                                              UInt64 byteCount,
                                              Int64 deltaByteCount)
    {
      // Trace-level logging of every scan event, with the reason code and byte count.
      Logger.WriteToLog("OnScan triggered with Reason: " + reason + "Byte cnt " + byteCount,
                        Logger.OLBULogLevel.TRACE);
      // Relies on the engine calling back on the thread of the service operation that started the
      // native call. There OperationContext.Current names the client that should receive the
      // progress.
      IBuEngCallbacks client = OperationContext.Current.GetCallbackChannel<IBuEngCallbacks>();
      client.backupEngine_OnScan(reason, directory, file, byteCount, deltaByteCount);
      // The engine receives 0 for every scan event, whatever the client does with it.
      return 0;
    }
    /// <summary>
    /// Throttles transfer tracing, and it is shared by all calls. Starting at 20, the first call
    /// logs and sets it to 0, then the increment makes it 1. After 19 more calls it is back at 20,
    /// so calls 1, 21, 41 and so on are logged.
    /// </summary>
    private static int logCnt = 20;
    private static UInt32 backupEngine_OnTransfer(int phase,
                                                  UInt64 bytesToTransfer,
                                                  UInt64 bytesCompleted)
    {
      // Only the logging is throttled. The client below is told about every transfer event.
      if (logCnt == 20)
      {
        Logger.WriteToLog("OnTransfer  R: " + phase + "BTT: " + bytesToTransfer,
                          Logger.OLBULogLevel.TRACE);
        logCnt = 0;
      }
      // Same thread precondition as the scan callback: the current operation context must be the
      // one that started the native call.
      IBuEngCallbacks client = OperationContext.Current.GetCallbackChannel<IBuEngCallbacks>();
      client.backupEngine_OnTransfer(phase, bytesToTransfer, bytesCompleted);
      // Counted after forwarding, so the next logged call is exactly 20 calls after this one.
      logCnt += 1;
      return 0;
    }

    /// <summary>
    /// Reports a cancel to the engine at most once per request. Example: after
    /// WCancelBackupRestore, the first poll returns 1 and sets the informed flag, and later polls
    /// return 0 until ResetCancelState clears both flags.
    /// </summary>
    private static UInt32 backupEngine_OnCancel()
    {
        UInt32 cancelCode = 0;
        if (m_cancelBackupOrRestore && !m_symantecInformedOfCancel)
        {
            Logger.WriteToLog("User requested Cancel, cancelling ..");
            cancelCode = 1;
            m_symantecInformedOfCancel = true;
        }
        return cancelCode;
    }
    /// <summary>
    /// Logs the failing path and error code, then forwards both to the WCF client. The engine
    /// always gets 0 back.
    /// </summary>
    private static UInt32 backupEngine_OnFailedFile(string pathname,
                                              UInt32 errcode)
    {
      Logger.WriteToLog("OnFailedFile invoked for file: " + pathname + "errocde " + errcode);
      IBuEngCallbacks client = OperationContext.Current.GetCallbackChannel<IBuEngCallbacks>();
      client.backupEngine_OnFailedFile(pathname, errcode);
      return 0;
    }
    #endregion

    /// <summary>
    /// Signature of the engine's RunBackup export. The four trailing callback delegates are the
    /// instance fields defined above, and the return value is the code WRunBackup reports.
    /// </summary>
    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate uint RunBackupDelegate(
        [MarshalAs(UnmanagedType.Bool)] bool useVSS,
        bool enableSsl,
        string machineID,
        string passkey,
        string redirectorIP,
        Int32 redirectorPort,
        string backupSetName,
        string iclFile,
        string path,
        string workFolder,
        string tempFolder,
        ScanDelegate scanfunc,
        TransferDelegate transferfunc,
        CancelCheckDelegate cancelfunc,
        FailedFileDelegate failedfilefunc);
    /// <summary>
    /// Stays null until the static constructor binds it. The same holds for every delegate field
    /// below.
    /// </summary>
    private static RunBackupDelegate RunBackup = null;

    /// <summary>
    /// restoreFileList goes to the engine as an array of LPWStr pointers. restoreFileListSize is
    /// passed by reference, so the engine can read and update it.
    /// </summary>
    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate uint RunRestoreDelegate(
        bool enableSsl,
        string machineID,
        string passkey,
        string redirectorIP,
        Int32 redirectorPort,
        string backupSetName,
        string path,
        string workFolder,
        string tempFolder,
      [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] [In, Out]
       string[] restoreFileList,
        ref int restoreFileListSize,
        string fileListBufferPath,
        string locationToRestoreFiles,
        bool includeDeleted,
        OverwriteStatus overwriteStatus,
        ScanDelegate scanfunc,
        TransferDelegate transferfunc,
        CancelCheckDelegate cancelfunc,
        FailedFileDelegate failedfilefunc);
    private static RunRestoreDelegate RunRestore = null;

    /// <summary>
    /// type and rulePath are parallel arrays, and count tells the engine how many entries to read.
    /// WRuleAdd always passes one-element arrays with count 1.
    /// </summary>
    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate uint RuleAddDelegate(
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I4)] int[] type,
      [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] [In, Out]
       string[] rulePath,
        string iclFileName,
        Int32 count);
    /// <summary>
    /// Bound to the RuleAdd export. It is used both for client rule edits and for moving rules
    /// between rule files during WRunBackup.
    /// </summary>
    private static RuleAddDelegate RuleAdd = null;

    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate uint BuEngDeleteAllRulesDelegate(string iclFileName);
    /// <summary>
    /// Clears every rule in the named ICL file.
    /// </summary>
    private static BuEngDeleteAllRulesDelegate BuEngDeleteAllRules = null;

    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate uint BuEngRuleRemoveDelegate(string filePath, string iclFileName);
    /// <summary>
    /// Removes one rule, matched by filePath, from the named ICL file. WRunBackup uses it to take
    /// hidden files out of the user's rule file.
    /// </summary>
    private static BuEngRuleRemoveDelegate BuEngRuleRemove = null;

    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate uint BuEngGetRuleStatDelegate(string iclFileName);
    /// <summary>
    /// Returns the number of rules in the ICL file directly as its uint result. WRunBackup treats
    /// one of them as reserved for the ICL file itself.
    /// </summary>
    private static BuEngGetRuleStatDelegate BuEngGetRuleStat = null;

    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate uint BuEngGetRuleDelegate(string iclFileName,
                                               Int32 ruleIndex,
                                              [In, Out] ref IntPtr filename);
    /// <summary>
    /// Returns rule number ruleIndex through filename as a native string pointer. IntPtrToString
    /// reads that pointer and frees it with FreeCoTaskMem.
    /// </summary>
    private static BuEngGetRuleDelegate BuEngGetRule = null;


    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate uint BuEngGetIncludedStatDelegate(string iclFileName,
                                                [In, Out] ref UInt64 pfilecount,
                                                [In, Out] ref UInt64 pbytecount,
                                                ScanDelegate scanfunc);
    /// <summary>
    /// Fills the file and byte totals of what the ICL file includes. While it walks the files it
    /// reports progress through the scan callback.
    /// </summary>
    private static BuEngGetIncludedStatDelegate BuEngGetIncludedStat = null;

    /// <summary>
    /// filenames and filePaths come back as pointers to arrays of string pointers. The time, id,
    /// flag and size arrays are supplied by the caller and filled in place, so they must already
    /// hold room for the entries returned.
    /// </summary>
    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate uint BuEngGetBackupListDelegate(
        bool enableSsl,
        string machineID,
        string passkey,
        string redirectorIP,
        Int32 redirectorPort,
        string backupSetName,
        string path,
        string workFolder,
        string tempFolder,
      [In, Out]
      ref IntPtr filenames,
      [In, Out]
      ref IntPtr filePaths,
        [In, Out] Int64[] createTimes,
        [In, Out] UInt64[] fileIds,
        [In, Out] byte[] fileIsDeletedFlags,
        [In, Out] Int64[] modTimes,
        [In, Out] UInt64[] sizeInBytes,
        bool includeDeleted,
        ref int backupCount,
        CancelCheckDelegate cancelfunc);
    /// <summary>
    /// Bound to the BuEngGetBackupList export.
    /// </summary>
    private static BuEngGetBackupListDelegate BuEngGetBackupList = null;

    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate uint BuEngRestoreEarlierRevisionDelegate(
        bool enableSsl,
        string machineID,
        string passkey,
        string redirectorIP,
        Int32 redirectorPort,
        string backupSetName,
        string path,
        string workFolder,
        string tempFolder,
      [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)]
      [In, Out]
      string[] restoreFileList,
      [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)]
      [In, Out]
      string[] restoreFileDirList,
      [In, Out] Int64[] backupTimes,
      [In, Out] UInt64[] backupIDs,
      [In, Out] Int64[] backupVersions,
           int restoreFileSize,
        string locationToRestoreFiles,
        bool includeDeleted,
        OverwriteStatus overwriteStatus,
        ScanDelegate scanfunc,
        TransferDelegate transferfunc,
        CancelCheckDelegate cancelfunc,
        FailedFileDelegate failedfilefunc);
    /// <summary>
    /// Bound to the export named BuEngRestoreEarlierRevisionByBackupTime, which is not the same as
    /// this field's name. Its arrays describe one revision per entry and must each hold
    /// restoreFileSize entries.
    /// </summary>
    private static BuEngRestoreEarlierRevisionDelegate BuEngRestoreEarlierRevision = null;

    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate uint BuEngGetFileRevisionInfoDelegate(
        bool enableSsl,
        string machineID,
        string passkey,
        string redirectorIP,
        Int32 redirectorPort,
        string backupSetName,
        string path,
        string workFolder,
        string tempFolder,
        string targetFileName,
        string targetFilePath,
      [In, Out] Int64[] createTimes,
      [In, Out] UInt32[] revNums,
      [In, Out] Int64[] modTimes,
      [In, Out] UInt64[] sizeInBytes,
        bool includeDeleted,
        ref int revisionCount,
        CancelCheckDelegate cancelfunc);
    /// <summary>
    /// Fills per-revision arrays for one file and returns the number found in revisionCount.
    /// </summary>
    private static BuEngGetFileRevisionInfoDelegate BuEngGetFileRevisionInfo = null;

    /// <summary>
    /// backupSetNames is an in/out pointer to an array of string pointers, and backupSetCount is
    /// the number of entries.
    /// </summary>
    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate uint BuEngGetListOfBackupSetsDelegate(
        bool enableSsl,
        string machineID,
        string passkey,
        string redirectorIP,
        Int32 redirectorPort,
        string path,
        string workFolder,
        string tempFolder,
      [In, Out]
      ref IntPtr backupSetNames,
        ref int backupSetCount);
    /// <summary>
    /// WBuEngGetListOfBackupSets passes it a one-slot array and reads back whatever block and count
    /// the engine returns.
    /// </summary>
    private static BuEngGetListOfBackupSetsDelegate BuEngGetListOfBackupSets = null;

    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate uint BuEngPurgeBackedUpFilesDelegate(
        bool enableSsl,
        string machineID,
        string passkey,
        string redirectorIP,
        Int32 redirectorPort,
        string backupSetName,
        string path,
        string workFolder,
        string tempFolder,
        ulong[] fileIDs,
        int numFileIds,
        CancelCheckDelegate cancelfunc);
    /// <summary>
    /// Deletes backed-up files by id. numFileIds is the number of entries of fileIDs the engine
    /// reads.
    /// </summary>
    private static BuEngPurgeBackedUpFilesDelegate BuEngPurgeBackedUpFiles = null;

    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate void BuEngGetErrorStringDelegate(uint code,
                                                      System.Text.StringBuilder errorString,
                                                      uint cchString,
                                                      ref uint amt);
    /// <summary>
    /// Writes the message for code into a StringBuilder of capacity cchString and reports through
    /// amt. It returns nothing, so failure shows only as an empty string.
    /// </summary>
    private static BuEngGetErrorStringDelegate BuEngGetErrorString = null;

    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate uint BuEngGetBackupListFileCountDelegate(bool enableSsl,
                                                              string machineID,
                                                              string passkey,
                                                              string redirectorIP,
                                                              Int32 redirectorPort,
                                                              string backupSetName,
                                                              string path,
                                                              string workFolder,
                                                              string tempFolder,
                                                              bool includeDeleted,
                                                              ref int backupFileCount,
                                                              CancelCheckDelegate cancelfunc);
    /// <summary>
    /// Returns only the number of files in the backup list, without the per-file arrays.
    /// </summary>
    private static BuEngGetBackupListFileCountDelegate BuEngGetBackupListFileCount = null;

    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate uint Legacy_IsSubscribedDelegate();
    /// <summary>
    /// Bound to the Legacy_IsSubscribed export. Its uint result is passed back unchanged by
    /// WLegacy_IsSubscribed.
    /// </summary>
    private static Legacy_IsSubscribedDelegate Legacy_IsSubscribed = null;

    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate uint PrepareShadowCopyDelegate(string iclFileName);
    /// <summary>
    /// Prepares a shadow copy for the files named by the ICL file. A 0 return counts as success in
    /// RunBackup_ElevateShadowCopyOnly.
    /// </summary>
    private static PrepareShadowCopyDelegate PrepareShadowCopy = null;

    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate uint CleanShadowCopyDelegate();
    /// <summary>
    /// Releases the shadow copy prepared above. It is only called when preparation returned 0.
    /// </summary>
    private static CleanShadowCopyDelegate CleanShadowCopy = null;

    /// <summary>
    /// Module handle of the loaded engine library. All export lookups in the static constructor use
    /// it.
    /// </summary>
    private static IntPtr s_ibuengdll = IntPtr.Zero;

    /// <summary>
    /// Path of the engine library itself, which is loaded from this full path.
    /// </summary>
    private static string m_ibuengdllPath = null;
    /// <summary>
    /// Directory handed to SetDllDirectory. If it is empty, initialization is marked as failed.
    /// </summary>
    private static string m_buengdllPath = null;
    /// <summary>
    /// Runs once, before the first use of the class. Each failure only sets bFailed and logs, so
    /// later steps still run where possible, and one exit path at the end handles every failure.
    /// </summary>
    static SymantecBackup()
    {
        // Set by any failed step. If it is still false at the end, every export was bound.
        bool bFailed = false;
        m_buengdllPath = IBuEngHostDefs.GetBuEngDllPath();
        m_ibuengdllPath = IBuEngHostDefs.GetIBuEngDllPath();

        Logger.WriteToLog("BuEng dllpath: " + m_buengdllPath);
        Logger.WriteToLog("IBuEng dllPath: " + m_ibuengdllPath);

        // The search directory must be set before LoadNativeLibrary, so that the engine's
        // dependencies resolve while it loads.
        if (!string.IsNullOrEmpty(m_buengdllPath))
        {
            SetDllDirectory(m_buengdllPath);
        }
        else
        {
            Logger.WriteToLog("BuEng DLL path invalid.");
            bFailed = true;
        }

        // Reads the search directory back into a 2048-character buffer and logs it, to show which
        // directory is in effect.
        StringBuilder sb = new StringBuilder(2048);
        NativeLoadWin32Lib.GetDllDirectory(2048, sb);
        Logger.WriteToLog("GetDllDirectory returned: " + sb);

        if (!string.IsNullOrEmpty(m_ibuengdllPath))
        {
            // A missing file is logged and marks initialization failed without trying to load it.
            if (File.Exists(m_ibuengdllPath))
            {
                try
                {
                    s_ibuengdll = NativeLoadWin32Lib.LoadNativeLibrary(m_ibuengdllPath);
                } 
                catch (Exception ex)
                {
                    Logger.WriteToLog("Loading:" + m_ibuengdllPath + "Exception:", ex);
                    bFailed = true;
                }
            }
            else
            {
                Logger.WriteToLog(m_ibuengdllPath + " not found please try to repair the install");
                bFailed = true;
            }
        }
        else
        {
            Logger.WriteToLog("IBuEngCallbacks Path  invalid");
            bFailed = true;
        }

        // Export binding is skipped entirely when the library did not load. An exception from any
        // lookup or conversion stops the binding there and marks failure, and fields bound before
        // that point keep their values.
        if (!bFailed)
        {
            try
            {
                IntPtr pFunction = NativeLoadWin32Lib.GetMethodAddress(s_ibuengdll, "RunBackup");
                RunBackup = (RunBackupDelegate)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(RunBackupDelegate));

                pFunction = NativeLoadWin32Lib.GetMethodAddress(s_ibuengdll, "RunRestore");
                RunRestore = (RunRestoreDelegate)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(RunRestoreDelegate));

                pFunction = NativeLoadWin32Lib.GetMethodAddress(s_ibuengdll, "RuleAdd");
                RuleAdd = (RuleAddDelegate)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(RuleAddDelegate));

                pFunction = NativeLoadWin32Lib.GetMethodAddress(s_ibuengdll, "BuEngDeleteAllRules");
                BuEngDeleteAllRules = (BuEngDeleteAllRulesDelegate)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(BuEngDeleteAllRulesDelegate));

                pFunction = NativeLoadWin32Lib.GetMethodAddress(s_ibuengdll, "BuEngRuleRemove");
                BuEngRuleRemove = (BuEngRuleRemoveDelegate)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(BuEngRuleRemoveDelegate));

                pFunction = NativeLoadWin32Lib.GetMethodAddress(s_ibuengdll, "BuEngGetRuleStat");
                BuEngGetRuleStat = (BuEngGetRuleStatDelegate)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(BuEngGetRuleStatDelegate));

                pFunction = NativeLoadWin32Lib.GetMethodAddress(s_ibuengdll, "BuEngGetRule");
                BuEngGetRule = (BuEngGetRuleDelegate)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(BuEngGetRuleDelegate));

                pFunction = NativeLoadWin32Lib.GetMethodAddress(s_ibuengdll, "BuEngGetIncludedStat");
                BuEngGetIncludedStat = (BuEngGetIncludedStatDelegate)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(BuEngGetIncludedStatDelegate));

                pFunction = NativeLoadWin32Lib.GetMethodAddress(s_ibuengdll, "BuEngGetBackupList");
                BuEngGetBackupList = (BuEngGetBackupListDelegate)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(BuEngGetBackupListDelegate));

                // The export name differs from the field name; the field wraps the by-backup-time
                // variant.
                pFunction = NativeLoadWin32Lib.GetMethodAddress(s_ibuengdll, "BuEngRestoreEarlierRevisionByBackupTime");
                BuEngRestoreEarlierRevision = (BuEngRestoreEarlierRevisionDelegate)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(BuEngRestoreEarlierRevisionDelegate));

                pFunction = NativeLoadWin32Lib.GetMethodAddress(s_ibuengdll, "BuEngGetFileRevisionInfo");
                BuEngGetFileRevisionInfo = (BuEngGetFileRevisionInfoDelegate)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(BuEngGetFileRevisionInfoDelegate));

                pFunction = NativeLoadWin32Lib.GetMethodAddress(s_ibuengdll, "BuEngGetListOfBackupSets");
                BuEngGetListOfBackupSets = (BuEngGetListOfBackupSetsDelegate)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(BuEngGetListOfBackupSetsDelegate));

                pFunction = NativeLoadWin32Lib.GetMethodAddress(s_ibuengdll, "BuEngPurgeBackedUpFiles");
                BuEngPurgeBackedUpFiles = (BuEngPurgeBackedUpFilesDelegate)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(BuEngPurgeBackedUpFilesDelegate));

                pFunction = NativeLoadWin32Lib.GetMethodAddress(s_ibuengdll, "BuEngGetErrorString");
                BuEngGetErrorString = (BuEngGetErrorStringDelegate)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(BuEngGetErrorStringDelegate));

                pFunction = NativeLoadWin32Lib.GetMethodAddress(s_ibuengdll, "BuEngGetBackupListFileCount");
                BuEngGetBackupListFileCount = (BuEngGetBackupListFileCountDelegate)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(BuEngGetBackupListFileCountDelegate));

                pFunction = NativeLoadWin32Lib.GetMethodAddress(s_ibuengdll, "Legacy_IsSubscribed");
                Legacy_IsSubscribed = (Legacy_IsSubscribedDelegate)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(Legacy_IsSubscribedDelegate));

                pFunction = NativeLoadWin32Lib.GetMethodAddress(s_ibuengdll, "PrepareShadowCopy");
                PrepareShadowCopy = (PrepareShadowCopyDelegate)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(PrepareShadowCopyDelegate));

                pFunction = NativeLoadWin32Lib.GetMethodAddress(s_ibuengdll, "CleanShadowCopy");
                CleanShadowCopy = (CleanShadowCopyDelegate)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(CleanShadowCopyDelegate));

            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Static initializer threw while loading methods addresses: ", ex);
                bFailed = true;
            }
        }

        // On failure the host logs once and asks the application to exit.
        if (bFailed)
        {
            Logger.WriteToLog("Failed to initialize IBuEngHost, exiting...");
            Application.Exit();
        }
    }
    #region Implementation of IBuEngWCFInterface
    /// <summary>
    /// Backs up one rule set. Rules for files the host account cannot see move into a temporary
    /// rule file and are backed up in a second run under the UI user's identity. Afterwards those
    /// rules are added back to the user's rule file.
    /// </summary>
    public UInt32 WRunBackup(bool useVSS,
        bool enableSsl,
        string machineID,
        string passkey,
        string redirectorIP,
        Int32 redirectorPort,
        string backupSetName,
        string iclFile,
        string path,
        string workFolder,
        string tempFolder,
        Int32 uiProcessId)
    {
      // The debug property defaults to true. Unless it is set false, every backup takes the
      // shadow-copy-only path and the code below does not run.
      if (OLBUDebugProperties.GetOLBUDebugPropertyBool("OnlyElevateShadowCopy", true))
      {
          return RunBackup_ElevateShadowCopyOnly(useVSS, enableSsl, machineID, passkey, redirectorIP, redirectorPort,
                                                 backupSetName, iclFile, path, workFolder, tempFolder, uiProcessId);
      }

      // Use lower thread priority, defaults to lower if true
      bool shouldRestorePriority = false;
      // Lowers the priority of the calling thread for the duration of the backup. The flag records
      // whether the finally block must raise it back.
      if (OLBUDebugProperties.GetOLBUDebugPropertyBool("LowPriorityRunBackup", true))
      {
          try
          {
              Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
              shouldRestorePriority = true;
          }
          catch (Exception ex)
          {
              Logger.WriteToLog("Unable to adjust thread priority", ex);
          }
      }

      // Starts at 1, so a run in which no native backup happens reports failure.
      uint result = 1;
      // Clears both cancel flags, so a cancel left over from an earlier operation does not stop
      // this one at the first poll.
      ResetCancelState();
      // An invalid native platform type forces VSS off, whatever the caller asked for.
      if (IBuEngHostDefs.GetNativePlatformType() == PlatformVssType.ARCH_INVALID)
          useVSS = false;
      try
      {
        Logger.WriteToLog("starting backup for fileset: " + backupSetName + " with useVss Value: " + useVSS);

        // The temporary rule file for remote files lives in the local working path. It is deleted
        // first so that rules from an earlier run are not backed up again.
        string localWorkFolder = OnlineBackupConstants.WorkingPath;
        string localRuleFileForRemoteFiles = Path.Combine(localWorkFolder, "remote_rules.txt");
        if (File.Exists(localRuleFileForRemoteFiles))
        {
            File.Delete(localRuleFileForRemoteFiles);
        }

        // The last rule is not visited, which is why the loop stops at ruleCount - 1. A nonzero
        // code from BuEngGetRule ends the loop early.
        uint ruleCount = BuEngGetRuleStat(iclFile);
        uint rc = 0;
        System.Collections.Generic.List<string> remoteFiles = new System.Collections.Generic.List<string>();
        // When a rule is moved out, i-- and ruleCount-- make the next pass read the same index
        // again, which now holds the following rule. Example: rules A, B, C plus the reserved one
        // give ruleCount 4. If A is moved, i is 0 again, ruleCount is 3, and slot 0 now holds B.
        for (int i = 0; i < ruleCount - 1 && rc == 0; i++)
        {
            try
            {
                IntPtr filenameIntPtr = IntPtr.Zero;
                rc = BuEngGetRule(iclFile, i, ref filenameIntPtr);
                if (rc == 0)
                {
                    // IntPtrToString frees the native string. Each pointer returned by
                    // BuEngGetRule is therefore read exactly once.
                    string filename = IntPtrToString<char>(filenameIntPtr);

                    // Filter out folder definition rules, if enabled
                    if (OLBUDebugProperties.GetOLBUDebugPropertyBool("UseFolderDefinitionRules", true) &&
                      filename.Contains("\\*\\*"))
                      continue;

                    // If not visible, add rule to move to tmp ruleset and remove it from current ruleset
                    if (!string.IsNullOrEmpty(filename))
                    {
                        bool isUserFile = false;
                        try
                        {
                            // File.Exists returns false both for missing paths and for paths the
                            // host account cannot access, so either case counts as not a user
                            // file.
                            isUserFile = File.Exists(filename);
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteToLog("Error checking for visibility of file: " + filename, ex);
                        }

                        if (!isUserFile)
                        {
                            // Adds the rule to the temporary file before removing it from the
                            // user's file. A failure in between therefore never loses the rule.
                            WRuleAdd(0, filename, localRuleFileForRemoteFiles);
                            WBuEngRuleRemove(filename, iclFile);
                            remoteFiles.Add(filename);
                            i--;
                            ruleCount--;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Error checking for visibility of files in backup set: " + backupSetName, ex);
            }
        }

        // Run backup for regular (user) files
        try
        {
          // If every user rule was moved out, ruleCount drops to 1 and this run is skipped. result
          // then stays 1 unless the remote run below replaces it.
          if (ruleCount > 1)      // 1 rule is reserved for the ICL file itself
              result = RunBackup(useVSS, true, machineID, passkey, redirectorIP, redirectorPort,
                                 backupSetName, iclFile, path, workFolder, tempFolder,
                                 scanFunc, transferFunc, cancelFunc, failedFileFunc);
        }
        catch (Exception ex)
        {
          Logger.WriteToLog("RunBackup threw exception: ", ex);
        }

        // Do we need to switch user context to back up remote files (requires admin access), unless cancelled
        if (remoteFiles.Count > 0 && !IsOperationCancelled())
        {
            // Remote files get a second RunBackup under the UI user's identity. It uses the
            // temporary rule file, with VSS off. It is skipped if impersonation fails or the user
            // cancelled.
            Logger.WriteToLog("Switching user context to back up remote files, for {0} files", remoteFiles.Count,
                Logger.OLBULogLevel.INFO);
            using (ImpersonationHelper imp = new ImpersonationHelper(uiProcessId))
            {
                if (imp.Impersonating)
                {
                    try
                    {
                        Logger.WriteToLog("STARTING - RunBackup", Logger.OLBULogLevel.INFO);
                        // Example: the user-file run returned 5 and the remote run returned 0, so
                        // result stays 5. If the user-file run returned 0, or was skipped because
                        // ruleCount was 1, the remote code becomes the result.
                        uint remoteResult = RunBackup(false, true, machineID, passkey, redirectorIP, redirectorPort,
                                           backupSetName, localRuleFileForRemoteFiles, path, workFolder, tempFolder,
                                           scanFunc, transferFunc, cancelFunc, failedFileFunc);
                        // A failed backup of the user files stays the result
                        if (ruleCount <= 1 || result == 0)
                            result = remoteResult;
                        Logger.WriteToLog("COMPLETED - RunBackup", Logger.OLBULogLevel.INFO);
                    }
                    catch (Exception ex)
                    {
                        // An exception from the remote run is only logged. The result from the
                        // user-file run stands.
                        Logger.WriteToLog("RunBackup threw exception: ", ex);
                    }
                }
            }
        }

        // Put the rules of the remote files back in the user's rule file for the next backup
        foreach (string remoteFile in remoteFiles)
            WRuleAdd(0, remoteFile, iclFile);
      }
      catch (Exception ex)
      {
        // Catches failures anywhere in the rule shuffling and both runs. result keeps whatever
        // value it had reached.
        Logger.WriteToLog("RunBackup threw exception: ", ex);
      }
      finally
      {
          // Runs on every exit path, so the thread returns to Normal priority only if it was
          // lowered above.
          try
          {
              if (shouldRestorePriority)
                  Thread.CurrentThread.Priority = ThreadPriority.Normal;     // Revert specified priority
          }
          catch (Exception ex)
          {
              Logger.WriteToLog("Unable to readjust thread priority", ex);
          }
      }

      // Logs the final code, including the starting value 1 when no native run took place.
      Logger.WriteToLog("RunBackup returned:" + result);
      return result;
    }
    /// <summary>
    /// Prepares the shadow copy under the host's own account, then runs the backup under the UI
    /// user's identity with useVSS false. The shadow copy is cleaned only after the impersonation
    /// scope has ended, so cleanup also runs under the host account.
    /// </summary>
    public UInt32 RunBackup_ElevateShadowCopyOnly(bool useVSS,
        bool enableSsl,
        string machineID,
        string passkey,
        string redirectorIP,
        Int32 redirectorPort,
        string backupSetName,
        string iclFile,
        string path,
        string workFolder,
        string tempFolder,
        Int32 uiProcessId)
    {
        // Use lower thread priority, defaults to lower if true
        bool shouldRestorePriority = false;
        if (OLBUDebugProperties.GetOLBUDebugPropertyBool("LowPriorityRunBackup", true))
        {
            try
            {
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                shouldRestorePriority = true;
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Unable to adjust thread priority", ex);
            }
        }

        // Starts at 0. If VSS is off and a cancel arrives before the backup starts, no step
        // changes it and 0 is returned.
        uint result = 0;
        ResetCancelState();
        if (IBuEngHostDefs.GetNativePlatformType() == PlatformVssType.ARCH_INVALID)
            useVSS = false;
        try
        {
            Logger.WriteToLog("starting backup for fileset: " + backupSetName + " with useVss Value: " + useVSS);

            bool shadowCopyCreated = false;

            // Prepare shadow copy
            try
            {
                // If preparation fails, shadowCopyCreated stays false and no cleanup is attempted.
                // The backup still runs, and its code replaces the preparation error.
                if (useVSS)
                {
                    Logger.WriteToLog("Preparing shadow copy", Logger.OLBULogLevel.INFO);
                    result = PrepareShadowCopy(iclFile);
                    if (result != 0)
                    {
                        Logger.WriteToLog("Error preparing shadow copy: {0}", result, Logger.OLBULogLevel.INFO);
                    }
                    else
                    {
                        shadowCopyCreated = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("PrepareShadowCopy threw exception", ex);
            }

            // Impersonate UI process to back up files from the shadow copy (such as AD, MS SQL backups, and Lotus Domino)
            try
            {
                if (!IsOperationCancelled())
                {
                    using (ImpersonationHelper imp = new ImpersonationHelper(uiProcessId))
                    {
                        // Without impersonation the backup is not started, and the method returns
                        // 1.
                        if (!imp.Impersonating)
                        {
                            Logger.WriteToLog("Unable to switch user context, backup not started", Logger.OLBULogLevel.INFO);
                            result = 1;
                        }
                        else if (!IsOperationCancelled())
                        {
                            Logger.WriteToLog("STARTING - RunBackup", Logger.OLBULogLevel.INFO);
                            result = RunBackup(false, true, machineID, passkey, redirectorIP, redirectorPort,
                                               backupSetName, iclFile, path, workFolder, tempFolder,
                                               scanFunc, transferFunc, cancelFunc, failedFileFunc);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("RunBackup threw exception: ", ex);
            }

            // Clean shadow copy
            try
            {
                // Runs after the using block has disposed the helper, so the host account, not the
                // user, releases the shadow copy.
                if (shadowCopyCreated)
                {
                    Logger.WriteToLog("Cleaning shadow copy");
                    uint rc = CleanShadowCopy();
                    if (rc != 0)
                    {
                        Logger.WriteToLog("Error cleaning shadow copy: {0}", rc, Logger.OLBULogLevel.INFO);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("CleanShadowCopy threw exception", ex);
            }
        }
        catch (Exception ex)
        {
            // Catches anything the inner try blocks let through. result keeps its last value.
            Logger.WriteToLog("RunBackup_ElevateShadowCopyOnly threw exception", ex);
        }
        finally
        {
            try
            {
                if (shouldRestorePriority)
                    Thread.CurrentThread.Priority = ThreadPriority.Normal;     // Revert specified priority
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Unable to readjust thread priority", ex);
            }
        }

        Logger.WriteToLog("RunBackup_ElevateShadowCopyOnly returned: {0}", result, Logger.OLBULogLevel.INFO);
        return result;
    }

    /// <summary>
    /// Closes each handle that is not IntPtr.Zero. It returns 1 if either close fails or throws,
    /// and 0 otherwise, including when both handles are zero.
    /// </summary>
    static uint CloseHandles(IntPtr idpProcess, IntPtr userToken)
    {
        uint errorCode = 0;

        try
        {
            if (idpProcess != IntPtr.Zero)
            {
                Logger.WriteToLog("STARTING - CloseHandle(idpProcess)", Logger.OLBULogLevel.INFO);
                if (!CloseHandle(idpProcess))
                {
                    Logger.WriteToLog("Error - Unable to close ipd process handle, error: {0}", GetLastError(), Logger.OLBULogLevel.INFO);
                    errorCode = 1;
                }
                Logger.WriteToLog("COMPLETED - CloseHandle(idpProcess)", Logger.OLBULogLevel.INFO);
            }

            if (userToken != IntPtr.Zero)
            {
                Logger.WriteToLog("STARTING - CloseHandle(userToken)", Logger.OLBULogLevel.INFO);
                if (!CloseHandle(userToken))
                {
                    Logger.WriteToLog("Error - Unable to close userToken handle, error: {0}", GetLastError(), Logger.OLBULogLevel.INFO);
                    errorCode = 1;
                }
                Logger.WriteToLog("COMPLETED - CloseHandle(userToken)", Logger.OLBULogLevel.INFO);
            }
        }
        catch (Exception ex)
        {
            Logger.WriteToLog("Error closing handles", ex);
            errorCode = 1;
        }

        return errorCode;
    }

    /// <summary>
    /// Restores only under the UI user's identity. With uiProcessId 0, or when the token's user
    /// does not match the caller, RunRestore is never called and 1 is returned.
    /// </summary>
    public UInt32 WRunRestore(
        bool enableSsl,
        string machineID,
        string passkey,
        string redirectorIP,
        Int32 redirectorPort,
        string backupSetName,
            string path,
            string workFolder,
            string tempFolder,
        ref string[] restoreFileList,
        ref int restoreFileListSize,
        string fileListBufferPath,
        string locationToRestoreFiles,
        bool includeDeleted,
        OverwriteStatus overwriteStatus,
        Int32 uiProcessId)
    {
      // Starts at 1 and is only replaced by a RunRestore return value.
      UInt32 result = 1;
      ResetCancelState();
      Logger.WriteToLog("starting restore for backupSet: " + backupSetName);

      Logger.WriteToLog("Switching user context to restore files", Logger.OLBULogLevel.INFO);
      using (ImpersonationHelper imp = new ImpersonationHelper(uiProcessId))
      {
          if (imp.Impersonating)
          {
              try
              {
                  result = RunRestore(enableSsl, machineID, passkey, redirectorIP, redirectorPort,
                                backupSetName, path, workFolder, tempFolder,
                                restoreFileList, ref restoreFileListSize, fileListBufferPath,
                                locationToRestoreFiles, includeDeleted, overwriteStatus,
                                scanFunc, transferFunc, cancelFunc, failedFileFunc);
              }
              catch (Exception ex)
              {
                  Logger.WriteToLog("RunRestore threw exception:", ex);
              }
          }
      }

      Logger.WriteToLog("RunRestore returned: " + result);
      return result;
    }

    /// <summary>
    /// Wraps one rule in one-element arrays with count 1. It does not touch the cancel flags, so
    /// WRunBackup can call it in its loop without clearing a pending cancel.
    /// </summary>
    public UInt32 WRuleAdd(Int32 type, string rulePath, string iclFileName)
    {
      UInt32 result = 1;
      int[] nType = new[] { type };
      string[] sRulePath = new[] { rulePath };
      try
      {
        result = RuleAdd(nType, sRulePath, iclFileName, 1);
      }
      catch (Exception ex)
      {
        Logger.WriteToLog("RuleAdd threw exception: ", ex);
      }
      Logger.WriteToLog("RuleAdd returned:" + result, Logger.OLBULogLevel.TRACE);
      return result;
    }

    /// <summary>
    /// Passes the caller's parallel arrays and count straight to the engine. Unlike WRuleAdd, it
    /// clears the cancel flags first.
    /// </summary>
    public UInt32 WRulesAdd(Int32[] type, ref string[] rulePath, string iclFileName, int count)
    {
      UInt32 result = 1;
      ResetCancelState();
      try
      {
        result = RuleAdd(type, rulePath, iclFileName, count);
      }
      catch (Exception ex)
      {
        Logger.WriteToLog("RulesAdd threw exception: ", ex);
      }
      Logger.WriteToLog("RulesAdd returned:" + result, Logger.OLBULogLevel.TRACE);
      return result;
    }

    /// <summary>
    /// Returns 1 if the native call throws. Otherwise it returns the engine's code.
    /// </summary>
    public UInt32 WBuEngRuleRemove(string filePath, string iclFileName)
    {
        UInt32 result = 1;
        try
        {
            result = BuEngRuleRemove(filePath, iclFileName);
        }
        catch (Exception ex)
        {
            Logger.WriteToLog("BuEngRuleRemove threw exception: ", ex);
        }
        Logger.WriteToLog("BuEngRuleRemove returned:" + result, Logger.OLBULogLevel.TRACE);
        return result;
    }

    /// <summary>
    /// Same wrapper pattern: 1 on exception, otherwise the engine's code.
    /// </summary>
    public UInt32 WBuEngDeleteAllRules(string iclFileName)
    {
        UInt32 result = 1;
        try
        {
            result = BuEngDeleteAllRules(iclFileName);
        }
        catch (Exception ex)
        {
            Logger.WriteToLog("BuEngDeleteAllRules threw exception: ", ex);
        }
        Logger.WriteToLog("BuEngDeleteAllRules returned:" + result, Logger.OLBULogLevel.TRACE);
        return result;
    }

    /// <summary>
    /// Counts the included files and bytes as the UI user, since files visible only to that user
    /// must be counted too. Without impersonation the totals are left untouched and 1 is returned.
    /// </summary>
    public UInt32 WBuEngGetIncludedStat(string iclFileName, ref UInt64 filecount, ref UInt64 bytecount, Int32 uiProcessId)
    {
      UInt32 result = 1;
      ResetCancelState();

      using (ImpersonationHelper imp = new ImpersonationHelper(uiProcessId))
      {
          if (imp.Impersonating)
          {
              try
              {
                  result = BuEngGetIncludedStat(iclFileName, ref filecount, ref bytecount, scanFunc);
              }
              catch (Exception ex)
              {
                  Logger.WriteToLog("BuEngGetIncludedStat threw exception: ", ex);
              }
          }
      }
      Logger.WriteToLog("BuEngGetIncludedStat returned:" + result, Logger.OLBULogLevel.TRACE);
      return result;
    }

    /// <summary>
    /// The caller supplies the per-file arrays sized for the expected entries. The name and path
    /// arrays are built from the returned pointers only when the code is 0 and no cancel was
    /// requested. IntPtrToStringArray frees those blocks.
    /// </summary>
    public UInt32 WBuEngGetBackupList(
        bool enableSsl,
        string machineID,
        string passkey,
        string redirectorIP,
        Int32 redirectorPort,
        string backupSetName,
        string path,
        string workFolder,
        string tempFolder,
      ref string[] OutputFileNameArray, ref string[] OutputFilePathArray,
      ref Int64[] createTimes, ref UInt64[] fileIds,
      ref byte[] fileIsDeletedFlags, ref Int64[] fileModTimes, ref UInt64[] sizesInBytes,
      bool includeDeleted, ref int backupCount)
    {
      IntPtr pFiles = IntPtr.Zero;
      IntPtr pPaths = IntPtr.Zero;
      UInt32 result = 1;
      ResetCancelState();
      try
      {
        result = BuEngGetBackupList(enableSsl, machineID, passkey, redirectorIP, redirectorPort,
                                    backupSetName, path, workFolder, tempFolder,
                                    ref pFiles, ref pPaths, createTimes, fileIds, fileIsDeletedFlags,
                                    fileModTimes, sizesInBytes, includeDeleted, ref backupCount, cancelFunc);

        // Both string arrays use backupCount as their length, so the engine must return that many
        // entries in each block.
        if ((result == 0) && !IsOperationCancelled())
        {
            OutputFileNameArray = IntPtrToStringArray<char>(backupCount, pFiles);
            OutputFilePathArray = IntPtrToStringArray<char>(backupCount, pPaths);
        }
      }
      catch (Exception ex)
      {
        Logger.WriteToLog("BuEngGetBackupList threw exception for backup set: " + backupSetName, ex);
      }
      // The summary line names the first returned file when there is one. Otherwise it logs the
      // code alone.
      if ((OutputFileNameArray != null) && (OutputFileNameArray.Length > 0))
          Logger.WriteToLog("BuEngGetBackupList returned {0} files for '{1}', code: {2}, first file: {3}",
              Logger.OLBULogLevel.INFO, backupCount.ToString(), backupSetName, result.ToString(),
              OutputFileNameArray[0]);
      else
          Logger.WriteToLog("BuEngGetBackupList returned no files for '{0}', code: {1}",
              backupSetName, result.ToString(), Logger.OLBULogLevel.INFO);

      return result;
    }

    /// <summary>
    /// Restores chosen revisions under the UI user's identity. The parallel arrays must each hold
    /// restoreFileSize entries, and 1 is returned when impersonation does not happen.
    /// </summary>
    public UInt32 WBuEngRestoreEarlierRevision(
        bool enableSsl,
        string machineID,
        string passkey,
        string redirectorIP,
        Int32 redirectorPort,
        string backupSetName,
            string path,
            string workFolder,
            string tempFolder,
        ref string[] restoreFileList,
        ref string[] restoreFileDirList,
      ref Int64[] backupTimes,
          ref UInt64[] backupIDs,
      ref Int64[] backupVersions,
        int restoreFileSize,
        string locationToRestoreFiles,
        bool includeDeleted,
        OverwriteStatus overwriteStatus,
        Int32 uiProcessId)
    {
      UInt32 result = 1;
      ResetCancelState();
      Logger.WriteToLog("Switching user context to restore files", Logger.OLBULogLevel.INFO);
      using (ImpersonationHelper imp = new ImpersonationHelper(uiProcessId))
      {
          if (imp.Impersonating)
          {
              try
              {
                  result = BuEngRestoreEarlierRevision(enableSsl, machineID, passkey, redirectorIP, redirectorPort,
                                                       backupSetName, path, workFolder, tempFolder,
                                                       restoreFileList, restoreFileDirList, backupTimes, backupIDs,
                                                       backupVersions, restoreFileSize, locationToRestoreFiles,
                                                       includeDeleted, overwriteStatus,
                                                       scanFunc, transferFunc, cancelFunc, failedFileFunc);
              }
              catch (Exception ex)
              {
                  Logger.WriteToLog("BuEngRestoreEarlierRevision threw exception: ", ex);
              }
          }
      }
      Logger.WriteToLog("BuEngRestoreEarlierRevision returned:" + result);
      return result;
    }

    /// <summary>
    /// Runs as the host account, with no impersonation. The caller's arrays are filled in place,
    /// and revisionCount receives the number of revisions.
    /// </summary>
    public UInt32 WBuEngGetFileRevisionInfo(
        bool enableSsl,
        string machineID,
        string passkey,
        string redirectorIP,
        Int32 redirectorPort,
        string backupSetName,
        string path,
        string workFolder,
        string tempFolder,
        string targetFileName,
        string targetFilePath,
        ref Int64[] createTimes, ref UInt32[] revNums,
        ref Int64[] fileModTimes, ref UInt64[] sizesInBytes,
        bool includeDeleted, ref int revisionCount)
    {
      // Starts at 1, so an exception from the native call is reported as 1 after logging.
      UInt32 result = 1;
      ResetCancelState();
      try
      {
        result = BuEngGetFileRevisionInfo(enableSsl, machineID, passkey, redirectorIP, redirectorPort,
                                          backupSetName, path, workFolder, tempFolder,
                                          targetFileName, targetFilePath, createTimes,
                                          revNums, fileModTimes, sizesInBytes,
                                          includeDeleted, ref revisionCount, cancelFunc);
      }
      catch (Exception ex)
      {
        Logger.WriteToLog("BuEngGetFileRevisionInfo threw exception: ", ex);
      }
      Logger.WriteToLog("BuEngGetFileRevisionInfo returned:" + result);
      return result;
    }

    /// <summary>
    /// Sends the engine a one-slot block whose only entry is a null pointer. The engine can return
    /// a new block and count through the same references. On success the names are copied out and
    /// the block freed; otherwise the outputs are null and 0.
    /// </summary>
    public UInt32 WBuEngGetListOfBackupSets(
        bool enableSsl,
        string machineID,
        string passkey,
        string redirectorIP,
        Int32 redirectorPort,
            string path,
            string workFolder,
            string tempFolder,
        ref string[] backupSetNames,
        ref int backupSetCount)
    {
        // The starting count of 1 matches the one-slot block built below.
        int setCount = 1;
        UInt32 result = 1;
        ResetCancelState();
        string[] inputNames = new string[setCount];
        // The block is allocated in COM task memory so that IntPtrToStringArray can later free a
        // returned block the same way.
        IntPtr pMarshalledInput = StringArrayToIntPtr<char>(inputNames);
        try
        {
            result = BuEngGetListOfBackupSets(enableSsl, machineID, passkey, redirectorIP, redirectorPort,
                                          path, workFolder, tempFolder,
                                          ref pMarshalledInput, ref setCount);

            // All three conditions are needed before the returned pointer is read. If an exception
            // occurs, the caller's backupSetNames and backupSetCount keep their old values.
            if (setCount > 0 && result == 0 && pMarshalledInput != IntPtr.Zero)
            {
                backupSetNames = IntPtrToStringArray<char>(setCount, pMarshalledInput);
                backupSetCount = setCount;
            }
            else
            {
                backupSetNames = null;
                backupSetCount = 0;
            }
        }
        catch (Exception ex)
        {
            Logger.WriteToLog("BuEngGetListOfBackupSets threw exception:", ex);
        }

        Logger.WriteToLog("BuEngGetListOfBackupSets returned:" + result);
        return result;
    }

    /// <summary>
    /// Passes the caller's id array and count straight through. The engine polls the cancel
    /// callback during the purge.
    /// </summary>
    public UInt32 WBuEngPurgeBackedUpFiles(
        bool enableSsl,
        string machineID,
        string passkey,
        string redirectorIP,
        Int32 redirectorPort,
        string backupSetName,
            string path,
            string workFolder,
            string tempFolder,
        ulong[] fileIDs, int numFileIds)
    {
      UInt32 result = 1;
      ResetCancelState();
      try
      {
        result = BuEngPurgeBackedUpFiles(enableSsl, machineID, passkey, redirectorIP, redirectorPort, backupSetName, path,
            workFolder, tempFolder, fileIDs, numFileIds, cancelFunc);
      }
      catch (Exception ex)
      {
        Logger.WriteToLog("BuEngPurgeAllBackedUpFiles threw exception:", ex);
      }
      Logger.WriteToLog("BuEngPurgeAllBackedUpFiles returned:" + result);
      return result;
    }

    /// <summary>
    /// The code is logged as eight hexadecimal digits: code 5 is written as 0x00000005, and 0x1F as
    /// 0x0000001F. An empty or null builder after the call is logged as no string.
    /// </summary>
    public void WBuEngGetErrorString(uint code, ref StringBuilder errorString, uint cchString, ref uint amt)
    {
      // Call PInvoke

      try
      {
        BuEngGetErrorString(code, errorString, cchString, ref amt);
      }
      catch (Exception ex)
      {
         Logger.WriteToLog("BuEngGetErrorString threw exception for error: 0x" + code.ToString("X").PadLeft(8, '0') + ", ", ex);
      }

      if (errorString != null && errorString.Length > 0)
          Logger.WriteToLog("BuEngGetErrorString returned: (0x{0}), {1}", code.ToString("X").PadLeft(8, '0'), errorString.ToString(), Logger.OLBULogLevel.INFO);
      else
          Logger.WriteToLog("BuEngGetErrorString returned no string for error: 0x{0}", code.ToString("X").PadLeft(8, '0'), Logger.OLBULogLevel.INFO);
    }

    /// <summary>
    /// Only the count is returned, through backupFileCount. The log line reports it together with
    /// the native code.
    /// </summary>
    public UInt32 WBuEngGetBackupListFileCount(bool enableSsl,
                                               string machineID,
                                               string passkey,
                                               string redirectorIP,
                                               Int32 redirectorPort,
                                               string backupSetName,
                                               string path,
                                               string workFolder,
                                               string tempFolder,
                                               bool includeDeleted,
                                               ref int backupFileCount)
    {
        UInt32 result = 1;
        ResetCancelState();
        try
        {
            result = BuEngGetBackupListFileCount(enableSsl, machineID, passkey, redirectorIP, redirectorPort,
                                              backupSetName, path, workFolder, tempFolder,
                                              includeDeleted, ref backupFileCount, cancelFunc);
        }
        catch (Exception ex)
        {
            Logger.WriteToLog("BuEngGetBackupListFileCount threw exception:", ex);
        }

        Logger.WriteToLog("BuEngGetBackupListFileCount returned {0} files for '{1}', code: {2}",
                              Logger.OLBULogLevel.INFO, backupFileCount.ToString(), backupSetName, result.ToString());

        return result;
    }

    /// <summary>
    /// Takes no arguments and does not touch the cancel flags. It returns 1 if the native call
    /// throws.
    /// </summary>
    public UInt32 WLegacy_IsSubscribed()
    {
      UInt32 result = 1;
      try
      {
        result = Legacy_IsSubscribed();
        Logger.WriteToLog("Legacy_IsSubscribed returned: " + result);
      }
      catch (Exception ex)
      {
        Logger.WriteToLog("Legacy_IsSubscribed threw exception:", ex);
      }
      return result;
    }

    /// <summary>
    /// Copies size pointers out of the native block and converts each one, freeing it, then frees
    /// the block itself. A size of 0 or a null block gives null, not an empty array. Example: size
    /// 3 reads three pointers, makes three strings and frees four allocations.
    /// </summary>
    static string[] IntPtrToStringArray<GenChar>(int size, IntPtr rRoot) where GenChar : struct
    {
      string[] outputStr = null;
      if ((size > 0) && (rRoot != IntPtr.Zero))
      {
        IntPtr[] strArray = new IntPtr[size];
        Marshal.Copy(rRoot, strArray, 0, size);
        outputStr = new string[size];
        for (int i = 0; i < size; i++)
        {
          outputStr[i] = IntPtrToString<GenChar>(strArray[i]);
        }
        Marshal.FreeCoTaskMem(rRoot);
      }
      return outputStr;
    }

    /// <summary>
    /// A null pointer gives string.Empty. Any other pointer is read as Unicode when GenChar is
    /// char, or as ANSI otherwise, and is then freed. A pointer must therefore come from COM task
    /// memory and be passed here only once.
    /// </summary>
    static string IntPtrToString<GenChar>(IntPtr strPtr)
    {
        string outputStr = string.Empty;
        if (strPtr != IntPtr.Zero)
        {
            if (typeof(GenChar) == typeof(char))
            {
                // Regular UnicodeString
                outputStr = Marshal.PtrToStringUni(strPtr);
            }
            else
            {
                // Any other character type is read as an ANSI string
                outputStr = Marshal.PtrToStringAnsi(strPtr);
            }

            Marshal.FreeCoTaskMem(strPtr);
        }
        return outputStr;
    }

    /// <summary>
    /// Allocates IntPtr.Size bytes per entry and fills each slot with a COM task memory copy of the
    /// string. Example: one entry on a 64-bit process needs 8 bytes. When GenChar is neither char
    /// nor byte, a slot keeps IntPtr.Zero.
    /// </summary>
    static IntPtr StringArrayToIntPtr<GenChar>(string[] InputStrArray) where GenChar : struct
    {
      int numArrays = InputStrArray.Length;
      IntPtr[] ptrArray = new IntPtr[numArrays];
      Int32 ptrLength = IntPtr.Size * numArrays;
      IntPtr marshalledInputStrArrayPtr = Marshal.AllocCoTaskMem(ptrLength);
      // The input strings are also echoed to the console.
      Console.WriteLine("input strings in managed code:");
      for (int i = 0; i < numArrays; i++)
      {
        Console.Write(" {0}", InputStrArray[i]);
        // A null string is a null pointer, as the .NET Framework's Marshal makes it; Mono's throws
        if (InputStrArray[i] == null)
          ptrArray[i] = IntPtr.Zero;
        else if (typeof(GenChar) == typeof(char))
          ptrArray[i] = Marshal.StringToCoTaskMemUni(InputStrArray[i]);
        else if (typeof(GenChar) == typeof(byte))
          ptrArray[i] = Marshal.StringToCoTaskMemAnsi(InputStrArray[i]);
      }
      Marshal.Copy(ptrArray, 0, marshalledInputStrArrayPtr, numArrays);
      return marshalledInputStrArrayPtr;
    }
    /// <summary>
    /// Only sets the static flag. The engine learns of the cancel the next time it polls
    /// backupEngine_OnCancel, and the wrapper methods check the flag between their steps.
    /// </summary>
    public void WCancelBackupRestore()
    {
        m_cancelBackupOrRestore = true;
        Logger.WriteToLog("User intends to cancel the operation");
    }
    /// <summary>
    /// Clears both flags together, so the next cancel request is again reported once to the engine.
    /// </summary>
    private void ResetCancelState()
    {
        Logger.WriteToLog("Resetting cancel state", Logger.OLBULogLevel.TRACE);
        m_symantecInformedOfCancel = false;
        m_cancelBackupOrRestore = false;
    }
    private bool IsOperationCancelled()
    {
      return m_cancelBackupOrRestore;
    }
    /// <summary>
    /// Static and shared by every operation on the host. A cancel therefore applies to whatever
    /// operation is running when the engine next polls.
    /// </summary>
    private static bool m_cancelBackupOrRestore = false;
    /// <summary>
    /// Keeps backupEngine_OnCancel from returning 1 more than once per cancel request.
    /// </summary>
    private static bool m_symantecInformedOfCancel = false;

    #endregion Implementation of IBuEngWCFInterface

    /// <summary>
    /// Switches the calling thread to the user who owns a given process, and switches it back on
    /// Dispose. Impersonating is true only after the process and token were opened, the token's
    /// user matched the caller and WindowsIdentity.Impersonate succeeded.
    /// </summary>
    class ImpersonationHelper : IDisposable
    {
        WindowsImpersonationContext m_impersonation;
        public bool Impersonating { get { return (m_impersonation != null); } }
        IntPtr m_ourUserToken = IntPtr.Zero;
        IntPtr m_idpProcess = IntPtr.Zero;

        public ImpersonationHelper() { }
        /// <summary>
        /// A process id of 0 skips impersonation, so Impersonating stays false and callers treat
        /// that as failure.
        /// </summary>
        public ImpersonationHelper(int uiProcessId)
        {
            if (uiProcessId != 0)
                Impersonate(uiProcessId);
        }

        /// <summary>
        /// Dispose undoes the impersonation and closes the handles. Using blocks therefore restore
        /// the host identity even when the native call throws.
        /// </summary>
        public void Dispose() { UndoImpersonation(); }

        public void Impersonate(int uiProcessId)
        {
            // A second call while already impersonating does nothing.
            if (m_impersonation == null)
            {
                try
                {
                    Logger.WriteToLog("STARTING - OpenProcess: {0}", uiProcessId, Logger.OLBULogLevel.INFO);
                    // AllAccess is requested on the UI process. A zero handle skips the token
                    // step, and Impersonating stays false.
                    m_idpProcess = OpenProcess(SymantecBackup.ProcessAccess.AllAccess, false, uiProcessId);
                    Logger.WriteToLog("COMPLETED - OpenProcess", Logger.OLBULogLevel.INFO);

                    if (m_idpProcess != IntPtr.Zero)
                    {
                        Logger.WriteToLog("STARTING - OpenProcessToken: {0}", m_idpProcess, Logger.OLBULogLevel.INFO);
                        // Only a process of the calling user; a binding that names no caller leaves the host's own account
                        WindowsIdentity caller = ServiceSecurityContext.Current != null ? ServiceSecurityContext.Current.WindowsIdentity : WindowsIdentity.GetCurrent();
                        // The token may open but belong to another user. In that case no
                        // impersonation happens, but the token handle is still stored, so
                        // UndoImpersonation closes it.
                        if (OpenProcessToken(m_idpProcess, System.Security.Principal.TokenAccessLevels.AllAccess, ref m_ourUserToken) &&
                            new WindowsIdentity(m_ourUserToken).Name == caller.Name)
                        {
                            Logger.WriteToLog("COMPLETED - OpenProcessToken", Logger.OLBULogLevel.TRACE);

                            Logger.WriteToLog("STARTING - WindowsIdentity.Impersonate: {0}", m_ourUserToken, Logger.OLBULogLevel.INFO);

                            //flush any existing logs and stop current file stream
                            Logger.FlushPendingWrites();

                            //Do the impersonation
                            m_impersonation = WindowsIdentity.Impersonate(m_ourUserToken);

                            //Switch file stream to point to local user's file
                            Logger.SwitchToLocalUserLogFile();

                            Logger.WriteToLog("COMPLETED - WindowsIdentity.Impersonate", Logger.OLBULogLevel.INFO);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception during the switch is only logged. Impersonating remains false,
                    // and callers fall back to their failure result.
                    Logger.WriteToLog("Error switching user context, unable to back up some remote files: ", ex);
                }
            }
        }

        /// <summary>
        /// The order matters: pending log writes are flushed, the identity is reverted, and then
        /// the log stream is pointed back at the system user's file. Handles are closed whether or
        /// not impersonation happened.
        /// </summary>
        public void UndoImpersonation()
        {
            if (m_impersonation != null)
            {
                try
                {
                    Logger.WriteToLog("STARTING - impersonation.Undo", Logger.OLBULogLevel.INFO);

                    //flush any existing logs and stop current file stream
                    Logger.FlushPendingWrites();

                    // m_impersonation is cleared only after Undo returns. If Undo throws,
                    // Impersonating still reports true.
                    m_impersonation.Undo();
                    m_impersonation = null;

                    //Switch file stream to point to System user's file
                    Logger.SwitchToSystemUserLogFile();

                    Logger.WriteToLog("COMPLETED - impersonation.Undo", Logger.OLBULogLevel.INFO);
                }
                catch (Exception ex)
                {
                    Logger.WriteToLog("Error switching user context back to SYSTEM", ex);
                }
            }

            // Closes whichever handles were opened, even after a failed or mismatched attempt.
            // Both fields are then zeroed so that a second Dispose closes nothing.
            CloseHandles(m_idpProcess, m_ourUserToken);
            m_idpProcess = IntPtr.Zero;
            m_ourUserToken = IntPtr.Zero;
        }
    }
  }
}
