// Starts the program as the phone would, on the platform stand-in, prints what started, and ends.
using Stubs.Platform;
using Toolbox.Mobile;

// A folder under the temp path serves as the app's data folder; PhonePlatform.Start creates it
// only if missing, so files from earlier runs stay.
var appData = Path.Combine(Path.GetTempPath(), "toolbox-example");
var (app, window) = PhonePlatform.Start(MauiProgram.CreateMauiApp, appData);

Console.WriteLine($"Window opened: {window.Page?.GetType().Name} showing \"{(window.Page as NavigationPage)?.CurrentPage?.Title}\"");
Console.WriteLine($"App data folder: {appData}");
Console.WriteLine("Services registered:");
// Lists only the program's public types that the container can resolve, leaving out open generic
// definitions, sorted by full name.
var registered = app.Services.GetRequiredService<IServiceProviderIsService>();
foreach (var type in typeof(MauiProgram).Assembly.GetExportedTypes()
                                              .Where(t => !t.IsGenericTypeDefinition && registered.IsService(t))
                                              .OrderBy(t => t.FullName))
{
    Console.WriteLine($"  {type.FullName}");
}
