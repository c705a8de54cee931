/*
 * Tests drive the started program's UI services through the shared TestApp: inactivity sessions,
 * biometric hardware, permissions, QR scan parsing, PDF rendering, page navigation, modals, popups
 * and styles. The navigation tests share one navigation service, whose page names are registered
 * once through a lazy value, and they watch the window's navigation stack. Pushes and pops finish
 * asynchronously, so the tests poll with Until instead of asserting right away. AnalyticsOf
 * listens on the pub/sub channel while an action runs and returns the page names the navigation
 * analytics reported.
 */
using System.Text;
using Plugin.Fingerprint.Abstractions;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Services.Models.PubSub;
using Toolbox.Mobile.Ui.Analytics.Models;
using Toolbox.Mobile.Ui.Models.QRScanner;
using Toolbox.Mobile.Ui.Services.Implementations;
using Toolbox.Mobile.Ui.Services.Interfaces;
using Toolbox.Mobile.Ui.Styles;
using Toolbox.Mobile.Ui.ViewModels;
using Toolbox.Mobile.Ui.Views;
using ZXing;

namespace Program.Tests;

/// <summary>
/// Empty page types give each stack entry a type the tests can check, and each is registered under
/// a name in Navigation.
/// </summary>
public class FirstPage : ContentPage;

public class SecondPage : ContentPage;

public class ThirdPage : ContentPage;

public class ArgumentPage(string title) : ContentPage;

public class NoticePopup : BasePopup;

/// <summary>A fingerprint reader that answers its authentication type a moment later, as a device does.</summary>
public class LateFingerprint : IFingerprint
{
    public Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false) => Task.FromResult(true);

    /// <summary>
    /// The type only arrives after a 100 ms delay, so HasFingerprintHardware can be true just after
    /// construction only if the service's constructor waits for this answer.
    /// </summary>
    public async Task<AuthenticationType> GetAuthenticationTypeAsync()
    {
        await Task.Delay(100);
        return AuthenticationType.Fingerprint;
    }
}

/// <summary>
/// A bare view model lets tests check that a passed binding context reaches the page, and that
/// closing a popup clears it.
/// </summary>
public class PageViewModel : BaseViewModel;

public class UiServicesTests
{
    /// <summary>
    /// The upper bound for every polling wait and every awaited session task.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The app's navigation service is shared, so the names are registered on it once, when a test
    /// first reads the value.
    /// </summary>
    private static readonly Lazy<INavigationService> Navigation = new(() =>
    {
        var navigation = TestApp.Get<INavigationService>();
        navigation.RegisterNavigationType("First", typeof(FirstPage));
        navigation.RegisterNavigationType("Second", typeof(SecondPage));
        navigation.RegisterNavigationType("Third", typeof(ThirdPage));
        navigation.RegisterNavigationType("Argument", typeof(ArgumentPage));
        navigation.RegisterNavigationType("Notice", typeof(NoticePopup));
        return navigation;
    });

    private static IReadOnlyList<Page> Stack => TestApp.Window.Page!.Navigation.NavigationStack;

