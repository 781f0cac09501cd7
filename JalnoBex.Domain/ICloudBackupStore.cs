/*
 * Uploads a local file under an object key, returning success as a bool and accepting
 * cancellation.
 */
namespace JalnoBex.Domain;

public interface ICloudBackupStore
{
    Task<bool> UploadAsync(string localFilePath, string objectKey, CancellationToken cancellationToken = default);
}
