/*
 * Product and employee photos: the photo column of the grids, thumbnails decoded for display, one
 * shared "no photo" picture, and the JPEG thumbnail stored for a chosen picture file.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace JalnoBex.Infrastructure.UI;

internal static class ProductImages
{
    private const int ThumbnailSize = 160;
    private const int GridRowHeight = 48;

    /// <summary>Shared "no photo" picture; compared by reference and never disposed.</summary>
    public static Image Placeholder { get; } = CreatePlaceholder();

    /// <summary>Adds the photo column as column 0; every row added afterwards passes its image first.</summary>
    public static void AddPhotoColumn(DataGridView grid)
    {
        grid.Columns.Insert(0, new DataGridViewImageColumn
        {
            Name = "Photo",
            HeaderText = string.Empty,
            ImageLayout = DataGridViewImageCellLayout.Zoom,
            Width = GridRowHeight + 8,
            Resizable = DataGridViewTriState.False,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
        grid.RowTemplate.Height = GridRowHeight;
    }

    /// <summary>Disposes the row photos (not the placeholder) and removes every row.</summary>
    public static void ClearRows(DataGridView grid)
    {
        var images = grid.Rows.Cast<DataGridViewRow>()
            .Where(row => !row.IsNewRow && row.Cells.Count > 0)
            .Select(row => row.Cells[0].Value as Image)
            .Where(image => image != null && !ReferenceEquals(image, Placeholder))
            .ToList();
        grid.Rows.Clear();
        foreach (var image in images) image!.Dispose();
    }

    /// <summary>A new thumbnail owned by the caller, or the placeholder when there is no readable photo.</summary>
    public static Image ForGrid(byte[]? bytes)
    {
        if (bytes is not { Length: > 0 }) return Placeholder;
        try
        {
            using var stream = new MemoryStream(bytes);
            using var source = Image.FromStream(stream);
            return Scale(source, ThumbnailSize);
        }
        catch (ArgumentException)
        {
            return Placeholder;
        }
    }

    /// <summary>Reads a picture file and returns its thumbnail as JPEG bytes; throws on an unreadable file.</summary>
    public static byte[] EncodeThumbnail(string path)
    {
        using var source = LoadFile(path);
        using var thumbnail = Scale(source, ThumbnailSize);
        using var output = new MemoryStream();
        thumbnail.Save(output, ImageFormat.Jpeg);
        return output.ToArray();
    }

    private static Image LoadFile(string path)
    {
        try
        {
            // Read through a copy in memory so the file is not kept locked.
            return new Bitmap(new MemoryStream(File.ReadAllBytes(path)));
        }
        catch (ArgumentException)
        {
            throw new InvalidOperationException("No se pudo leer la imagen: el archivo no es una imagen válida.");
        }
    }

    private static Bitmap Scale(Image source, int maxSide)
    {
        double ratio = Math.Min(1.0, (double)maxSide / Math.Max(source.Width, source.Height));
        int width = Math.Max(1, (int)Math.Round(source.Width * ratio));
        int height = Math.Max(1, (int)Math.Round(source.Height * ratio));
        var result = new Bitmap(width, height);
        using var g = Graphics.FromImage(result);
        g.Clear(Color.White);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(source, 0, 0, width, height);
        return result;
    }

    private static Image CreatePlaceholder()
    {
        var image = new Bitmap(64, 64);
        using var g = Graphics.FromImage(image);
        g.Clear(Color.FromArgb(236, 239, 243));
        using var pen = new Pen(Color.FromArgb(170, 178, 189), 3);
        g.DrawRectangle(pen, 14, 18, 36, 28);
        g.DrawEllipse(pen, 25, 24, 14, 14);
        return image;
    }
}
