/*
 * Defines the WCF duplex contract through which a client drives a backup engine host: backups,
 * restores, inclusion rules, backup set and revision queries, purges and cancellation, plus the
 * callbacks the host sends back during a run. Most operations return a uint status code, which
 * WBuEngGetErrorString can turn into text. List results come back through ref arrays paired with
 * an int count, because WCF sends ref parameters to the service and back again. Three enums carry
 * platform, architecture and overwrite choices.
 */
using System;
namespace IBuEngHost
{
    using System.ServiceModel;

    /// <summary>
    /// SessionMode.Required makes WCF reject any binding that cannot carry a session.
    /// CallbackContract makes the contract duplex, so a client must open it with an InstanceContext
    /// that holds an IBuEngCallbacks implementation; the host's callbacks then travel over that
    /// session's channel.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IBuEngCallbacks))]
	internal interface IBuEngWCFInterface
	{
        //--------------------------------------------------------------------------------------------
	    [OperationContract]
	    uint WRunBackup(
	        bool useVSS,
	        bool enableSsl,
	        string machineID,
	        string passkey,
	        string redirectorIP,
	        int redirectorPort,
	        string backupSetName,
	        string iclFile,
	        string path,
	        string workFolder,
	        string tempFolder,
            int uiProcessId
	    );

        //--------------------------------------------------------------------------------------------

	    [OperationContract]
	    uint WRunRestore(
	        bool enableSsl,
	        string machineID,
	        string passkey,
	        string redirectorIP,
	        int redirectorPort,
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
            int uiProcessId	    
	    );

        //--------------------------------------------------------------------------------------------
	
        [OperationContract]
	    uint WRuleAdd(
	        int type,
	        string rulePath,
	        string iclFileName
	    );

        //--------------------------------------------------------------------------------------------

        [OperationContract]
	    uint WRulesAdd(
	        int[] type,
	        ref string[] rulePath,
	        string iclFileName,
	        int count
	    );

        //--------------------------------------------------------------------------------------------

        [OperationContract]
	    uint WBuEngGetIncludedStat(
            string iclFileName,
            ref ulong filecount,
            ref ulong bytecount,
            int uiProcessId
	    );
        
        //--------------------------------------------------------------------------------------------
	
        [OperationContract]
	    uint WBuEngDeleteAllRules(
            string iclFileName
	    );
	
        //--------------------------------------------------------------------------------------------

        [OperationContract]
	    uint WBuEngRuleRemove(
            string filePath,
            string iclFileName
	    );
	
        //--------------------------------------------------------------------------------------------
	
        [OperationContract]
	    uint WBuEngGetBackupList(
            bool enableSsl,
            string machineID,
            string passkey,
            string redirectorIP,
            int redirectorPort,
            string backupSetName,
            string path,
            string workFolder,
            string tempFolder,
	        ref  string[] filenames,
	        ref  string[] filePaths,
            ref long[] createTimes,
	        ref  ulong[] fileIds,
	        ref  byte[] fileIsDeletedFlags,
	        ref long[] fileModTimes,
	        ref ulong[] sizesInBytes,
            bool includeDeleted,
	        ref int backupCount
	    );

        //--------------------------------------------------------------------------------------------

	    [OperationContract]
	    uint WBuEngRestoreEarlierRevision(
	        bool enableSsl,
	        string machineID,
	        string passkey,
	        string redirectorIP,
	        int redirectorPort,
	        string backupSetName,
	        string path,
	        string workFolder,
	        string tempFolder,
	        ref string[] restoreFileList,
	        ref string[] restoreFileDirList,
	        ref long[] backupTimes,
	        ref ulong[] backupIDs,
	        ref long[] backupVersions,
	        int restoreFileSize,
	        string locationToRestoreFiles,
            bool includeDeleted,
	        OverwriteStatus overwriteStatus,
	        int uiProcessId
	    );

        //--------------------------------------------------------------------------------------------

	    [OperationContract]
	    uint WBuEngGetFileRevisionInfo(
            bool enableSsl,
	        string machineID,
	        string passkey,
	        string redirectorIP,
	        int redirectorPort,
	        string backupSetName,
	        string path,
	        string workFolder,
	        string tempFolder,
	        string targetFileName,
	        string targetFilePath,
	        ref long[] createTimes,
	        ref uint[] revNums,
	        ref long[] fileModTimes,
	        ref ulong[] sizesInBytes,
	        bool includeDeleted,
            ref int revisionCount
        );

        //--------------------------------------------------------------------------------------------

