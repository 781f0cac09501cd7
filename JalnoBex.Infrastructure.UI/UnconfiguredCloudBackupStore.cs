/*
 * Answers every upload at once with false, without reading the file or using the key or token, so
 * backups stay local.
 */
using JalnoBex.Domain;

namespace JalnoBex.Infrastructure.UI;

/// <summary>Sin configuración de nube: el respaldo sigue siendo solo local y exportable.</summary>
public sealed class UnconfiguredCloudBackupStore : ICloudBackupStore
{
    public Task<bool> UploadAsync(string localFilePath, string objectKey, CancellationToken cancellationToken = default)
        => Task.FromResult(false);
}
