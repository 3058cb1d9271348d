using System;
using System.IO;
using System.Xml;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.util
{
    /// <summary>
    /// Loads an XML file (conf\dds_core[_&lt;App&gt;].xml) and answers XPath queries on it. The nodes it
    /// returns are live nodes of its own document, so edits to them are written back by save().
    /// </summary>
    public class XMLReaderHelper
    {
        private string m_sPathname;
        private XmlDocument m_xd;

        public XMLReaderHelper(string sPathname, IDCILog idcil)
        {
            m_sPathname = sPathname;
            Logger = idcil;
            m_xd = load(null);
        }

        public IDCILog Logger { private get; set; }

        private XmlDocument load(Stream stmIn)
        {
            var xd = new XmlDocument();
            if (stmIn == null) xd.Load(m_sPathname);
            else xd.Load(stmIn);
            return xd;
        }

        /// <summary>Reads the file again, or the given stream; the old document stays when the content is not XML.</summary>
        public bool reload(Stream stmIn)
        {
            m_xd = load(stmIn);
            if (Logger != null) Logger.write(5, $"XMLReaderHelper.reload(): {m_sPathname} is reloaded.", null);
            return true;
        }

        public void save()
        {
            m_xd.Save(m_sPathname);
            if (Logger != null) Logger.write(5, $"XMLReaderHelper.save(): {m_sPathname} is saved.", null);
        }

        public int getNumberOfSubTag(string sXPath)
        {
            return m_xd.SelectNodes(sXPath).Count;
        }

        public XmlNode getXmlNode(string sXPath, int idx)
        {
            return m_xd.SelectNodes(sXPath)[idx];
        }

        private XmlNode getNode(string sXPath, int idx, string sRelativePath)
        {
            XmlNode xn = getXmlNode(sXPath, idx);
            return (xn == null || string.IsNullOrEmpty(sRelativePath)) ? xn : xn.SelectSingleNode(sRelativePath);
        }

        /// <summary>The text of the first node found, or null.</summary>
        public string getSingleTagContent(string sXPath)
        {
            return getSingleTagContent(sXPath, 0, null);
        }

        public string getSingleTagContent(string sXPath, int idx, string sRelativePath)
        {
            return getNode(sXPath, idx, sRelativePath)?.InnerText;
        }

        /// <summary>The text as an integer, or nDefault when the node is missing or not a number.</summary>
        public int getSingleIntegerValue(string sXPath, string sRelativePath, int nDefault)
        {
            int n;
            return int.TryParse(getSingleTagContent(sXPath, 0, sRelativePath), out n) ? n : nDefault;
        }

        public string getSingleAttributeValue(string sXPath, string sAttribute)
        {
            return getSingleAttributeValue(sXPath, 0, null, sAttribute);
        }

        public string getSingleAttributeValue(string sXPath, int idx, string sRelativePath, string sAttribute)
        {
            return getNode(sXPath, idx, sRelativePath)?.Attributes?[sAttribute]?.Value;
        }
    }
}
