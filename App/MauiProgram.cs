/*
 * Builds the app's host: it registers App as the MAUI application, registers every service of the
 * program in the dependency-injection container, grouped by area, and then builds the container.
 * All registrations but two are singletons. Each of those services has one instance, created the
 * first time anything resolves it and shared for the app's life. QuestionUIFactory and
 * AssessmentVM are transient and are built new on each resolution. Services registered under an
 * interface must be asked for by that interface, and the others by their class. Registration order
 * does not fix creation order, which follows the constructors' needs as they are resolved.
 */
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using toolbox.mobile.services.analytics.google;
using Toolbox.Mobile.Assessments.Managers;
using Toolbox.Mobile.Assessments.Pipelines;
using Toolbox.Mobile.Assessments.Repositories;
using Toolbox.Mobile.Assessments.Ui.Factories;
using Toolbox.Mobile.Assessments.Ui.ViewModels;
using Toolbox.Mobile.Business.Managers;
using Toolbox.Mobile.Business.Repositories;
using Toolbox.Mobile.Data.Assessments.Repositories;
using Toolbox.Mobile.Services;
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
            // App is resolved from the container, which is how its constructor receives the
            // IServiceProvider it uses to resolve the connectivity service at start.
            builder.UseMauiApp<App>();

            var services = builder.Services;

            // Settings
            services.AddSingleton<ISettingService, SettingService>();
            services.AddSingleton<EnvironmentHelper>();

            // Storage and encryption
            services.AddSingleton<EncryptionManager>();
            // These four are registered by interface, while EncryptionManager above is registered
            // by class and can only be injected as EncryptionManager.
            services.AddSingleton<IStorageService, StorageService>();
            services.AddSingleton<ISecureStorageService, SecureStorageService>();
            services.AddSingleton<IEncryptionService, EncryptionService>();
            services.AddSingleton<IPersistenceService, PersistenceService>();

            // Analytics (part 001)
            services.AddSingleton<IFingerprint>(CrossFingerprint.Current);
            services.AddSingleton<IHardwareService, HardwareService>();
            services.AddSingleton<IProxyInfoProvider, ProxyInfoProvider>();
            services.AddSingleton<IConnectivityState, ConnectivityState>();
            services.AddSingleton<IPubSubService, WeakReferencePubSubService>();
            services.AddSingleton<GAnalyticsManager>();
            services.AddSingleton<IAnalyticsService, AnalyticsService>();

            // Connectivity, REST web service and sign-in (part 003)
            services.AddSingleton<IAuthenticationService, AuthenticationService>();
            services.AddSingleton<IRestWebService, RestWebService>();
            // App's constructor resolves this service, so it and everything its constructor needs
            // are created at start rather than on first use elsewhere.
            services.AddSingleton<IConnectivityService, ConnectivityService>();

            // Session, permissions, messages, QR, PDF and navigation (part 003)
            services.AddSingleton<IInactivitySessionService, InactivitySessionService>();
            services.AddSingleton<IMessageService, MessageService>();
            services.AddSingleton<IPermissionsService, PermissionsService>();
            services.AddSingleton<IQRCodeService, QRCodeService>();
            services.AddSingleton<IPdfService, PdfService>();
            services.AddSingleton<INavigationService, NavigationService>();

            // Clients (part 005)
            services.AddSingleton<LovsManager>();
            services.AddSingleton<IClientService, ClientService>();
            services.AddSingleton<IAttachmentService, AttachmentService>();
            services.AddSingleton<ClientDataRepository>();
            services.AddSingleton<NotesRepository>();
            services.AddSingleton<ClientRepository>();

            // Assessments (part 002) and their validators (part 004)
            services.AddSingleton<QuestionRepository>();
            services.AddSingleton<VersionRepository>();
            services.AddSingleton<AssessmentRepository>();
            services.AddSingleton<UserRepository>();
            services.AddSingleton<IAssessmentValidatorFactory, AssessmentValidatorFactory>();

            // Referrals and classification (part 002)
            services.AddSingleton<AuthenticationManager>();
            services.AddSingleton<IIATReferralService, IATReferralService>();
            services.AddSingleton<IATReferralDataRepository>();
            services.AddSingleton<IATAssessmentRepository>();
            services.AddSingleton<KpiRepository>();
            services.AddSingleton<SupportPlanRepository>();
            services.AddSingleton<SupportPlanSummaryRepository>();
            services.AddSingleton<SupportPlanReviewRepository>();
            services.AddSingleton<IATReferralsRepository>();

            // Classification
            services.AddSingleton<Assessments.AlgorithmProcessors.V10.IATClassificationAlgorithmProcessor>();
            // The three version processors share a class name and differ only by namespace. Each
            // is its own singleton, so a caller gets a given version only by asking for that exact
            // type.
            services.AddSingleton<Assessments.AlgorithmProcessors.V11.IATClassificationAlgorithmProcessor>();
            services.AddSingleton<Assessments.AlgorithmProcessors.V12.IATClassificationAlgorithmProcessor>();

            // Sync (part 002)
            services.AddSingleton<HandshakeRepository>();
            services.AddSingleton<OrganisationRepository>();
            services.AddSingleton<FacilityRepository>();
            services.AddSingleton<ReferralRepository>();
            services.AddSingleton<IATReferralManager>();
            services.AddSingleton<SyncManager>();

            // Assessment screen (part 004)
            services.AddSingleton<GCManager>();
            // Transient: each resolution builds a new instance, so state held by one assessment
            // screen's view model is not carried into the next, while any singleton they take is
            // still the shared one.
            services.AddTransient<QuestionUIFactory>();
            services.AddTransient<AssessmentVM>();

            return builder.Build();
        }
    }
}
