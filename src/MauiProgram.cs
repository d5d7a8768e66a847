/*
 * Builds the MAUI app: it registers App, five fonts under aliases, and the auth, chat and
 * voice-call services. It then puts the built service provider in App.Services so code outside
 * constructor injection can resolve services.
 */
using Obrilia.Services;
using Obrilia.Views;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;

namespace Obrilia;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("FontAwesome7Free-Solid-900.otf", "FontAwesomeSolid");
                fonts.AddFont("FontAwesome7Free-Regular-400.otf", "FontAwesomeRegular");
                fonts.AddFont("FontAwesome7Brands-Regular-400.otf", "FontAwesomeBrands");
            });

        // Services
        builder.Services.AddSingleton<AuthService>();
        builder.Services.AddSingleton<ChatService>(sp =>
        {
            var auth = sp.GetRequiredService<AuthService>();
            // ChatService gets its HttpClient from the singleton AuthService, so both use the same
            // AuthService instance.
            var http = auth.CreateHttpClientWithAutoRefresh();
            return new ChatService(http, auth);
        });

        // Voice call services
        builder.Services.AddSingleton<CallCryptoService>();
        builder.Services.AddSingleton<ICallAudioDevice, AndroidCallAudioDevice>();
        builder.Services.AddTransient<CallMediaSessionService>();

        var app = builder.Build();
        // App.Services has no value until this line runs after Build.
        App.Services = app.Services;

        return app;
    }
}