    /// <summary>
    /// Polls every 20 ms. The condition is checked before the deadline, so a condition that becomes
    /// true just as time runs out still passes.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Patience;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(20);
        }
    }

    /// <summary>Sources of the navigation analytics events raised while it runs.</summary>
    private static async Task<List<string>> AnalyticsOf(Func<Task> navigate)
    {
        var sources = new List<string>();
        var pubSub = TestApp.Get<IPubSubService>();
        // A fresh object serves as the subscription key, so UnSubscribe removes only this handler.
        var subscriber = new object();
        pubSub.Subscribe(subscriber, "NavigationAnalytics",
            (_, e) => sources.Add(((AnalyticsEventModel)e.Data).Source));
        try
        {
            await navigate();
        }
        finally
        {
            // Runs even when navigate throws, so a stale handler never adds to a list in a later
            // test.
            pubSub.UnSubscribe(subscriber, "NavigationAnalytics");
        }
        return sources;
    }

    [Fact]
    public async Task A_session_idle_for_its_timeout_expires_once()
    {
        var session = TestApp.Get<IInactivitySessionService>();
        var expired = 0;
        // Assignment replaces any handler left by an earlier test, so only this test's expiries
        // are counted.
        session.OnSessionExpired = (_, _) => expired++;

        // The call returns once the session expires. The asserts below show that the second
        // argument is stored as AssessmentExpiredDays.
        await session.StartTrackSessionAsync(1, 7).WaitAsync(Patience);

        Assert.Equal(1, expired);
        Assert.False(session.IsSessionActive);
        Assert.Equal(7, TestApp.Get<ISettingService>().GetSetting<int>("AssessmentExpiredDays", false, null));
    }

    [Fact]
    public async Task An_extended_session_does_not_expire_and_ending_it_raises_nothing()
    {
        var session = TestApp.Get<IInactivitySessionService>();
        var expired = 0;
        session.OnSessionExpired = (_, _) => expired++;

        // The task is not awaited. Extending every 100 ms for 5 seconds must keep it running,
        // which the IsCompleted check proves.
        var tracking = session.StartTrackSessionAsync(3);
        var until = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < until)
        {
            session.ExtendSession();
            await Task.Delay(100);
        }
        Assert.False(tracking.IsCompleted);

        // Ending the session completes the task without calling OnSessionExpired, so the count
        // stays 0.
        session.EndTrackSession();
        await tracking.WaitAsync(Patience);
        Assert.Equal(0, expired);
        Assert.Equal(3, TestApp.Get<ISettingService>().GetSetting<int>("AppActivityTimeout", false, null));
    }

    [Fact]
    public void Biometric_hardware_is_known_once_the_service_is_made()
    {
        Assert.True(new HardwareService(TestApp.Get<ISettingService>(), new LateFingerprint()).HasFingerprintHardware);
    }

    [Fact]
    public async Task A_permission_check_answers_granted()
    {
        // Asking for camera permission with a rationale text must come back granted.
        Assert.True(await TestApp.Get<IPermissionsService>().CheckAndRequestPermission<Permissions.Camera>("To scan codes"));
    }

    [Fact]
    public void The_first_barcode_becomes_the_scan_result_with_its_activation_code()
    {
        var service = TestApp.Get<IQRCodeService>();
        // Only the first of the two barcodes becomes the result. Its pairs are split at ';' and
        // then at ':', and the four dash-separated parts of AB-CD-EF-GH make the activation code
        // valid.
        var result = service.BarcodesToScanResult(new List<Result>
        {
            new("activationCode:AB-CD-EF-GH;site:7", null, null, ZXing.BarcodeFormat.QR_CODE),
            new("activationCode:ZZ-ZZ-ZZ-ZZ", null, null, ZXing.BarcodeFormat.QR_CODE)
        });

        Assert.Equal("activationCode:AB-CD-EF-GH;site:7", result!.Value);
        Assert.True(result.HasActivationCode && result.IsActivationCodeValid);
        Assert.Equal("AB-CD-EF-GH", result.GetValue("activationCode"));
        Assert.Equal("7", result.GetValue("site"));
        // An empty barcode list gives no result instead of throwing.
        Assert.Null(service.BarcodesToScanResult(new List<Result>()));
    }

    [Fact]
    public void Scan_results_skip_malformed_pairs_and_need_four_activation_code_parts()
    {
        // "plain" has no ':' and "a:b:c" has three parts, so both are skipped. A-B-C has three
        // parts, not four, so the code is invalid. The activation key is found despite its capital
        // A, while GetValue is case-sensitive.
        var result = new ScanResult("ActivationCode:A-B-C;plain;a:b:c;x:1");

        Assert.True(result.HasActivationCode);
        Assert.False(result.IsActivationCodeValid);
        Assert.Null(result.GetValue("a"));
        Assert.Null(result.GetValue("X"));
        Assert.Equal("1", result.GetValue("x"));
        Assert.False(new ScanResult("just text").HasActivationCode);
        Assert.True(new ScanResult(null, ScanError.Cancelled).HasError);
        // A repeated key throws instead of keeping one of the values.
        Assert.Throws<ArgumentException>(() => new ScanResult("x:1;x:2"));
    }

    [Fact]
    public async Task Pdf_pages_become_images_in_the_data_folder_and_other_bytes_give_null()
    {
        var pdf = TestApp.Get<IPdfService>();
        var storage = TestApp.Get<IStorageService>();
        var bytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "two-pages.pdf"));
        // Saving the bytes under a relative path gives the path-based overload something to read.
        storage.Save("pdfs/two-pages.pdf", bytes);

        // The three inputs are raw bytes, a stored path and a bundled path. Each must render two
        // pages.
        foreach (var images in new[] { await pdf.PdfAsWebViewSource(bytes), await pdf.PdfAsWebViewSource("pdfs/two-pages.pdf"),
                                       await pdf.BundledPdfAsWebViewSource("Data/two-pages.pdf") })
        {
            Assert.Equal(2, images!.Count);
            foreach (FileImageSource image in images)
            {
                Assert.Equal(FileSystem.AppDataDirectory, Path.GetDirectoryName(image.File));
                // Each image file must begin with FF D8, the JPEG start-of-image marker.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(image.File)[..2]);
            }
        }

        // Bytes that are not a PDF, and null, give null instead of an exception.
        Assert.Null(await pdf.PdfAsWebViewSource(Encoding.UTF8.GetBytes("not a pdf")));
        Assert.Null(await pdf.PdfAsWebViewSource((byte[])null));
    }

    [Fact]
    public async Task Navigating_to_two_pages_then_popping_to_the_first_leaves_one_page_and_raises_analytics()
    {
        var navigation = Navigation.Value;
        var vm = new PageViewModel();
        var completed = false;

        var sources = await AnalyticsOf(async () =>
        {
            navigation.NavigateTo("First", true, vm);
            await Until(() => Stack.Count == 1 && Stack[0] is FirstPage);
            navigation.NavigateTo("Second", onCompletion: () => completed = true);
            await Until(() => Stack.Count == 2 && Stack[1] is SecondPage);
            // A name that is not on the stack gives false and leaves the stack as it was.
            Assert.False(await navigation.PopTo("Third"));
            Assert.Equal(2, Stack.Count);
            Assert.True(await navigation.PopTo("First"));
            await Until(() => Stack.Count == 1);
        });

        Assert.IsType<FirstPage>(Stack[0]);
        Assert.Same(vm, Stack[0].BindingContext);
        Assert.True(completed);
        // Only the two pushes raise analytics. The pop adds nothing.
        Assert.Equal(new[] { typeof(FirstPage).FullName, typeof(SecondPage).FullName }, sources);

        // With isRootPage the named page becomes the single root, even though it was no longer on
        // the stack.
        Assert.True(await navigation.PopTo("Second", isRootPage: true));
        await Until(() => Stack.Count == 1 && Stack[0] is SecondPage);
    }

    [Fact]
    public async Task Pages_are_found_and_removed_in_the_stack_and_an_unknown_name_navigates_nowhere()
    {
        var navigation = Navigation.Value;
        await navigation.NavigateToAsync("First", true);
        await navigation.NavigateToAsync("Second");
        await navigation.NavigateToAsync("Third");
        await Until(() => Stack.Count == 3);

        // An unknown name pushes nothing, and as a popup it gives null.
        navigation.NavigateTo("Missing");
        Assert.Null(navigation.NavigateToPopup("Missing"));
        Assert.Equal(3, Stack.Count);
        Assert.Same(Stack[1], navigation.GetPageInNavigationStack("Second"));
        Assert.Null(navigation.GetPageInNavigationStack("Missing"));

        // The pages between First and the current page are removed: [First, Second, Third] becomes
        // [First, Third].
        navigation.RemovePagesInBetween("First");
        await Until(() => Stack.Count == 2);
        Assert.IsType<ThirdPage>(navigation.CurrentPage);
        // Second is gone, so nothing changes. The count is checked at once, without polling.
        navigation.RemovePagesInBetween("Second");
        Assert.Equal(2, Stack.Count);

        await navigation.NavigateToAsync("Second");
        // The stack is [First, Third, Second]. Only Third is missing from the list, so it is the
        // only page removed.
        navigation.RemovePagesNotInList(new List<string> { "First", "Second", "Argument" });
        await Until(() => Stack.Count == 2);
        Assert.IsType<SecondPage>(Stack[1]);

        var settings = TestApp.Get<ISettingService>();
        // Setting MinValue makes the timestamp written by the reset visible.
        settings.LastDateUsed = DateTime.MinValue;
        navigation.ResetNavigationAfterLogin("Third");
        // The whole stack is replaced by a single NavigationPage whose root is Third.
        await Until(() => Stack.Count == 1 && Stack[0] is NavigationPage { RootPage: ThirdPage });
        Assert.True(settings.LastDateUsed > DateTime.Now.AddMinutes(-1));
    }

    [Fact]
    public async Task Modals_and_popups_are_shown_and_closed_with_analytics()
    {
        var navigation = Navigation.Value;
        BasePopup popup = null;

        var sources = await AnalyticsOf(async () =>
        {
            var modal = navigation.NavigateToModal("Second");
            await Until(navigation.HasModals);
            // The returned page must be the top of the window's modal stack.
            Assert.Same(modal, TestApp.Window.Page!.Navigation.ModalStack[^1]);
            navigation.PopModal();
            await Until(() => !navigation.HasModals());

            popup = navigation.NavigateToPopup("Notice");
            // The popup gets a binding context so the final assert can show that PopPopup clears
            // it.
            popup!.BindingContext = new PageViewModel();
            await Until(navigation.HasModals);
            navigation.PopPopup(popup);
            await Until(() => !navigation.HasModals());
        });

        Assert.Null(popup.BindingContext);
        // Showing the modal and the popup each raise one event. Closing them raises none.
        Assert.Equal(new[] { typeof(SecondPage).FullName, typeof(NoticePopup).FullName }, sources);
    }

    [Fact]
    public void The_started_app_holds_the_label_styles()
    {
        // The window's parent is the Application. Its merged Labels dictionary must contain at
        // least one Style that targets Label.
        Assert.Contains(((Application)TestApp.Window.Parent).Resources.MergedDictionaries.OfType<Labels>().SelectMany(d => d.Values), value => value is Style style && style.TargetType == typeof(Label));
    }
}
