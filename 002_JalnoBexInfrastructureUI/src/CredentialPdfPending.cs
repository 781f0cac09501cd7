// Placeholder until the PDF stand-in lands: CredentialPdf.cs is left out of the build.
using JalnoBex.Domain;
using JalnoBex.Infrastructure.Persistence;

namespace JalnoBex.Infrastructure.UI;

internal static class CredentialPdf
{
    public static void SaveAndOpen(IWin32Window? owner, User user, SqliteAppSettingsStore settings) =>
        throw new NotSupportedException("Credencial PDF pendiente.");
}
