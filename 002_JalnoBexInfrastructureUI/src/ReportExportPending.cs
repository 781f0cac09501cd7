// Placeholder until the PDF stand-in lands: ReportExport.cs is left out of the build.
using JalnoBex.Domain;

namespace JalnoBex.Infrastructure.UI;

internal static class ReportExport
{
    public static void Excel(IWin32Window owner, ReportDocument document) =>
        throw new NotSupportedException("Exportación pendiente.");

    public static void Pdf(IWin32Window owner, ReportDocument document, BusinessTicketProfile profile) =>
        throw new NotSupportedException("Exportación pendiente.");
}
