/*
 * Fixes where the licence and trial state live on disk, by default a JalnoBex folder under the
 * user's local application data, and writes the licence file.
 */
using System.IO;
using System.Text.Json;
using JalnoBex.Domain;

namespace JalnoBex.Licensing
{
    public sealed class LicenseFileStore
    {
        public LicenseFileStore(string? folder = null)
        {
            Folder = folder ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalnoBex");
        }

        public string Folder { get; }

        /// <summary>
        /// These paths are only computed; nothing is created until something writes to them.
        /// </summary>
        public string LicensePath => Path.Combine(Folder, "license.lic");

        public string LastSeenPath => Path.Combine(Folder, "license.lastseen");

        public string TrialStartedPath => Path.Combine(Folder, "trial.started");

        public string TrialLastSeenPath => Path.Combine(Folder, "trial.lastseen");

        public void Save(SignedLicenseContainer container)
        {
            Directory.CreateDirectory(Folder);
            // Creates the folder if needed and overwrites any existing licence file.
            File.WriteAllText(LicensePath, JsonSerializer.Serialize(container, LicenseJson.Options));
        }
    }
}
