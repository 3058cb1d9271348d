using System;
using System.Configuration;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.helper
{
    /// <summary>The program's exe.config (the configuration file of the current AppDomain) and its protected sections.</summary>
    public static class DCIConfigurationHelper
    {
        /// <summary>Opened anew on each call: Mono's Save() drops a section that was read but not changed (appSettings) from the file.</summary>
        public static Configuration ProgramConfiguration
        {
            get {
                var ecfm = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
                return ConfigurationManager.OpenMappedExeConfiguration(ecfm, ConfigurationUserLevel.None);
            }
        }

        /// <summary>ConfigurationManager.RefreshSection, which is empty in Mono: there the configuration it keeps is dropped, to be read anew.</summary>
        public static void refreshSection(string sSectionName)
        {
            ConfigurationManager.RefreshSection(sSectionName);
            object oSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            oSystem?.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(oSystem, null);
        }

        /// <summary>Encrypts the section (false), or turns it back into clear text (true); the caller saves.</summary>
        public static void encryptConfigValue(Configuration cfg, string sSectionName, bool IsDecrypted)
        {
            SectionInformation si = cfg.GetSection(sSectionName).SectionInformation;
            if (IsDecrypted) {
                if (si.IsProtected) si.UnprotectSection();
            }
            else if (!si.IsProtected) {
                si.ProtectSection("DCIProtectedConfigurationProvider");
                si.ForceSave = true;
            }
        }
    }

    /// <summary>
    /// Protects a configuration section with the machine's data-protection key (Mono implements neither
    /// the DPAPI provider nor a working RSA one); registered under configProtectedData in the exe.config.
    /// </summary>
    public class DCIProtectedConfigurationProvider : ProtectedConfigurationProvider
    {
        public override XmlNode Encrypt(XmlNode xn)
        {
            byte[] ab = ProtectedData.Protect(Encoding.UTF8.GetBytes(xn.OuterXml), null, DataProtectionScope.LocalMachine);
            var xd = new XmlDocument();
            xd.LoadXml($"<EncryptedData><CipherValue>{Convert.ToBase64String(ab)}</CipherValue></EncryptedData>");
            return xd.DocumentElement;
        }

        public override XmlNode Decrypt(XmlNode xn)
        {
            byte[] ab = ProtectedData.Unprotect(Convert.FromBase64String(xn.SelectSingleNode("descendant-or-self::CipherValue").InnerText), null, DataProtectionScope.LocalMachine);
            var xd = new XmlDocument();
            xd.LoadXml(Encoding.UTF8.GetString(ab));
            return xd.DocumentElement;
        }
    }
}
