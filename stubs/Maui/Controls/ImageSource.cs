// Stands in for MAUI's image sources: ImageSource (FromFile/FromUri/FromStream, from string), File/Uri/Stream/FontImageSource.
using System.ComponentModel;
using System.Globalization;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls;

[TypeConverter(typeof(ImageSourceConverter))]
public abstract class ImageSource : Element
{
    public static ImageSource FromFile(string file) => new FileImageSource { File = file };
    public static ImageSource FromUri(Uri uri) => new UriImageSource { Uri = uri };
    /// <summary>
    /// The function runs on the calling thread when Stream is invoked, and the token is ignored;
    /// MAUI runs it through Task.Run with that token.
    /// </summary>
    public static ImageSource FromStream(Func<Stream> stream) => new StreamImageSource { Stream = _ => Task.FromResult(stream()) };

    /// <summary>An absolute http(s) URL becomes a UriImageSource, anything else a file.</summary>
    public static implicit operator ImageSource(string source)
        => Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("http") ? FromUri(uri) : FromFile(source);
}

public sealed class FileImageSource : ImageSource
{
    public string? File { get; set; }
    public override string ToString() => "File: " + File;
}

public sealed class UriImageSource : ImageSource
{
    public Uri? Uri { get; set; }
    public override string ToString() => "Uri: " + Uri;
}

public class StreamImageSource : ImageSource
{
    public Func<CancellationToken, Task<Stream>>? Stream { get; set; }
    public override string ToString() => "Stream";
}

public class FontImageSource : ImageSource
{
    public string? Glyph { get; set; }
    public string? FontFamily { get; set; }
    public double Size { get; set; } = 30;
    public Color? Color { get; set; }
    public override string ToString() => "Glyph: " + Glyph;
}

public sealed class ImageSourceConverter : Microsoft.Maui.Converters.StringTypeConverter
{
    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
        => value is string { Length: > 0 } s ? (ImageSource)s : null;
}
