using Toolbox.Mobile.Business.Managers;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Ui.Services.Implementations;
using Toolbox.Mobile.Ui.Services.Interfaces;

namespace Toolbox.Mobile
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder.UseMauiApp<App>();

            var services = builder.Services;

            // Storage and encryption
            services.AddSingleton<EncryptionManager>();
            services.AddSingleton<IStorageService, StorageService>();
            services.AddSingleton<ISecureStorageService, SecureStorageService>();
            services.AddSingleton<IEncryptionService, EncryptionService>();
            services.AddSingleton<IPersistenceService, PersistenceService>();

            return builder.Build();
        }
    }
}
