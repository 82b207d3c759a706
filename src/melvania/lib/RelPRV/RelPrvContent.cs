using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

using norlania.lib.math.scan;

namespace melvania.lib.RelPRV
{
    /// <summary>
    /// Calibration (RPR) file content: UTF-8 XML with a root element Rpr whose attributes are
    /// ScannerID, Sequence, DeflectionSystem, Config (default configuration) and Checksum (SHA-256,
    /// hex, of the document with the Checksum value left empty). Children: DeflectionInfo,
    /// Configuration (with Cbus values), and Module / FB descriptions in build order.
    /// </summary>
    public class RelPrvContent
    {
        private static readonly Regex ChecksumAttr = new Regex("Checksum=\"([^\"]*)\"");

        private readonly PrvDescription m_root;

        public string RPRFileName { get; set; }

        private RelPrvContent(XElement root)
        {
            m_root = new PrvDescription(root);
        }

        /// <summary>
        /// Null when the checksum does not match; throws on text that is not XML.
        /// </summary>
        public static RelPrvContent Parse(byte[] data)
        {
            string text = new UTF8Encoding(false).GetString(data).TrimStart('\uFEFF');
            Match m = ChecksumAttr.Match(text);
            if (!m.Success || !string.Equals(m.Groups[1].Value, Checksum(text), StringComparison.OrdinalIgnoreCase))
                return null;
            return new RelPrvContent(XDocument.Parse(text).Root);
        }

        /// <summary>
        /// Checksum of an RPR text, computed with its Checksum attribute value empty.
        /// </summary>
        public static string Checksum(string text)
        {
            string blank = ChecksumAttr.Replace(text, "Checksum=\"\"", 1);
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(blank)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// -1 when the file carries no scanner id.
        /// </summary>
        public int ScannerID()
        {
            int id;
            return int.TryParse(m_root.Element.Attribute("ScannerID")?.Value, out id) ? id : -1;
        }

        /// <summary>
        /// -1 when the file carries no sequence number.
        /// </summary>
        public int Sequence()
        {
            int s;
            return int.TryParse(m_root.Element.Attribute("Sequence")?.Value, out s) ? s : -1;
        }

        public string Config => (string)m_root.Element.Attribute("Config");

        public ScannerIdentification ScannerIdentification()
        {
            string ds = (string)m_root.Element.Attribute("DeflectionSystem");
            if (ds == null)
                return null;
            return new ScannerIdentification { DeflectionSystem = (DEFLECTIONSYSTEM)Enum.Parse(typeof(DEFLECTIONSYSTEM), ds) };
        }

        public IDeflectionInfo GetDeflInfo()
        {
            return m_root.Children("DeflectionInfo").FirstOrDefault();
        }

        /// <summary>
        /// Builder type name and description of each Module and FB element, in the order the
        /// builders run.
        /// </summary>
        public List<KeyValuePair<string, object>> ModuleBuilders()
        {
            return m_root.Element.Elements().Where(e => e.Name == "Module" || e.Name == "FB").Select(e => new PrvDescription(e))
                .Select(d => new KeyValuePair<string, object>(d.Builder, d)).ToList();
        }

        /// <summary>
        /// Axis modules (those with a Role), by name.
        /// </summary>
        public Hashtable DeflectionModuleDescriptions()
        {
            Hashtable h = new Hashtable();
            foreach (PrvDescription d in m_root.Children("Module").Where(d => d.Role != ""))
                h[d.Name] = d;
            return h;
        }

        public string[] ConfigurationNames()
        {
            return m_root.Children("Configuration").Select(c => c.Name).ToArray();
        }

        public IPrvConfiguration GetConfiguration(string name)
        {
            return m_root.Child("Configuration", name);
        }

        public ConfigModeParams GetConfigParams(string name)
        {
            XElement c = m_root.Child("Configuration", name).Element;
            return new ConfigModeParams
            {
                configName = name,
                NPass = (int)c.Attribute("NPass"),
                PointsRate = (double)c.Attribute("PointsRate"),
                BytesPerPoint = (double)c.Attribute("BytesPerPoint"),
                CompressCf = (double)c.Attribute("CompressCf")
            };
        }
    }
}
