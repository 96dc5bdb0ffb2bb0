/*
 * The app's brand assets: the window and tray icon, read once from the embedded resource
 * DorneVik.Assets.DorneVik.ico (a plain placeholder icon), and LoadImageUnlocked, which reads an
 * artwork file into memory so the file stays free to be replaced or deleted while it is shown.
 */
namespace DorneVik.UI;

internal static class AppBranding
{
    private static readonly Lazy<Icon> BrandIcon = new(LoadIcon);

    public static Icon Icon => BrandIcon.Value;

    // The caller owns the returned image. The bitmap is copied out of the stream-backed image,
    // because GDI+ needs its source stream for the image's whole life.
    public static Image LoadImageUnlocked(string path)
    {
        using var stream = new MemoryStream(File.ReadAllBytes(path));
        using var image = Image.FromStream(stream);
        return new Bitmap(image);
    }

    private static Icon LoadIcon()
    {
        using var stream = typeof(AppBranding).Assembly.GetManifestResourceStream("DorneVik.Assets.DorneVik.ico");
        return stream is null
            ? throw new InvalidOperationException("The DorneVik icon is missing.")
            : new Icon(stream);
    }
}
