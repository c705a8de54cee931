namespace Toolbox.Mobile
{
    /// <summary>
    /// The program's application: its window holds a navigation page that the navigation service
    /// replaces or pushes onto.
    /// </summary>
    public class App : Application
    {
        protected override Window CreateWindow(IActivationState activationState)
            => new Window(new NavigationPage(new ContentPage { Title = "Toolbox" }));
    }
}
