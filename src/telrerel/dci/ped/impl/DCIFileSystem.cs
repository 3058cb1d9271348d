using System;
using System.Text;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Xml;

using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.util;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.impl {
    /// <summary>
    /// NDI is based on XML(version 1.0) and its default character coding is UTF-8.
    /// </summary>
    internal class DCIFileSystem : DCITaskBase, IDCIFileManager {
        /// <summary>Calls back to apply the passed file. This callback must not be null.</summary>
        public event DCIFileManagerEventHandler OnProcessing { add { m_dcidmeh += value; } remove { m_dcidmeh -= value; } }
        /// <summary>Calls back to relase the passed file. This callback can be null.</summary>
        public event DCIFileManagerReleaseEventHandler OnIdleRelease { add { m_dcidmreh += value; } remove { m_dcidmreh -= value; } }

        /// <summary>
        /// Raised by processFiles without a null check, so a batch with no OnProcessing handler
        /// throws and goes to the error path.
        /// </summary>
        private event DCIFileManagerEventHandler m_dcidmeh;
        /// <summary>
        /// Optional; every raise site checks it for null first.
        /// </summary>
        private event DCIFileManagerReleaseEventHandler m_dcidmreh;

        public int WorkerYieldDelay { set { m_WorkerYieldDelay = value; } }
        /// <summary>Only for the 1st worker</summary>
        public int LooserHibernateDelay { set { m_LooserHibernateDelay = value; } }
        /// <summary>Only for the winner</summary>
        public int WinnerWaitDelay { set { m_WinnerWaitDelay = value; } }
        public int MaxLengthOfFileList { set { m_MaxLengthOfFileList = value; } }
        public int FolderScanDelay {
            set {
                if (m_DelaySecOfSourceListUpdate != value && m_tmrFLR != null) {
                    // The period is value * 100 ms, so a value of 10 fires every 1000 ms, not
                    // every 10 s. The stored value changes only while the timer exists and the
                    // value differs.
                    m_tmrFLR.Change(value * 100, value * 100);
                    m_DelaySecOfSourceListUpdate = value;
                }
            }
        } // set.
        public string FilenameFormat { set { m_sFilenameFormat = value; } }

        //
        // Timers.
        //

        /// <summary>Timer for file list updates.</summary>
        private Timer m_tmrFLR;

        //
        // Threads.
        //

        /// <summary>Thread for file-scanning.</summary>
        private Thread m_thdFileScan;
        /// <summary>The file-processors list for DCI input.</summary>
        private DCIDriveInfo[] m_adcidiPut;	// method init must exist.
        /// <summary>The file-processors list for DCI output.</summary>
        private DCIDriveInfo[] m_adcidiGet;	// method init must exist.

        //
        // Sync-Primitives.
        //

        /// <summary>
        /// Lock for critical region: releasing 
        /// </summary>
        private Object oLock = new Object();

        /// <summary>Delay for processor throttle.</summary>
        private int m_WorkerYieldDelay = 30;
        /// <summary>Delay for processor phase release imposed upon errorneous cases.</summary>
        private int m_LooserHibernateDelay = 5;
        /// <summary>
        /// Delay for next folder-scan.
        /// </summary>
        private int m_WinnerWaitDelay = 10;
        /// <summary>Maximum length of the list of source files; -1 means no limit.</summary>
        private int m_MaxLengthOfFileList = -1;
        /// <summary>Deprecated. This has no effect now.</summary>
        private volatile bool m_IsUpdateEnabled = true;
        /// <summary>
        /// Written by the worker only and read nowhere in this class.
        /// </summary>
        private volatile bool m_IsIdle = true;
        /// <summary>
        /// 0 or 1 guard shared by the timer scan and the worker. The holder clears the queue or
        /// drains it while the other side backs off.
        /// </summary>
        private int m_IsFileListChanged = 0;

        /// <summary>Temporal cache to reduce memory allocation overhead. Not thread-safe.</summary>
        private Dictionary<string, object> m_dicArg = new Dictionary<string, object>(5);	// capacity = appState, sBoxName, folder_name(reserved), IsCheckFile, NeedRetry.

        //
        // Properties.
        //

        /// <summary>Default value is 10 sec.</summary>
        private int m_DelaySecOfSourceListUpdate = 10;
        /// <summary>Default value is 10 sec.</summary>
        private int m_DelaySecOfSourceFailedRetry = 10;
        /// <summary>
        /// Queue of source files (pathname) to be processed.
        /// </summary>
        private Queue m_queSourceFilename = Queue.Synchronized(new Queue());
        /// <summary>
        /// Signals that the list of source files was updated.
        /// </summary>
        private AutoResetEvent m_areSourceFileListUpdated = new AutoResetEvent(false);

        /// <summary>Filename Prefix. Default Format is "{0}".</summary>
        private string m_sFilenameFormat = "{0}";
        private string m_sFileExtension = "xml";
        /// <summary>
        /// The raw suffix is appended after the xml extension, so "a.xml" is written as "a.xml.raw"
        /// and a "*.xml" scan in that folder does not pick it up while it is written.
        /// </summary>
        private string m_sRawExtension = "raw"; // must be incremental: xml-->xml.raw
        /// <summary>
        /// Cycles 0..99 and is printed with two digits, so two files in the same millisecond differ
        /// as "_00" and "_01". It is not synchronized across concurrent put calls.
        /// </summary>
        private uint m_SerialNo = 0;
        private string m_sNamespace = "http://dalbero.com/dci/dds";
        private Encoding m_enc = Encoding.UTF8;

        /// <summary>Ctor.</summary>
        public DCIFileSystem(IDCIApplication imdciaParent, IEnumerable<DCIDriveInfo> adcidi, int DelaySecOfSourceListUpdate)
            : base(imdciaParent) {
            // A drive goes into the put list when it has a target folder and into the get list
            // when it has a source folder. One drive can be in both.
            List<DCIDriveInfo> ldcidiPut = new List<DCIDriveInfo>();
            List<DCIDriveInfo> ldcidiGet = new List<DCIDriveInfo>();
            foreach (DCIDriveInfo dcidi in adcidi) {
                if (!string.IsNullOrEmpty(dcidi.NDI_Target.FolderPath)) {
                    ldcidiPut.Add(dcidi);
                }
                if (!string.IsNullOrEmpty(dcidi.NDI_Source.FolderPath)) {
                    ldcidiGet.Add(dcidi);
                }
            }
            m_adcidiPut = ldcidiPut.ToArray();
            m_adcidiGet = ldcidiGet.ToArray();
            m_DelaySecOfSourceListUpdate = DelaySecOfSourceListUpdate;

            //
            // Create timers. file-list-update every DelaySecOfSourceListUpdate.
            //
            m_tmrFLR = new Timer(updateFileList, null, DelaySecOfSourceListUpdate * 100, DelaySecOfSourceListUpdate * 100);
        }

        public override bool init() { return true; }

        public override bool start() {
            //
            // Create threads. file-processor
            //
            m_thdFileScan = new Thread(runFileProcessing);
            // Published to the base task so it can track the worker thread.
            m_thdRun = m_thdFileScan; // IDCITask member variable.
            m_thdFileScan.Start();

            return true;
        }

        public override void stop() {
            // Wakes the worker, which waits for a scan that finds files, so that it sees IsStopped.
            IsStopped = true;
            m_areSourceFileListUpdated.Set();
            base.stop();
        }

        //
        // NetSend implementation member methods.
        //

        //--- ZERO-DATA-COPY on put() ---
        /// <summary>boxing 1.</summary>
        public bool put(object oValue, params object[] oaFNParam) { return put(null, oValue, oaFNParam); }
        /// <summary>boxing 2.</summary>
        public bool put(string sBoxName, object oValue, params object[] oaFNParam) {
            // determine the shared NDI path.
            DCIDriveInfo dcidiForTarget = null;
            foreach (DCIDriveInfo dcidi in m_adcidiPut) {
                // A null box name selects the first drive that has a target folder. That folder
                // holds the raw temp file.
                if ((null == sBoxName || sBoxName == dcidi.ID) && !string.IsNullOrEmpty(dcidi.NDI_Target.FolderPath)) {
                    dcidiForTarget = dcidi;
                    break;
                }
            } // foreach.
            // No matching target means nothing is written and the caller gets false.
            if (null == dcidiForTarget) return false;

            string sSourcePath = dcidiForTarget.NDI_Target.FolderPath;

            // ndi serialization	( Filename = "meta-data" + "serial-no"(count-max:XX) + yyyyMMdd_HHmmssfff.xml )
            // serial-number will be appended for network files to be assured of their unique names.
            string sFilenameXML = string.Format(m_sFilenameFormat, oaFNParam) +
                "_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff_") + (m_SerialNo++).ToString("d2") +
                "." + m_sFileExtension;

            m_SerialNo %= 100;
            string sFilenameXML_RAW = sFilenameXML + "." + m_sRawExtension; // for network atomicity (original filename cncl "00").

            // Retries every 5 s with no limit while the folder cannot be written. A permanent
            // failure, such as an unserializable type or a null oValue, goes to the caller.
            while (true) {
                TextWriter tw = null;
                try {
                    tw = new StreamWriter(sSourcePath + sFilenameXML_RAW, false, m_enc);
                    XmlTextWriter xw = new XmlTextWriter(tw);
                    xw.Formatting = Formatting.Indented;
                    XmlSerializerNamespaces xsn = new XmlSerializerNamespaces();
                    xsn.Add("dds", m_sNamespace);

                    //-----
                    XmlSerializer xs = new XmlSerializer(oValue.GetType());
                    xs.Serialize(xw, oValue, xsn); // oValue must be serialized content.
                    //-----

                } catch (Exception expObj) when (expObj is IOException || expObj.InnerException is IOException) {
                    Thread.Sleep(5000); // thread-safe.
                    continue; // for network failure.
                } // try~catch.
                finally { if (tw != null) tw.Close(); } // try~finally.

                break;
            } // while.

            // copy to another network-nodes.
            bool IsCopied = true;

            foreach (DCIDriveInfo dcidi in m_adcidiPut) {
                // Uses the same box filter as the selection above, so with a null box name the
                // file goes to every target folder. A failed copy is skipped and put returns
                // false.
                if ((null != sBoxName && sBoxName != dcidi.ID) || string.IsNullOrEmpty(dcidi.NDI_Target.FolderPath)) continue;
                string sTargetPath = dcidi.NDI_Target.FolderPath;
                try {
                    Directory.CreateDirectory(sTargetPath);
                    // Copying to the final ".xml" name only after the raw file is complete means
                    // readers never see a half-written xml file.
                    File.Copy(sSourcePath + sFilenameXML_RAW, sTargetPath + sFilenameXML, true);

                } catch (Exception) {
                    // network-failure.
                    IsCopied = false;
                }
            } // foreach.
            // delete the original file.
            File.Delete(sSourcePath + sFilenameXML_RAW);

            return IsCopied; // means success.
        }

        public object get(string sFilepath, Type typObj) {
            object oReturn = null;
            FileStream fisSource = null;	// to view the details of stream, 'read()' data.
            StreamReader srSource = null;
            try {
                fisSource = File.OpenRead(sFilepath);
                srSource = new StreamReader(fisSource, m_enc, false); // FIX 040525 DETECTING BOM WITHOUT ANY PROBLEM.
                XmlTextReader xr = new XmlTextReader(srSource);
                // A null resolver stops the reader from fetching external DTDs or entities during
                // deserialization.
                xr.XmlResolver = null;
                XmlSerializerNamespaces xsn = new XmlSerializerNamespaces();
                xsn.Add("dds", m_sNamespace);
                XmlSerializer xs = new XmlSerializer(typObj);
                oReturn = xs.Deserialize(xr);
            } finally {
                // Close the reader.
                if (null != srSource) srSource.Close();
            }// try~finally.

            return oReturn;

        }

        //--- DCI-FS-RFPS: processing ---
        /// <summary>For clarity, Timer is used instead of Thread.Sleep(...).</summary>
        private void updateFileList(object oValue) {
            // Skips this scan while the worker holds the flag. The flag is cleared below only
            // after the queue is rebuilt.
            if (Interlocked.CompareExchange(ref m_IsFileListChanged, 1, 0) == 1) return;
            m_queSourceFilename.Clear();
            uint iLengthOfFilenamesLooked = 0; // #0123
            foreach (DCIDriveInfo dcidi in m_adcidiGet) {	// 
                try {
                    DirectoryInfo dir = new DirectoryInfo(dcidi.NDI_Source.FolderPath);
                    FileInfo[] aFile;
                    // Patterns without '*' are treated as extensions, so "xml" becomes "*.xml".
                    aFile = dir.GetFiles(GetRealPattern(dcidi.NDI_Source.FilePattern),
                        (dcidi.IsRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
                    // Folder scan
                    if (0 != aFile.Length) {
                        // Sort files by last write time, then by name
                        Array.Sort(aFile, (FileInfo fi1, FileInfo fi2) => {
                            int iReturn = DateTime.Compare(fi1.LastWriteTime, fi2.LastWriteTime);
                            if (iReturn == 0) {
                                return fi1.Name.CompareTo(fi2.Name);
                            }
                            return iReturn;
                        });
                        foreach (FileInfo fileinfo in aFile) {
                            iLengthOfFilenamesLooked++;
                            // Counts every file seen across all drives but enqueues only the first
                            // m_MaxLengthOfFileList of them. The count, not the queue size,
                            // decides the signal below.
                            if (-1 != m_MaxLengthOfFileList && iLengthOfFilenamesLooked > m_MaxLengthOfFileList) continue;

                            // 解決訂單下達時間比較晚，但是訂單號小的同文件訂單排在最後
                            m_queSourceFilename.Enqueue(new KeyValuePair<string, DCIDriveInfo>(fileinfo.FullName, dcidi));
                        }
                    }
                } catch (Exception expObj) when (expObj is IOException || expObj is UnauthorizedAccessException) {
                    // forced refresh 를 하면, CPU 사용률이 50% 완전히 점유하게 되기 때문에,
                    // 아주 안전한 방법으로 Scanning 을 하지만, 필요에 따라, 호출부의 소스를 수정하여 timeout 넣어도 됨.
                    Thread.Sleep(m_DelaySecOfSourceFailedRetry * 1000);
                }
            }	// foreach ( dcidi );

            // queue-enclave.
            m_IsFileListChanged = 0;

            // Auto-Reset Event
            if (0 != iLengthOfFilenamesLooked) m_areSourceFileListUpdated.Set(); // dcifs.runFileProcessor() is going to run.
            return;
        }

        //
        // Thread run.
        //

        /// <summary>routine for processing sequentionally</summary>
        private void runFileProcessing() {
            // looser whepeat phase-release imposed upon fatal errors.
            Random rndLooser = new Random();
            string sPathname = null;

            DCIDriveInfo dcidiLoc = null;
            string sTempDir_loc = null;
            DirectoryInfo diTemp_loc = null;
            // nAppFailCount counts FileNotFoundExceptions in the current cycle, meaning files
            // another process moved first. iLoc records the last step reached, for the logs.
            for (Int32 nAppFailCount = 0, iLoc = -1; ; ) { // for (;;): worker-thread.
                try {
                    // free CPU to other threads !!!!!
                    //-----
                    iLoc = 10;
                    m_IsIdle = true; // not synchronized(). reserved
                    if (IsConsoleMessageShown) Console.WriteLine("runFileProcessing(): Busy = FALSE.");
                    iLoc = 11;
                    m_areSourceFileListUpdated.WaitOne(-1, true); // context-switched.
                    iLoc = 12;
                    m_IsIdle = false; // not synchronized(). reserved
                    if (IsConsoleMessageShown) Console.WriteLine("runFileProcessing(): Busy = TRUE.");
                    //-----
                    iLoc = 13;
                    // Claims the queue. A running scan makes this cycle skip; the flag is released
                    // further down, after the batch loop.
                    if (Interlocked.CompareExchange(ref m_IsFileListChanged, 1, 0) == 1) continue; // the file list is being updated.

                    if (IsStopped) { ParentApplication.log(3, "runFileProcessing() is stopped."); break; } // processing was completed.
                    // An empty queue releases the flag again, so that the next scan can fill it.
                    if (0 == m_queSourceFilename.Count) { m_IsFileListChanged = 0; continue; } // callback에서 queue에 다 몰아넣어서 queue 개수가 0개이다.

                    bool IsInactive = false;
                    DateTime dtTarget = DateTime.MinValue;
                    int iFC = 0;
                    for (; ; ) {
                        iLoc = 13;
                        // Dequeue throws on an empty queue; the Count check before the loop and
                        // the Count checks at the end of each iteration guard it.
                        KeyValuePair<string, DCIDriveInfo> kvp = (KeyValuePair<string, DCIDriveInfo>)m_queSourceFilename.Dequeue();

                        // to prevent any mis-deletion in case of fatal update change at dci-settings.
                        if (!ParentApplication.IsActive) {
                            // The dequeued item is dropped; its file stays in place for a later
                            // scan. The flag is cleared below before the loop falls back to waiting.
                            IsInactive = true;
                            break;
                        }

                        sPathname = kvp.Key;
                        dcidiLoc = kvp.Value;
                        for (; ; ) {
                            try { // to process to complete delays between tasks.
                                ParentApplication.log(7, "runFileProcessing(): Before trying file: filename = " + sPathname);
                                
                                //-----
                                iLoc = 21;
                                if (IsConsoleMessageShown) Console.WriteLine(string.Format("runFileProcessing(): Try locking file: Start."));
                                iLoc = 22;
                                FileInfo fi_loc = new FileInfo(sPathname);

                                iLoc = 23;
                                if (IsConsoleMessageShown) Console.WriteLine("runFileProcessing(): Try locking file: Progress (0).");
                                if (null == diTemp_loc || !diTemp_loc.Exists) {
                                    // One private folder per batch, named ID.timestamp.pid inside
                                    // the source folder, so that parallel runtimes never share it.
                                    sTempDir_loc = fi_loc.DirectoryName + Path.DirectorySeparatorChar + ParentApplication.ID + "." + DateTime.Now.ToString("yyyyMMdd_HHmmssfff") + "." + Process.GetCurrentProcess().Id;
                                    diTemp_loc = Directory.CreateDirectory(sTempDir_loc); // directory exists, do nothing.
                                }

                                iLoc = 24;
                                if (IsConsoleMessageShown) Console.WriteLine("runFileProcessing(): Try locking file: Progress (1).");

                                // garbage-collect at previous error
                                File.Delete(diTemp_loc.FullName + Path.DirectorySeparatorChar + fi_loc.Name); // Previous garbage collection
                                // create a temporary file to lock the origin file.

                                iLoc = 25;
                                if (IsConsoleMessageShown) Console.WriteLine("runFileProcessing(): Try locking file: Progress (2).");

                                // ZERO-COPY FILE LOCK #Dec.18#.
                                // temporary directory over network losts consistency on his process (and '*.tmp' method is useless). (- burden)
                                // that's why we need count-up the filename.. '*.tmp' doesn't process 'separated' origin file sets.
                                File.Move(fi_loc.FullName, diTemp_loc.FullName + Path.DirectorySeparatorChar + fi_loc.Name); // locking.

                                iLoc = 26;
                                if (IsConsoleMessageShown) Console.WriteLine("runFileProcessing(): Try locking file: Progress (3).");

                                if (File.Exists(diTemp_loc.FullName + Path.DirectorySeparatorChar + fi_loc.Name)) {
                                    // parallel process will enforce parallel overwrite.

                                    if (IsConsoleMessageShown) Console.WriteLine("File Processed: ...{0}", (sPathname.Length < 30) ? sPathname : sPathname.Substring(sPathname.Length - 30));
                                    ParentApplication.log(7, "File Processed: filename = " + sPathname);
                                }
                                //-----
                                iLoc = -1;
                                if (IsConsoleMessageShown) Console.WriteLine("runFileProcessing(): Try locking file: End.");

                                break;

                            } catch (FileNotFoundException) {
                                // Two lost races end the batch loop early and trigger the
                                // randomized hibernation below.
                                ++nAppFailCount; // forced in dead-lock? use others.
                                break;

                            } catch (PathTooLongException expObj) {
                                ParentApplication.log(3, string.Format("EXP: PathTooLongException (skip and delete TempDir): filename = {0}, LOC = {1}", sPathname, iLoc), expObj);
                                // The temp folder is removed only when empty. Clearing diTemp_loc
                                // makes the next file create a new folder.
                                if (diTemp_loc != null && diTemp_loc.Exists && 0 == diTemp_loc.GetFiles().Length) diTemp_loc.Delete();

                                diTemp_loc = null;
                                break;

                            } catch (UnauthorizedAccessException expObj) {
                                // A file this process may not move stays in place; the next scan lists it again.
                                ParentApplication.log(3, string.Format("EXP: UnauthorizedAccessException (skip): filename = {0}, LOC = {1}", sPathname, iLoc), expObj);
                                break;

                            } catch (Exception expObj) {
                                // EXCLUSIVE ACCESS ISSUE #March.18th#.
                                // invalid on network env.. it's only fatally needed for experimental block measuring FTE (and does not garantee again).
                                ParentApplication.log(3, "EXP: " + expObj.ToString() + " (try again), LOC = " + iLoc, expObj);

                                // Any other failure, such as a file still in use, retries the same file after 3 s with no limit.
                                Thread.Sleep(3000); // exception for os-level "another process is using this file" problem.

                                // processing request after the problem to be in good order.
                                if (expObj is DirectoryNotFoundException) {
                                    diTemp_loc = null;

                                    // Sets a flag that is reset to true a few lines later and that
                                    // this class never reads.
                                    if (23 == iLoc) m_IsUpdateEnabled = false; // [Becareful] to prevent file 'cut' when JobCard's source was 'deleted' on sudden.
                                } // if ( 알 수 없는 에러 발생 ).
                            }	// try~catch.
                        }	// for ( 2: tries ).

                        dtTarget = DateTime.Now;
                        m_IsUpdateEnabled = true; // Because update is curruption self-healing logic .. we don't need to process it immediatly.
                        ParentApplication.log(7, "runFileProcessing(): After trying file: filename = " + sPathname + ", LOC = " + iLoc + ", temp_dir = " + sTempDir_loc);

                        //---------------------------------------------------------------
                        // process over.
                        // Before requesting application logic kernel,
                        // remove candidates for kernels to have the job less.
                        // If candidates are limited, kernel can consider NoMatch earlier than with unlimitted candidates.
                        //		BEFORE THE LOGIC-CALL !!!!! IMPORTANT !!!!
                        //---------------------------------------------------------------
                        iLoc = 41;
                        // The batch grows while it has fewer than BatchQty files and the next
                        // queued file belongs to the same drive. With BatchQty 5, up to five files
                        // of one drive are moved before the callback runs.
                        iFC = (null == diTemp_loc ? 0 : diTemp_loc.GetFiles().Length);
                        if (nAppFailCount < 2 /* 연속 실패 attempt */
                            && (iFC < dcidiLoc.BatchQty && 0 != m_queSourceFilename.Count)
                            && dcidiLoc == ((KeyValuePair<string, DCIDriveInfo>)m_queSourceFilename.Peek()).Value
                           ) continue; // buffering to decrease total time squence.

                        break;
                    }	// end loop -------------- 
                    if (IsInactive) { m_IsFileListChanged = 0; continue; }

                    // Releases the scan guard so the timer can rebuild the queue while this batch
                    // runs.
                    m_IsFileListChanged = 0; // 꼭 이 위치에 자리한다.

                    // check if temp.dir has no files, just skip the loop
                    if (IsConsoleMessageShown) Console.WriteLine(string.Format("(0) NumOfFiles={0}, BusyCount={1}, BatchQty={2}, queCreatedFilename.Count={3}", iFC, nAppFailCount, dcidiLoc.BatchQty, m_queSourceFilename.Count));
                    iLoc = 42;
                    #region This is very important !!!!!!!!!!!!!!!!!!!!!!

                    // This is very important : In the very quick case where the consumer consumes the queue quicker than producer can generate data fast,
                    // the consumer is likely to hibernate before the queue is really empty, this scenario will then cause single-fire will result in
                    // deadlock, which is not very expected.
                    // The soliution is simple, just reset the Event inside of the the queue lock-free block of code .
                    m_areSourceFileListUpdated.Reset();
                    iLoc = 44;
                    #endregion

                    if (0 != iFC) {
                        // kernel-processing @ private-directory
                        bool IsOK = false;
                        bool IsToRetryNoMatch = false;
                        try {
                            iLoc = 51;
                            // A false return or an exception both count as failure. NeedRetry is
                            // filled only when the callback throws.
                            if (processFiles(dcidiLoc.ID, diTemp_loc, out IsToRetryNoMatch)) {	// if ( 사용자-logic exception을 던졌음 ) ...
                                iLoc = 52;
                                IsOK = true;
                            } else {
                                iLoc = 53;
                                ParentApplication.log(3, "runFileProcessing(bool) is failed: dir_name = " + diTemp_loc.FullName);
                            }
                        } catch (Exception expObj) {
                            iLoc = 54;
                            ParentApplication.log(3, "runFileProcessing(exp) is failed: dir_name = " + diTemp_loc.FullName, expObj);
                        }
                        ParentApplication.log(3, "runFileProcessing(): IsOK = " + IsOK.ToString());

                        // Error의 경우이면 ....
                        // 불량품으로 Directory 를 옮긴다. 호출 전에 Temp폴더로 잠시 옮겨놓도록 암시하면 Control Agent 에서 FTP 를 하는 동안에 NDI 로 잡혀버림
                        if (IsOK) {
                            iLoc = 61;
                            // Backup파일은 오늘 날짜로 디렉토리를 생성하여 백업한다
                            if (!string.IsNullOrEmpty(dcidiLoc.NDI_Backup.FolderPath)) {
                                iLoc = 62;
                                string sDir = dtTarget.ToString("yyyyMMdd");
                                Directory.CreateDirectory(dcidiLoc.NDI_Backup.FolderPath + sDir);
                                iLoc = 63;

                                // then copy files to NDI_Backup.FolderPath
                                FileInfo[] aFiles = diTemp_loc.GetFiles(GetRealPattern(dcidiLoc.NDI_Source.FilePattern), SearchOption.TopDirectoryOnly);
                                foreach (FileInfo fi in aFiles) {
                                    iLoc = 64;
                                    // The inner loop variable is unused, so each file is copied
                                    // once per get-drive with the same target and overwrite set.
                                    foreach (DCIDriveInfo dcidi in m_adcidiGet) {
                                        File.Copy(fi.FullName, dcidiLoc.NDI_Backup.FolderPath + sDir + Path.DirectorySeparatorChar + fi.Name, true);
                                    } // foreach ( DCIDriveInfo );
                                } // foreach ( local file info );
                            } // if ( backup path is valid );
                        } else {
                            iLoc = 71;
                            if (IsToRetryNoMatch) {	// USER-logic asked to retry: the files go back beside the temp-dir for the next scan.
                                foreach (FileInfo fi in diTemp_loc.GetFiles()) fi.MoveTo(diTemp_loc.Parent.FullName + Path.DirectorySeparatorChar + fi.Name);
                            } else { // if ( IsOK ), else ...
                                if (!string.IsNullOrEmpty(dcidiLoc.NDI_Error.FolderPath)) {
                                    string sDir = dtTarget.ToString("yyyyMMdd");
                                    Directory.CreateDirectory(dcidiLoc.NDI_Error.FolderPath + sDir);
                                    iLoc = 72;

                                    // then copy files to NDI_Error.FolderPath
                                    FileInfo[] aFiles = diTemp_loc.GetFiles(GetRealPattern(dcidiLoc.NDI_Source.FilePattern), SearchOption.TopDirectoryOnly);

                                    // Every file of a failed batch is copied to the error folder.
                                    if (1 < aFiles.Length) {
                                        foreach (FileInfo fi in aFiles) File.Copy(fi.FullName, dcidiLoc.NDI_Error.FolderPath + sDir + Path.DirectorySeparatorChar + fi.Name, true);
                                    } else if (1 == aFiles.Length) { // count의 경우: Error directory 이동의 경우는 반드시 directory add가 있었을 경우에만 시도함 ( =>_= 무조건 있었음. )
                                        iLoc = 76;
                                        File.Copy(aFiles[0].FullName, dcidiLoc.NDI_Error.FolderPath + sDir + Path.DirectorySeparatorChar + aFiles[0].Name, true);
                                        iLoc = 77;
                                    } // if ( one files );
                                }	// if ( error path is valid );
                            }
                        } // if ( IsOK );
                    }	// if ( file num > 0 ).

                    if (diTemp_loc != null) {
                        for (int retryTimes = 3; ; ) {
                            try {
                                // Deleting the temp folder discards the batch: its files survive
                                // through the backup or error copies, or the retry's move, above.
                                diTemp_loc.Delete(true);
                                break;
                            } catch (IOException) {
                                // some files may have been moved to error folder(#bug#)..
                                if (0 == retryTimes--) {
                                    break;
                                }
                                Thread.Sleep(m_DelaySecOfSourceFailedRetry * 1000); // 디렉토리 삭제 실패시 주기를 3초로 하면 CPU 과부하, 10초로 하자.
                            }// try~catch.
                        }
                    } // if ( directory exists ).
                    diTemp_loc = null;

                } catch (Exception expObj) {
                    // catch-all for folder-level-routines.
                    ParentApplication.log(2, string.Format("runFileProcessing(): LOC is failed: LOC = {0}, sTempDir_loc = {1}, sPathname = {2} (continue)", iLoc, (null == sTempDir_loc) ? "(null)" : sTempDir_loc, (null == sPathname) ? "(null)" : sPathname), expObj);

                    // for local-failure: exception handler for tricky local error.
                    diTemp_loc = null;
                } // try~catch, within infinite-loop.

                iLoc = 86;
                if (2 <= nAppFailCount) {
                    if (null != m_dcidmreh) m_dcidmreh();	// callback to release!
                    // Random sleep of up to m_LooserHibernateDelay minutes, 0 to 5 min by default,
                    // so that competing runtimes spread out.
                    int hibernateDelay = rndLooser.Next(m_LooserHibernateDelay * 60 * 1000);	// unify training on the SAME download-disk I/O.
                    Console.WriteLine("hibernating...");
                    Thread.Sleep(hibernateDelay);
                    m_queSourceFilename.Clear(); // exit loop: strengthen to prevent 혹자 아무것도 안하는 것이 위험할까봐서 ... 20071023.
                } else {
                    if (IsConsoleMessageShown) Console.WriteLine("queSourceFilename.Count = " + m_queSourceFilename.Count);
                    if (0 < m_queSourceFilename.Count) {
                        // Self-signals so the next WaitOne returns immediately and the rest of the
                        // queue is consumed without waiting for a scan.
                        m_areSourceFileListUpdated.Set(); // to continue to process queue.
                        nAppFailCount = 0;
                        if (IsConsoleMessageShown) Console.WriteLine("continue to consume remaining queued files");
                        continue;
                    }
                    // no-file-yet case, it's very expeted case, done every cycle.
                    Thread.Sleep(m_WinnerWaitDelay * 100);
                }	// if ( > MAX-RETRIES ).
                if (0 == m_queSourceFilename.Count) {
                    // Runs the scan synchronously on this thread. It is skipped if
                    // m_IsFileListChanged is still set.
                    updateFileList(null); // synch-call of timer's callback
                }// if ( queue 가 비어있음 ).

                if (2 <= nAppFailCount) {
                    if (0 != m_queSourceFilename.Count) {
                        Thread.Sleep(m_WorkerYieldDelay * 100);	// let the busy worker go into Begin function.
                    }
                } else {
                    if (0 == m_queSourceFilename.Count) {
                        // in case of not match/stopped by end_x, these(=updateFileList) process will frequently perform... no additional control...have not a 'feeling' :-P
                        if (null != m_dcidmreh) m_dcidmreh();	// callback to release!
                    }
                }
                nAppFailCount = 0;

            }	// for ( application-worker-repeat ).
            ParentApplication.log(3, "runFileProcessing() is done.");
            return;
        }	// runFileProcessing().

        /// <summary>Create Shared Instances on Thread-Safe Context.</summary>
        private bool processFiles(string sBoxName, DirectoryInfo di, out bool NeedRetry) {
            NeedRetry = false;
            m_dicArg.Clear();
            m_dicArg["sBoxName"] = sBoxName;
            try {
                // Passes a dictionary that is reused for every batch. The handler reports retry by
                // setting "NeedRetry" before it throws.
                return m_dcidmeh(di, m_dicArg);
            } catch (Exception) {
                if (m_dicArg.ContainsKey("NeedRetry")) NeedRetry = (bool)m_dicArg["NeedRetry"];

                throw;
            }

        } // task data process.

        #region Util Methods

        /// <summary>: Transform wild card for OS</summary>
        private string GetRealPattern(string sOrgPtn) {
            // Example: "xml" becomes "*.xml", and "a*.txt" is kept as given.
            return (sOrgPtn.IndexOf('*') != -1) ? sOrgPtn : "*." + sOrgPtn;
        }

        #endregion
    } // class DCIFileSystem.




} // namespace.
