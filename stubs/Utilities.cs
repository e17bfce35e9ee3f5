// Stand-in for the VAIO Care utilities (VAIOCare.Utilities.*): only the members IntelMonitorBL calls. Registry values
// live under HKEY_CURRENT_USER\Software\VAIO Care; folders are those of the host folder (see VAIOCareToolkit.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using VAIOCareToolkit;

namespace VAIOCare.Utilities.VCUtilities
{
    public class VCCommonFunc
    {
        private const string RegistryKey = @"Software\VAIO Care";

        public static VCCommonFunc Instance { get; } = new VCCommonFunc(null, false);

        public VCCommonFunc(string languagePath, bool loadResources)
        {
            LanguagePath = languagePath;
        }

        public string LanguagePath { get; private set; }
        public string CultureFolder { get; set; }

        public static string GetRegistryValue(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RegistryKey))
            {
                return key == null ? null : key.GetValue(name) as string;
            }
        }

        public static void SetRegistryValue(string name, string value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryKey))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>The host's version.</summary>
        public string GetBuildVersion()
        {
            return typeof(VCCommonFunc).Assembly.GetName().Version.ToString();
        }

        /// <summary>The machine, OS and service pack as the runtime reports them; it reports no BIOS.</summary>
        public void GetVAIOInfo(out string hardware, out string os, out string bios, out string spLevel)
        {
            hardware = Environment.MachineName;
            os = Environment.OSVersion.VersionString;
            bios = string.Empty;
            spLevel = Environment.OSVersion.ServicePack;
        }

        /// <summary>Plain stand-in: the agent service here is the example host itself, already running.</summary>
        public void OpenVCAgentServic()
        {
        }
    }

    public static class VCPathManager
    {
        public static string IntelDataFolderPath
        {
            get { return HostFolder.PathOf("IntelData"); }
        }

        public static string IgnoreListFilePath
        {
            get { return HostFolder.PathOf("IgnoreList.xml"); }
        }
    }

    /// <summary>An XML node with a cursor.</summary>
    public class XMLWrapper
    {
        private XmlDocument _doc = new XmlDocument();
        private XmlNode _node;

        public XMLWrapper()
        {
        }

        private XMLWrapper(XmlNode node)
        {
            _doc = node.OwnerDocument;
            _node = node;
        }

        private static XMLWrapper Wrap(XmlNode node)
        {
            return node == null ? null : new XMLWrapper(node);
        }

        private IEnumerable<XmlElement> Children
        {
            get { return _node.ChildNodes.OfType<XmlElement>(); }
        }

        /// <summary>Names a new root.</summary>
        public string Tag
        {
            set
            {
                _doc = new XmlDocument();
                _node = _doc.AppendChild(_doc.CreateElement(value));
            }
        }

        public XMLWrapper NewChild(string name, string text)
        {
            var child = _doc.CreateElement(name);
            child.InnerText = text;
            return Wrap(_node.AppendChild(child));
        }

        public void AddAttribute(string name, string value)
        {
            ((XmlElement)_node).SetAttribute(name, value);
        }

        public bool LoadXml(string xml)
        {
            return Load(doc => doc.LoadXml(xml));
        }

        public bool LoadXmlFile(string path)
        {
            return Load(doc => doc.Load(path));
        }

        private bool Load(Action<XmlDocument> load)
        {
            var doc = new XmlDocument();
            try
            {
                load(doc);
            }
            catch (XmlException)
            {
                return false;
            }
            _doc = doc;
            _node = doc.DocumentElement;
            return true;
        }

        public bool GetRoot2()
        {
            return MoveTo(_doc.DocumentElement);
        }

        public int NumChildren
        {
            get { return Children.Count(); }
        }

        public XMLWrapper GetChild(int index)
        {
            return Wrap(Children.ElementAtOrDefault(index));
        }

        public string GetChildContentByIndex(int index)
        {
            var child = Children.ElementAtOrDefault(index);
            return child == null ? null : child.InnerText;
        }

        public string GetAttrValue(string name)
        {
            var attribute = ((XmlElement)_node).GetAttributeNode(name);
            return attribute == null ? null : attribute.Value;
        }

        public XMLWrapper FindChild(string name)
        {
            return Wrap(Children.FirstOrDefault(child => child.LocalName == name));
        }

        public XMLWrapper FirstChild()
        {
            return Wrap(Children.FirstOrDefault());
        }

        public XMLWrapper NextSibling()
        {
            var next = _node.NextSibling;
            while (next != null && !(next is XmlElement))
                next = next.NextSibling;
            return Wrap(next);
        }

        public bool FirstChild2()
        {
            return MoveTo(Children.FirstOrDefault());
        }

        public bool LastChild2()
        {
            return MoveTo(Children.LastOrDefault());
        }

        public bool GetChild2(int index)
        {
            return MoveTo(Children.ElementAtOrDefault(index));
        }

        private bool MoveTo(XmlNode node)
        {
            if (node == null)
                return false;
            _node = node;
            return true;
        }

        /// <summary>The whole document, indented.</summary>
        public override string ToString()
        {
            var text = new StringWriter();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
            {
                _doc.Save(writer);
            }
            return text.ToString();
        }
    }
}

namespace VAIOCare.Utilities.KeyUtilities
{
    public class GZipResult
    {
        public bool ErrorValue { get; set; }
        public int FileCountValue { get; set; }
    }

    public class GZip
    {
        /// <summary>Zips the matching files of sourceDir into destDir\zipName, joined as its callers join it.</summary>
        public GZipResult Compress(string sourceDir, string pattern, SearchOption option, string destDir, string zipName, bool overwrite)
        {
            var result = new GZipResult();
            var zipPath = destDir + "\\" + zipName;
            try
            {
                if (overwrite)
                    File.Delete(zipPath);
                using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    foreach (var file in Directory.GetFiles(sourceDir, pattern, option))
                    {
                        zip.CreateEntryFromFile(file, file.Substring(sourceDir.Length + 1));
                        result.FileCountValue++;
                    }
                }
            }
            catch (Exception)
            {
                result.ErrorValue = true;
            }
            return result;
        }
    }

    public class Aes
    {
        private static readonly byte[] Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("VAIO Care performance upload"));

        public static Aes CreateAESEncryptionObject()
        {
            return new Aes();
        }

        /// <summary>AES over the string's characters; the IV and the cipher text, in Base64.</summary>
        public string Encrypt(string text)
        {
            using (var aes = System.Security.Cryptography.Aes.Create())
            using (var encryptor = aes.CreateEncryptor(Key, aes.IV))
            {
                var plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray());
            }
        }
    }
}
