/*
 * Supplies the plugin's bitmaps. The assembly icon (24 px) and the category icon (16 px) both
 * rescale one embedded tab PNG. Component icons load a per-file embedded PNG scaled to 24 px, or,
 * when that resource is missing, draw a labelled square. Each call returns a new Bitmap.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace NorraZo.Plugin;

internal static class PlaceholderIconFactory
{
    private const int ComponentIconSize = 24;
    private const string GrasshopperTabIconResourceName = "NorraZo.GrasshopperTabIcon.png";

    internal static Bitmap CreateGrasshopperAssemblyIcon()
    {
        return CreateIcon(ComponentIconSize);
    }

    internal static Bitmap CreateGrasshopperCategoryIcon()
    {
        return CreateIcon(16);
    }

    /// <summary>
    /// The fallback means a missing component icon never throws; only the shared tab icon is
    /// required.
    /// </summary>
    internal static Bitmap CreateComponentIcon(string fileName, string fallbackLabel)
    {
        string resourceName = $"NorraZo.ComponentIcons.{fileName}";
        using Stream? stream = typeof(PlaceholderIconFactory).Assembly.GetManifestResourceStream(resourceName);
        if (stream is not null)
        {
            return CreateIcon(stream, ComponentIconSize);
        }

        return Create(fallbackLabel);
    }

    /// <summary>
    /// Throws when the tab icon resource is absent, because both the assembly and category icons
    /// depend on it.
    /// </summary>
    private static Bitmap CreateIcon(int size)
    {
        using Stream stream = typeof(PlaceholderIconFactory).Assembly.GetManifestResourceStream(GrasshopperTabIconResourceName)
            ?? throw new InvalidOperationException($"Embedded icon resource '{GrasshopperTabIconResourceName}' was not found.");
        return CreateIcon(stream, size);
    }

    /// <summary>
    /// Redraws the decoded image into a fresh bitmap of the requested size. GDI+ needs the stream
    /// behind a stream-built Bitmap to stay open, so this copy lets both the stream and the source
    /// be disposed while the result stays valid.
    /// </summary>
    private static Bitmap CreateIcon(Stream stream, int size)
    {
        using Bitmap source = new Bitmap(stream);
        Bitmap bitmap = new Bitmap(size, size);
        using Graphics graphics = Graphics.FromImage(bitmap);
        RenderScaledImage(graphics, source, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
        return bitmap;
    }

    /// <summary>
    /// Stretches the whole source, measured in pixels, to fill target. Save and Restore, run in
    /// finally, keep the high-quality settings from leaking into the caller's Graphics even if
    /// drawing throws.
    /// </summary>
    private static void RenderScaledImage(Graphics graphics, Image source, Rectangle target)
    {
        GraphicsState state = graphics.Save();
        try
        {
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            graphics.DrawImage(source, target, 0, 0, source.Width, source.Height, GraphicsUnit.Pixel);
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    /// <summary>
    /// Draws a 24 px filled square with a border and centred bold text. Long labels are not shrunk
    /// to fit.
    /// </summary>
    internal static Bitmap Create(string label)
    {
        Bitmap bitmap = new Bitmap(ComponentIconSize, ComponentIconSize);

        using Graphics graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        using SolidBrush background = new SolidBrush(Color.FromArgb(148, 33, 209));
        using Pen border = new Pen(Color.FromArgb(54, 24, 83));
        using SolidBrush text = new SolidBrush(Color.White);
        using Font font = new Font("Arial", 8f, FontStyle.Bold, GraphicsUnit.Pixel);
        using StringFormat format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
        };

        graphics.Clear(Color.Transparent);

        // DrawRectangle draws one pixel beyond width and height, so a 23 × 23 rectangle puts the
        // border on the last pixel row and column.
        Rectangle rectangle = new Rectangle(0, 0, bitmap.Width - 1, bitmap.Height - 1);
        graphics.FillRectangle(background, rectangle);
        graphics.DrawRectangle(border, rectangle);
        // The text box uses the full 24 × 24 bitmap, and the format centres the label both ways
        // inside it.
        graphics.DrawString(label, font, text, new RectangleF(0, 0, bitmap.Width, bitmap.Height), format);

        return bitmap;
    }
}
