// Stands in for MAUI's hosting: MauiApp.CreateBuilder, MauiAppBuilder (Services, UseMauiApp, ConfigureFonts), Build.
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Maui.Hosting
{
    public sealed class MauiApp : IDisposable
    {
        internal MauiApp(IServiceProvider services) => Services = services;
        public IServiceProvider Services { get; }
        /// <summary>
        /// useDefaults is ignored: nothing beyond what the app adds is registered, unlike MAUI's
        /// default setup.
        /// </summary>
        public static MauiAppBuilder CreateBuilder(bool useDefaults = true) => new();
        public void Dispose() => (Services as IDisposable)?.Dispose();
    }

    public sealed class MauiAppBuilder
    {
        internal MauiAppBuilder() { }
        public IServiceCollection Services { get; } = new ServiceCollection();
        internal IFontCollection Fonts { get; } = new FontCollection();
        public MauiApp Build() => new(Services.BuildServiceProvider());
    }

    public interface IFontCollection
    {
        IFontCollection AddFont(string filename, string? alias = null);
    }

    /// <summary>Nothing is drawn: fonts are only named.</summary>
    internal sealed class FontCollection : IFontCollection
    {
        public IFontCollection AddFont(string filename, string? alias = null) => this;
    }

    public static class FontsMauiAppBuilderExtensions
    {
        public static MauiAppBuilder ConfigureFonts(this MauiAppBuilder builder, Action<IFontCollection>? configureDelegate)
        {
            configureDelegate?.Invoke(builder.Fonts);
            return builder;
        }
    }
}

namespace Microsoft.Maui.Controls.Hosting
{
    using Microsoft.Maui.Hosting;

    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder UseMauiApp<TApp>(this MauiAppBuilder builder) where TApp : class, IApplication
        {
            builder.Services.AddSingleton<IApplication, TApp>();
            return builder;
        }
    }
}