        [OperationContract]
	    uint WBuEngGetListOfBackupSets(
            bool enableSsl,
	        string machineID,
	        string passkey,
	        string redirectorIP,
	        int redirectorPort,
	        string path,
	        string workFolder,
	        string tempFolder,
	        ref string[] backupSetNames,
            ref int backupSetCount
        );

        //--------------------------------------------------------------------------------------------

        [OperationContract]
	    uint WBuEngPurgeBackedUpFiles(
            bool enableSsl,
	        string machineID,
	        string passkey,
	        string redirectorIP,
	        int redirectorPort,
	        string backupSetName,
	        string path,
	        string workFolder,
	        string tempFolder,
	        ulong[] fileIDs,
            int numFileIds
        );

        //--------------------------------------------------------------------------------------------
        // This call must remain synchronous
        [OperationContract]
	    void WBuEngGetErrorString(
            uint code,
            ref System.Text.StringBuilder errorString,
            uint cchString,
            ref uint amt
        );

        //--------------------------------------------------------------------------------------------

        [OperationContract]
        uint WBuEngGetBackupListFileCount(
            bool enableSsl,
            string machineID,
            string passkey,
            string redirectorIP,
            int redirectorPort,
            string backupSetName,
            string path,
            string workFolder,
            string tempFolder,
            bool includeDeleted,
            ref int backupFileCount);

        //--------------------------------------------------------------------------------------------

        [OperationContract]
        void WCancelBackupRestore();

        //--------------------------------------------------------------------------------------------
        // This call must remain synchronous
        [OperationContract]
        uint WLegacy_IsSubscribed();
	}

	/// <summary>
	/// Callback side of the duplex contract: the host calls these on the client's callback channel
	/// to report scan and transfer progress, cancellation, failed files and exceptions.
	/// </summary>
	internal interface IBuEngCallbacks
  {
        /// <summary>
        /// Every callback is one-way, which WCF allows only for void methods. The host sends each
        /// message without waiting for a reply, so a slow client handler does not hold up the
        /// sender. deltaByteCount is signed while byteCount is unsigned.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void backupEngine_OnScan(
            int reason,
            string directory,
            string file,
            UInt64 byteCount,
            Int64 deltaByteCount);

      /// <summary>
      /// Progress arrives as bytesCompleted against bytesToTransfer; for example, 512 of 2048 is 25
      /// percent. A client computing a ratio must handle bytesToTransfer being zero.
      /// </summary>
      [OperationContract(IsOneWay = true)]
      void backupEngine_OnTransfer(int phase, UInt64 bytesToTransfer,UInt64 bytesCompleted);

      /// <summary>
      /// Takes no arguments, so the client must keep its own record of which run it started.
      /// </summary>
      [OperationContract(IsOneWay = true)]
      void backupEngine_OnCancel();

      /// <summary>
      /// errcode is a UInt32, the same type as the code WBuEngGetErrorString accepts.
      /// </summary>
      [OperationContract(IsOneWay = true)]      
      void backupEngine_OnFailedFile(string pathname, UInt32 errcode);

      /// <summary>
      /// The exception arrives as three strings, message, exception name and method name, rather
      /// than as an exception object.
      /// </summary>
      [OperationContract(IsOneWay = true)]      
      void backupEngine_OnException(string msg, string exceptionName,
          string methodName);
  }

  /// <summary>
  /// Values are numbered implicitly from XP_X86 = 0, so VISTA_X86 is 1 and ARCH_INVALID is 5.
  /// Inserting a member anywhere but the end shifts every later value wherever these are stored or
  /// compared as ints.
  /// </summary>
  public enum PlatformVssType
  {
      XP_X86 = 0,
      VISTA_X86,
      W2K3_X86,
      W2K3_X64,
      VISTA_x64,
      /// <summary>
      /// Comes after the five platform values and so matches none of them.
      /// </summary>
      ARCH_INVALID
  }

  /// <summary>
  /// Bit32 and Bit64 are pinned to 0 and 1, so casting an int to OSArch gives a named member only
  /// for those two.
  /// </summary>
  public enum OSArch
  {
      Bit32 = 0,
      Bit64 = 1
  }
  /// <summary>
  /// Passed to WRunRestore and WBuEngRestoreEarlierRevision. Members are numbered 0 to 3 in
  /// declared order, so Overwrite_Never, at 0, is also the value of an unset field of this type.
  /// </summary>
  public enum OverwriteStatus
  {
      Overwrite_Never,
      Overwrite_NoPrompt,
      Overwrite_Prompt,
      /// <summary>
      /// Overwrite_Rename is 3, the highest value; casting any larger int gives an unnamed value.
      /// </summary>
      Overwrite_Rename      
  }
}
