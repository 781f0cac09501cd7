/*
 * Reads the RSA public key, in XML form, from a resource compiled into the assembly, and throws if
 * that resource is absent.
 */
using System.IO;
using System.Reflection;

namespace JalnoBex.Licensing
{
    public static class EmbeddedPublicKey
    {
        public static string Xml
        {
            get
            {
                using var stream = typeof(EmbeddedPublicKey).Assembly
                    .GetManifestResourceStream("JalnoBex.Licensing.Keys.PublicKey.xml")
                    ?? throw new InvalidOperationException("Falta la llave pública embebida.");

                using var reader = new StreamReader(stream);
                // Trimmed so that whitespace around the XML doesn't reach RSA.FromXmlString.
                return reader.ReadToEnd().Trim();
            }
        }
    }
}
