using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Ui.Styles;

namespace Toolbox.Mobile
{
    /// <summary>
    /// The program's application: its window holds a navigation page that the navigation service
    /// replaces or pushes onto.
    /// </summary>
    public class App : Application
    {
        public App(IServiceProvider services)
        {
            // Keeps the connectivity state from the start; the web service and analytics read it.
            services.GetRequiredService<IConnectivityService>();
            Resources.MergedDictionaries.Add(new Labels());
        }

        protected override Window CreateWindow(IActivationState activationState)
            => new Window(new NavigationPage(new ContentPage { Title = "Toolbox" }));
    }
}
