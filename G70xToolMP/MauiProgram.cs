/*
 * Builds the MAUI app around App with the Community Toolkit registered, which the popups such as
 * Keypad use.
 */
using CommunityToolkit.Maui;

namespace G70xToolMP
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .UseMauiCommunityToolkit();
            return builder.Build();
        }
    }
}
