using System;
using System.Configuration;

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.helper
{
    /// <summary>The program's exe.config (the configuration file of the current AppDomain) and its protected sections.</summary>
    public static class DCIConfigurationHelper
    {
        private static Configuration m_cfg;

        public static Configuration ProgramConfiguration
        {
            get {
                if (m_cfg == null) {
                    var ecfm = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
                    m_cfg = ConfigurationManager.OpenMappedExeConfiguration(ecfm, ConfigurationUserLevel.None);
                }
                return m_cfg;
            }
        }

        /// <summary>Encrypts the section with the RSA provider (the one Mono implements) (false), or turns it back into clear text (true); the caller saves.</summary>
        public static void encryptConfigValue(Configuration cfg, string sSectionName, bool IsDecrypted)
        {
            SectionInformation si = cfg.GetSection(sSectionName).SectionInformation;
            if (IsDecrypted) {
                if (si.IsProtected) si.UnprotectSection();
            }
            else if (!si.IsProtected) {
                si.ProtectSection("RsaProtectedConfigurationProvider");
                si.ForceSave = true;
            }
        }
    }
}
