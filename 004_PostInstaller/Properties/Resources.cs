using System.IO;

namespace PostInstaller.Properties
{
    /// <summary>
    /// The resources of the installer: the add-in's registration file, embedded as it is.
    /// </summary>
    internal class Resources
    {
        /// <summary>The bytes of XmlSchemaAddon.AddIn.</summary>
        internal static byte[] XmlSchemaAddon
        {
            get
            {
                using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("PostInstaller.Properties.XmlSchemaAddon.AddIn"))
                {
                    MemoryStream bytes = new MemoryStream();
                    stream.CopyTo(bytes);
                    return bytes.ToArray();
                }
            }
        }
    }
}
