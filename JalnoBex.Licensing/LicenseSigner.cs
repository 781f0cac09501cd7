/*
 * Signs a licence payload with an RSA private key, and creates the key pair whose public half
 * LicenseValidator uses for verification.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalnoBex.Domain;

namespace JalnoBex.Licensing
{
    public static class LicenseSigner
    {
        public static SignedLicenseContainer Sign(LicensePayload payload, string privateKeyXml)
        {
            // This exact JSON string is both signed and stored in the container, so verification
            // checks these bytes rather than a re-serialization.
            var json = JsonSerializer.Serialize(payload, LicenseJson.Options);

            using var rsa = RSA.Create();
            rsa.FromXmlString(privateKeyXml);

            var bytes = Encoding.UTF8.GetBytes(json);
            var signature = rsa.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            var container = new SignedLicenseContainer
            {
                JsonPayload = json,
                Signature = Convert.ToBase64String(signature),
            };
            return container;
        }

        public static (string privateXml, string publicXml) CreateKeyPair()
        {
            using var rsa = RSA.Create(2048);
            // Passing true includes the private parameters; passing false gives the public key
            // only.
            return (rsa.ToXmlString(true), rsa.ToXmlString(false));
        }
    }
}
