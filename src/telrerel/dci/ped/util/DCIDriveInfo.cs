/*
 * Holds the settings of one file drive: its get, put, backup and error folders, an event type, a
 * batch quantity, a forced seconds count and a recursion flag. The constructor fixes everything
 * except ID, and the folders, recursion flag and batch quantity are read back through properties.
 */
namespace vs.com.dalbero.evdalor.telrerel.dci.ped.util
{
    /// <summary>One dds_core/file_access/drives/drive: files are got from NDI_Source and put into NDI_Target.</summary>
    [System.Serializable]
    public class DCIDriveInfo
    {
        public enum EventType { DCI_DRIVE_NOEVENT }

        private DCIFolder m_dcifGet, m_dcifPut, m_dcifBackup, m_dcifError;
        private EventType m_et;
        private int m_nBatchQty;
        private int m_nForcedSec;
        private bool m_IsRecursive;

        public DCIDriveInfo(DCIFolder dcifGet, DCIFolder dcifPut, DCIFolder dcifBackup, DCIFolder dcifError, EventType et, int nBatchQty, int nForcedSec, bool IsRecursive)
        {
            m_dcifGet = dcifGet;
            m_dcifPut = dcifPut;
            m_dcifBackup = dcifBackup;
            m_dcifError = dcifError;
            m_et = et;
            m_nBatchQty = nBatchQty;
            m_nForcedSec = nForcedSec;
            m_IsRecursive = IsRecursive;
        }

        /// <summary>
        /// The constructor does not set this, so it stays null until assigned.
        /// </summary>
        public string ID { get; set; }
        /// <summary>
        /// Source is the first folder given to the constructor, and Target is the second.
        /// </summary>
        public DCIFolder NDI_Source { get { return m_dcifGet; } }
        public DCIFolder NDI_Target { get { return m_dcifPut; } }
        public DCIFolder NDI_Backup { get { return m_dcifBackup; } }
        public DCIFolder NDI_Error { get { return m_dcifError; } }
        public bool IsRecursive { get { return m_IsRecursive; } }
        public int BatchQty { get { return m_nBatchQty; } }
    }
}
