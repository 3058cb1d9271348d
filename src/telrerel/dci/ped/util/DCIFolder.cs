namespace vs.com.dalbero.evdalor.telrerel.dci.ped.util
{
    /// <summary>One folder of a drive (get, put, backup or error) with its file pattern.</summary>
    [System.Serializable]
    public class DCIFolder
    {
        private string m_sFolderPath;
        private bool m_IsEnabled;
        private string m_sFilePattern;

        public DCIFolder(string sFolderPath, bool IsEnabled, string sFilePattern)
        {
            m_sFolderPath = sFolderPath;
            m_IsEnabled = IsEnabled;
            m_sFilePattern = sFilePattern;
        }

        public string FolderPath { get { return m_sFolderPath; } }
        public string FilePattern { get { return m_sFilePattern; } }
    }
}
