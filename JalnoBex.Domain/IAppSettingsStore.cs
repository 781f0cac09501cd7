/*
 * Reads and writes persisted settings: ticket profile and logo, peripherals, local backup, report
 * preferences, license key and a one-time seed-offer flag. The logo is imported from a source path
 * and later resolved to a stored path, which may be null.
 */
namespace JalnoBex.Domain;

public interface IAppSettingsStore
{
    BusinessTicketProfile GetTicketProfile();

    void SaveTicketProfile(BusinessTicketProfile profile);

    string? ResolveTicketLogoPath();

    void SaveTicketLogo(string sourcePath);

    void RemoveTicketLogo();

    PeripheralSettings GetPeripheralSettings();

    void SavePeripheralSettings(PeripheralSettings settings);

    bool IsSeedOfferCompleted();

    void MarkSeedOfferCompleted();

    string? GetLicenseKey();

    void SaveLicenseKey(string licenseKey);

    LocalBackupSettings GetLocalBackupSettings();

    void SaveLocalBackupSettings(LocalBackupSettings settings);

    ReportPreferences GetReportPreferences();

    void SaveReportPreferences(ReportPreferences preferences);
}
