/*
 * Maps string names to page and popup types and drives .NET MAUI navigation on the first window's
 * page: pushing pages, replacing the root, showing modals and popups, and popping or pruning the
 * navigation stack. Name-based and generic overloads build an instance with
 * Activator.CreateInstance from the given constructor arguments, then forward it to the overload
 * that takes the instance. That overload optionally sets the binding context, performs the
 * navigation and raises a "NavigationAnalytics" pub/sub event carrying the class name. Names must
 * be registered before any name-based call, and most work is queued on the application dispatcher,
 * so many void methods return before navigation has happened.
 */
using System.ComponentModel;
using System.Diagnostics;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Toolbox.Mobile.Core.Log.Loggers;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Services.Models.EnumTypes;
using Toolbox.Mobile.Services.Models.PubSub;
using Toolbox.Mobile.Ui.Analytics.Models;
using Toolbox.Mobile.Ui.Services.Interfaces;
using Toolbox.Mobile.Ui.ViewModels;
using Toolbox.Mobile.Ui.Views;

namespace Toolbox.Mobile.Ui.Services.Implementations;

public class NavigationService : INavigationService
{
    /// <summary>
    /// Receives the "NavigationAnalytics" event raised after each navigate, modal, popup or root
    /// change.
    /// </summary>
    private readonly IPubSubService _pubSubService;
    /// <summary>
    /// Used only to stamp LastDateUsed in ResetNavigationAfterLogin.
    /// </summary>
    private readonly ISettingService _settingService;
    /// <summary>
    /// One registry shared by pages and popups, filled by RegisterNavigationType; every name-based
    /// lookup goes through it with the default case-sensitive string comparison.
    /// </summary>
    private readonly Dictionary<string, Type> _registeredTypes;

    public NavigationService(IPubSubService pubSubService, ISettingService settingService)
    {
        _pubSubService = pubSubService;
        _settingService = settingService;
        _registeredTypes = new Dictionary<string, Type>();
    }

    /// <summary>
    /// Returns the NavigationPage's current page when the window page is one; otherwise the last
    /// entry of the window page's navigation stack, or null when any link in that chain is missing.
    /// </summary>
    public Page CurrentPage
    {
        get
        {
            if (Application.Current.Windows[0]?.Page is NavigationPage nav)
            {
                return nav.CurrentPage;
            }

            return Application.Current?.Windows[0]?.Page?.Navigation?.NavigationStack?.LastOrDefault();
        }
    }

    /// <summary>
    /// Dictionary.Add throws ArgumentException for a name that is already registered, so each name
    /// can be registered once; the type is later built with whatever constructor matches the
    /// arguments passed at navigation time.
    /// </summary>
    public void RegisterNavigationType(string name, Type type)
    {
        _registeredTypes.Add(name, type);
    }

    /// <summary>
    /// Both creating the page and navigating are queued on the dispatcher, so this returns at once
    /// and any constructor exception surfaces inside the dispatched action rather than to the
    /// caller.
    /// </summary>
    public void NavigateTo(string navigatePage, bool navigationPage = false, BaseViewModel? vm = null, Action? onCompletion = null,
        params object[] args)
    {
        Application.Current!.Dispatcher.Dispatch(() =>
        {
            Page? pageInstance = GetInstanceFromNavigatePage(navigatePage, args);
            NavigateTo(pageInstance, navigationPage, vm, onCompletion);
        });
    }

    /// <summary>
    /// The "as Page" cast yields null when T is not a Page type.
    /// </summary>
    public void NavigateTo<T>(bool navigationPage = false, BaseViewModel? vm = null, Action? onCompletion = null,
        params object[] args)
    {
        Application.Current!.Dispatcher.Dispatch(() =>
        {
            Page? pageInstance = GetInstance<T>(args) as Page;
            NavigateTo(pageInstance, navigationPage, vm, onCompletion);
        });
    }

    /// <summary>
    /// The DispatchAsync task is not returned or awaited, so the caller cannot observe completion.
    /// With navigationPage the page becomes the new main page via SetMainPage; otherwise it is
    /// pushed and awaited, so onCompletion runs after the push finishes or after a push failure has
    /// been logged. An exception from onCompletion ends the action before the analytics event is
    /// raised.
    /// </summary>
    public void NavigateTo(Page pageInstance, bool navigationPage = false, BaseViewModel? vm = null,
        Action? onCompletion = null)
    {
        Application.Current!.Dispatcher.DispatchAsync(async () =>
        {
            // The class name is taken once, before any navigation, and reused for the log and as
            // the analytics Source.
            string className = TypeDescriptor.GetClassName(pageInstance);
            Logger.Info($"NavigationService.NavigateTo: Page with page {className} as {(navigationPage ? "new navigation" : "pushed")} page");
            if (vm != null)
            {
                // Without a view model the page keeps whatever binding context its constructor
                // set.
                pageInstance.BindingContext = vm;
            }

            if (navigationPage)
            {
                SetMainPage(pageInstance);
                onCompletion?.Invoke();
            }
            else
            {
                await PushPageSafely(pageInstance);
                onCompletion?.Invoke();
            }

            _pubSubService.Raise("NavigationAnalytics",
                new PubSubEventArgs("NavigationAnalytics",
                    new AnalyticsEventModel
                    {
                        TypeOfAnalytics = AnalyticsTypeServiceModel.Event,
                        Source = className,
                    }));
        });
    }

    /// <summary>
    /// Subscribed in SetMainPage to the root NavigationPage's ChildRemoved, so every page popped or
    /// removed from that NavigationPage is disposed when it implements IDisposable.
    /// </summary>
    private static void Parent_ChildRemoved(object? sender, ElementEventArgs e)
    {
        if (e.Element is IDisposable disposable)
        {
            disposable.Dispose();
        }
    }

    /// <summary>
    /// Unlike NavigateTo, the page is created synchronously on the calling thread, so constructor
    /// exceptions reach the caller.
    /// </summary>
    public Page NavigateToModal(string navigatePage, BaseViewModel? vm = null, params object[] args)
    {
        Page? pageInstance = GetInstanceFromNavigatePage(navigatePage, args);
        return NavigateToModal(pageInstance, vm);
    }

    public Page NavigateToModal<T>(BaseViewModel? vm = null, params object[] args)
    {
        Page? pageInstance = GetInstance<T>(args) as Page;
        return NavigateToModal(pageInstance, vm);
    }

    /// <summary>
    /// Returns the instance immediately while PushModalSafely only queues the push, so the modal
    /// may not be shown yet and a failed push is only logged; the analytics event is raised
    /// regardless of the push outcome.
    /// </summary>
    public Page NavigateToModal(Page pageInstance, BaseViewModel? vm = null)
    {
        string className = TypeDescriptor.GetClassName(pageInstance);

        Logger.Info($"NavigationService.NavigateToModal: Modal with Page {TypeDescriptor.GetClassName(pageInstance)}");

        if (vm != null)
        {
            pageInstance.BindingContext = vm;
        }

        PushModalSafely(pageInstance);
        _pubSubService.Raise("NavigationAnalytics",
            new PubSubEventArgs("NavigationAnalytics",
                new AnalyticsEventModel
                {
                    TypeOfAnalytics = AnalyticsTypeServiceModel.Event,
                    Source = className
                }));
        return pageInstance;
    }

    /// <summary>
    /// Creates and logs the popup without showing it. An unregistered name returns null and logs
    /// the requested name instead of a class name; constructor exceptions are rethrown.
    /// </summary>
    public BasePopup? GetPopup(string navigatePage, params object[] args)
    {
        BasePopup? popup = GetInstanceFromNavigatePopup(navigatePage, args);
        string className = popup == null ? navigatePage : TypeDescriptor.GetClassName(popup);
        Logger.Info($"NavigationService.GetPopup: Popup with Page {className}");
        return popup;
    }

    /// <summary>
    /// Returns null for an unregistered name; otherwise the same instance that was queued for
    /// display.
    /// </summary>
    public BasePopup? NavigateToPopup(string navigatePage, params object[] args)
    {
        BasePopup? popup = GetPopup(navigatePage, args);
        if (popup != null)
        {
            popup = NavigateToPopup(popup);
        }

        return popup;
    }

    /// <summary>
    /// The analytics event is raised as soon as the show is queued, before the popup appears or
    /// fails to open.
    /// </summary>
    public BasePopup NavigateToPopup(BasePopup popupInstance)
    {
        string className = TypeDescriptor.GetClassName(popupInstance);
        Logger.Info($"NavigationService.NavigateToPopup: Popup with Page {className}");
        PushPopupSafely(popupInstance);
        _pubSubService.Raise("NavigationAnalytics",
            new PubSubEventArgs("NavigationAnalytics",
                new AnalyticsEventModel
                {
                    TypeOfAnalytics = AnalyticsTypeServiceModel.Event,
                    Source = className
                }));
        return popupInstance;
    }

    /// <summary>
    /// An unregistered name does nothing beyond the warning logged by GetInstanceFromNavigatePage.
    /// </summary>
    public void SetAsRootPage(string navigatePage, params object[] args)
    {
        Page? pageInstance = GetInstanceFromNavigatePage(navigatePage, args);
        if (pageInstance != null)
        {
            SetAsRootPage(pageInstance);
        }
    }

    /// <summary>
    /// The class name is read before wrapping, so the log and analytics name the inner page rather
    /// than the NavigationPage. A plain page is wrapped in a new NavigationPage so the root carries
    /// its own navigation stack, and PopToRoot then installs it or slides it under the existing
    /// stack.
    /// </summary>
    public void SetAsRootPage(Page pageInstance)
    {
        string className = TypeDescriptor.GetClassName(pageInstance);

        Logger.Info($"NavigationService.SetAsRootPage: Setting Page {className} to new root page");
        pageInstance = pageInstance is NavigationPage ? pageInstance : new NavigationPage(pageInstance);
        PopToRoot(pageInstance);
        _pubSubService.Raise("NavigationAnalytics",
            new PubSubEventArgs("NavigationAnalytics",
                new AnalyticsEventModel
                {
                    TypeOfAnalytics = AnalyticsTypeServiceModel.Event,
                    Source = className
                }));
    }


    /// <summary>
    /// The new instance is used only for its type when popping back, but it becomes the actual new
    /// root when isRootPage is true.
    /// </summary>
    public async Task<bool> PopTo(string navigatePage, bool isRootPage = false, params object[] args)
    {
        Page? pageInstance = GetInstanceFromNavigatePage(navigatePage, args);
        return await PopTo(pageInstance, isRootPage);
    }

    public async Task<bool> PopTo<T>(bool isRootPage = false, params object[] args)
    {
        Page? pageInstance = GetInstance<T>(args) as Page;
        return await PopTo(pageInstance, isRootPage);
    }

    /// <summary>
    /// The task completes when the dispatched block returns, but PopToRoot and PopSafely queue
    /// further work, so true means the pops were started; the stack can still change after the task
    /// finishes.
    /// </summary>
    public async Task<bool> PopTo(Page pageInstance, bool isRootPage = false)
    {
        return await Application.Current!.Dispatcher.DispatchAsync(async () =>
        {
            bool result = false;

            Logger.Info($"NavigationService.PopTo: Starting Pop to operation for Page {TypeDescriptor.GetClassName(pageInstance)}, isRootPage:{isRootPage}");

            if (isRootPage)
            {
                // The root path reports true unconditionally, without checking what PopToRoot
                // manages to do.
                PopToRoot(pageInstance);
                result = true;
            }
            else
            {
                List<Page> pagesInWay = new List<Page>();
                bool found = false;

                // Matching is by exact runtime type, so any instance of the same class counts as
                // the target and subclasses do not; the nearest match to the top wins.
                Type stackPageType = pageInstance.GetType();

                // Reverse walks from the top of the stack down, so pagesInWay holds the pages
                // above the target in top-first order.
                foreach (Page? page in Application.Current!.Windows[0].Page!.Navigation.NavigationStack.Reverse())
                {
                    if (page.GetType() != stackPageType)
                    {
                        pagesInWay.Add(page);
                    }
                    else
                    {
                        Logger.Info($"NavigationService.PopTo: Successfully found Page {TypeDescriptor.GetClassName(page)} to pop to");
                        found = true;
                        break;
                    }
                }

                // Index 0 is the current top page; it stays in place and is popped at the end with
                // a normal pop. The rest is reversed so those pages are removed from the bottom
                // up. Example: stack A, B, C, D with target B collects D, C; C is removed, then D
                // is popped, leaving A, B. If the top page already has the target type, or no page
                // has it, nothing is removed and the result is false.
                if (found && pagesInWay.Any())
                {
                    pagesInWay.RemoveAt(0);
                    pagesInWay.Reverse();

                    foreach (Page? page in pagesInWay)
                    {
                        Logger.Info($"NavigationService.PopTo: Removing Page {TypeDescriptor.GetClassName(page)} from navigation stack");
                        RemovePageFromNavigationStack(page);
                    }

                    // Because the hidden pages were removed first, this single pop is the only
                    // step that changes the visible page.
                    PopSafely();
                    result = true;
                }
            }

            Logger.Info($"NavigationService.PopTo: Completed Pop to operation {(result ? "successfully" : "unsuccessfully")} for {TypeDescriptor.GetClassName(pageInstance)}");

            return result;
        });
    }

    /// <summary>
    /// Keeps only the stack pages that the listed names resolve to and removes every other page,
    /// including the top one. If no listed name matches a page on the stack, every page is queued
    /// for removal.
    /// </summary>
    public void RemovePagesNotInList(List<string> navigationPages)
    {
        Application.Current!.Dispatcher.Dispatch(() =>
        {
            Logger.Info($"NavigationService.RemovePagesNotInList: Starting removing pages not matching list entries {string.Join(", ", navigationPages)}");

            List<Page> pagesInStack = new List<Page>();

            // Collected top-first, so removal below runs from the top of the stack downward.
            foreach (Page? page in Application.Current!.Windows[0].Page!.Navigation.NavigationStack.Reverse())
            {
                pagesInStack.Add(page);
            }

            // Each entry keeps the lowest stack page of its registered type. A name with no page on
            // the stack yields null, and removing null from the list changes nothing.
            foreach (string? navigationPage in navigationPages)
            {
                Page? pageToFind = GetPageInNavigationStack(navigationPage);
                pagesInStack.Remove(pageToFind);
            }

            if (pagesInStack.Any())
            {
                foreach (Page? page in pagesInStack)
                {
                    Logger.Info($"NavigationService.RemovePagesNotInList: Removing Page {TypeDescriptor.GetClassName(page)} from navigation stack");
                    RemovePageFromNavigationStack(page);
                }
            }
        });
    }

    /// <summary>
    /// Lookup happens inside the dispatched action, so it sees the stack as it is when the action
    /// runs rather than at call time.
    /// </summary>
    public void RemovePagesInBetween(string navigationPage, bool popLastPage = false)
    {
        Application.Current!.Dispatcher.Dispatch(() =>
        {
            // The instance on the stack is looked up because the overload below matches by
            // reference; with none there, nothing is removed.
            Page? pageToFind = GetPageInNavigationStack(navigationPage);
            if (pageToFind != null)
            {
                RemovePagesInBetween(pageToFind, popLastPage);
            }
        });
    }

    /// <summary>
    /// Queued even when already on the UI thread; when called from another dispatched action it
    /// runs after that action finishes.
    /// </summary>
    public void RemovePagesInBetween(Page pageInstance, bool popLastPage = false)
    {
        Application.Current!.Dispatcher.Dispatch(() =>
        {
            Logger.Info($"NavigationService.RemovePagesInBetween: Starting removing pages inbetween current page and Page {TypeDescriptor.GetClassName(pageInstance)}");

            // Unlike PopTo, this compares instances by reference, so the page must be the very
            // object on the stack. Example: stack A, B, C, D with B collects D, C; the top page D
            // is skipped and C is removed. With popLastPage, D is then popped, leaving A, B;
            // without it the stack is A, B, D. A page not on the stack removes nothing.
            List<Page> pagesInWay = new List<Page>();
            bool found = false;

            foreach (Page? page in Application.Current!.Windows[0].Page!.Navigation.NavigationStack.Reverse())
            {
                if (page != pageInstance)
                {
                    pagesInWay.Add(page);
                }
                else
                {
                    Logger.Info($"NavigationService.RemovePagesInBetween: Successfully found Page {TypeDescriptor.GetClassName(page)} to pop to");
                    found = true;
                    break;
                }
            }

            if (found && pagesInWay.Any())
            {
                pagesInWay.RemoveAt(0);

                foreach (Page? page in pagesInWay)
                {
                    Logger.Info($"NavigationService.RemovePagesInBetween: Removing Page {TypeDescriptor.GetClassName(page)} from navigation stack");
                    RemovePageFromNavigationStack(page);
                }

                if (popLastPage)
                {
                    PopSafely();
                }
            }
        });
    }

    /// <summary>
    /// Same as NavigateBack(null): a queued pop with no callback.
    /// </summary>
    public void NavigateBack()
    {
        NavigateBack(null);
    }

    /// <summary>
    /// onCompleted runs after the pop completes, but not when the pop throws, because both sit in
    /// the same try block and the exception is only logged.
    /// </summary>
    public void NavigateBack(Action? onCompleted)
    {
        Logger.Info("NavigationService.NavigateBack");
        PopSafely(onCompleted);
    }

    /// <summary>
    /// Queued like every other pop, so the modal is still on screen when this returns.
    /// </summary>
    public void PopModal()
    {
        Logger.Info("NavigationService.PopModal");
        PopModalSafely();
    }

    /// <summary>
    /// Closing and disposing sit in separate try blocks, so a popup whose close throws is still
    /// disposed; a null popup is ignored. Nothing here waits for either step, since the dispatched
    /// task is not returned.
    /// </summary>
    public void PopPopup(BasePopup popup)
    {
        if (popup != null)
        {
            Application.Current!.Dispatcher.DispatchAsync(async () =>
            {
                try
                {
                    await popup.CloseAsync();
                }
                catch (NullReferenceException e)
                {
                    Logger.Error("NavigationService.PopPopup: NullReferenceException trying to close popup from Maui framework, Message:" + e.Message);
                }
                catch (Exception e)
                {
                    Logger.Error("NavigationService.PopPopup:Exception when trying to close popup, Message:" + e.Message);
                }

                try
                {
                    popup.Dispose();
                }
                catch (Exception e)
                {
                    Logger.Error("NavigationService.PopPopup:Exception when trying to dispose popup, Message:" + e.Message);
                    Logger.Exception(e);
                }
                finally
                {
                    popup = null;
                }
            });
        }
    }

    /// <summary>
    /// The comparison with true turns a null anywhere in the chain into false instead of an
    /// exception.
    /// </summary>
    public bool HasModals()
    {
        return Application.Current?.Windows[0]?.Page?.Navigation?.ModalStack?.Any() == true;
    }

    /// <summary>
    /// False when the window page is missing or its navigation stack is empty.
    /// </summary>
    public bool HasPages()
    {
        return Application.Current?.Windows[0]?.Page?.Navigation?.NavigationStack?.Any() == true;
    }

    /// <summary>
    /// Unregistered names return null without scanning the stack.
    /// </summary>
    public Page? GetPageInNavigationStack(string navigatePage)
    {
        Page? page = null;

        if (_registeredTypes.TryGetValue(navigatePage, out Type? type))
        {
            page = GetPageInNavigationStack(type);
        }

        return page;
    }

    public Page? GetPageInNavigationStack<T>()
    {
        return GetPageInNavigationStack(typeof(T));
    }

    /// <summary>
    /// False for an unregistered name or when no page of the type is on the stack. Otherwise true,
    /// even if the removal itself later fails and is only logged.
    /// </summary>
    public bool RemovePageFromNavigationStack(string navigatePage)
    {
        bool result = false;

        if (_registeredTypes.TryGetValue(navigatePage, out Type? type))
        {
            result = RemovePageFromNavigationStack(type);
        }

        return result;
    }

    public bool RemovePageFromNavigationStack<T>()
    {
        return RemovePageFromNavigationStack(typeof(T));
    }

    /// <summary>
    /// Logs from index 0, the bottom of the stack, upward; entries that are null are skipped.
    /// </summary>
    public void PrintNavigationStack()
    {
        for (int i = 0; i < Application.Current!.Windows[0].Page!.Navigation.NavigationStack.Count; i++)
        {
            Page navigationPage = Application.Current.Windows[0].Page!.Navigation.NavigationStack[i];

            if (navigationPage != null)
            {
                Logger.Info($"NavigationService.PrintNavigationStack: Index:{i} Page:{TypeDescriptor.GetClassName(navigationPage)}");
            }
        }
    }

    /// <summary>
    /// Only a registered name proceeds: the page is built, made the root through the Page overload,
    /// and LastDateUsed is set to local time. A constructor exception is rethrown before
    /// LastDateUsed is touched.
    /// </summary>
    public void ResetNavigationAfterLogin(string navigatePage, params object[] args)
    {
        if (_registeredTypes.ContainsKey(navigatePage))
        {
            Page? pageInstance = GetInstanceFromNavigatePage(navigatePage, args);

            SetAsRootPage(pageInstance);

            _settingService.LastDateUsed = DateTime.Now;
        }
        else
        {
            Logger.Warn($"NavigationService.ResetNavigationAfterLogin NavigatePage type {navigatePage} not defined, please fix, navigation will fail");
        }
    }

    /// <summary>
    /// Removes on the UI thread, either by dispatching, in which case it returns before the removal
    /// runs, or inline when already on it. The result is true for any non-null page regardless of
    /// whether RemovePage succeeds; null gives false.
    /// </summary>
    private bool RemovePageFromNavigationStack(Page page)
    {
        bool result = false;

        if (page != null)
        {
            if (Application.Current!.Dispatcher.IsDispatchRequired)
            {
                Application.Current!.Dispatcher.Dispatch(() =>
                {
                    try
                    {
                        Application.Current!.Windows[0].Page?.Navigation.RemovePage(page);
                    }
                    catch (Exception e)
                    {
                        Logger.Error($"NavigationService.RemovePageFromNavigationStack in dispatch failed to remove page: {TypeDescriptor.GetClassName(page)}, Message:{e.Message}");
                    }
                });
            }
            else
            {
                try
                {
                    Application.Current!.Windows[0].Page?.Navigation.RemovePage(page);
                }
                catch (Exception e)
                {
                    Logger.Error($"NavigationService.RemovePageFromNavigationStack failed to remove page: {TypeDescriptor.GetClassName(page)}, Message:{e.Message}");
                }
            }

            result = true;
        }

        return result;
    }

    private bool RemovePageFromNavigationStack(Type type)
    {
        Page? page = GetPageInNavigationStack(type);

        return RemovePageFromNavigationStack(page);
    }

    /// <summary>
    /// Scans from index 0 upward and returns the first match, so with duplicates the lowest page on
    /// the stack is chosen. A NavigationPage entry also matches when its RootPage has the exact
    /// type.
    /// </summary>
    private Page? GetPageInNavigationStack(Type type)
    {
        Page? page = null;

        for (int i = 0; i < Application.Current!.Windows[0].Page!.Navigation.NavigationStack.Count; i++)
        {
            Page navigationPage = Application.Current.Windows[0].Page!.Navigation.NavigationStack[i];

            if (navigationPage != null)
            {
                if (navigationPage is NavigationPage navPage && navPage.RootPage.GetType() == type
                 || navigationPage.GetType() == type)
                {
                    Logger.Info($"NavigationService.GetPageInNavigationStack: Index:{i} Page:{TypeDescriptor.GetClassName(navigationPage)}");

                    page = navigationPage;

                    break;
                }
            }
        }

        return page;
    }

    /// <summary>
    /// Pops the window page's own navigation, which for a NavigationPage root is its stack. The
    /// DispatchAsync task is discarded, so callers such as PopTo return before the pop.
    /// </summary>
    private void PopSafely(Action? onCompleted = null)
    {
        Application.Current!.Dispatcher.DispatchAsync(async () =>
        {
            try
            {
                Page? page = Application.Current?.Windows[0].Page;
                if (page != null)
                {
                    await page.Navigation.PopAsync();
                }

                onCompleted?.Invoke();
            }
            catch (Exception e)
            {
                Logger.Error($"NavigationService.PopSafely failed pop page, Message:{e.Message}");
            }
        });
    }

    /// <summary>
    /// Pops the window page's modal stack; any failure is logged and swallowed.
    /// </summary>
    private void PopModalSafely()
    {
        Application.Current!.Dispatcher.DispatchAsync(async () =>
        {
            try
            {
                Page? page = Application.Current?.Windows[0].Page;
                if (page != null)
                {
                    await page.Navigation.PopModalAsync();
                }
            }
            catch (Exception e)
            {
                Logger.Error($"NavigationService.PopModalSafely failed pop modal, Message:{e.Message}");
            }
        });
    }

    /// <summary>
    /// Shows the popup over the window page through the CommunityToolkit extension; a missing
    /// window page silently skips it.
    /// </summary>
    private void PushPopupSafely(BasePopup popup)
    {
        Application.Current!.Dispatcher.DispatchAsync(async () =>
        {
            try
            {
                Page? page = Application.Current?.Windows[0].Page;
                if (page != null)
                {
                    await page.ShowPopupAsync(popup);
                }
            }
            catch (Exception e)
            {
                Logger.Error($"NavigationService.PushPopupSafely failed to open: Popup {TypeDescriptor.GetClassName(popup)}, Message:{e.Message}");
            }
        });
    }

    /// <summary>
    /// A missing window page skips the push without logging; exceptions from the push are logged
    /// and swallowed.
    /// </summary>
    private void PushModalSafely(Page modalPage)
    {
        Application.Current!.Dispatcher.DispatchAsync(async () =>
        {
            try
            {
                Page? page = Application.Current?.Windows[0].Page;
                if (page != null)
                {
                    await page.Navigation.PushModalAsync(modalPage);
                }
            }
            catch (Exception e)
            {
                Logger.Error($"NavigationService.PushModalSafely failed to open: Modal with Page {TypeDescriptor.GetClassName(modalPage)}, Message:{e.Message}");
            }
        });
    }

    /// <summary>
    /// The only helper whose task is awaited by its callers, which lets NavigateTo and
    /// NavigateToAsync run onCompletion after the push. A null window page throws inside the try
    /// and is only logged.
    /// </summary>
    private async Task PushPageSafely(Page page)
    {
        await Application.Current!.Dispatcher.DispatchAsync(async () =>
        {
            try
            {
                await Application.Current!.Windows[0].Page!.Navigation.PushAsync(page);
            }
            catch (Exception e)
            {
                Logger.Error($"NavigationService.PushPageSafely failed to open: Page {TypeDescriptor.GetClassName(page)}, Message:{e.Message} - {e.StackTrace}");
            }
        });
    }

    /// <summary>
    /// Example: stack A, B, C gets R inserted as R, A, B, C; RemovePagesInBetween(R, true) then
    /// collects C, B, A, skips C, removes B and A, and pops C, leaving R alone. When the window
    /// page is missing or its stack is empty, the page is installed as the window page instead.
    /// </summary>
    private void PopToRoot(Page? rootPage)
    {
        Logger.Info("NavigationService.PopToRoot: Poping to currently set root page");

        Application.Current!.Dispatcher.Dispatch(() =>
        {
            // The comparison with true treats a missing navigation chain the same as an empty
            // stack.
            if (Application.Current.Windows[0].Page?.Navigation?.NavigationStack?.Any() != true)
            {
                if (Application.Current.Windows[0].Page == null)
                {
                    SetMainPage(rootPage);
                }
                else
                {
                    // Goes through NavigateTo with navigationPage true, which calls SetMainPage
                    // and raises a second analytics event alongside the one from SetAsRootPage.
                    NavigateTo(rootPage!,true);
                }
            }
            else
            {
                try
                {
                    // Insert new page before first element
                    Application.Current.Windows[0].Page!.Navigation.InsertPageBefore(rootPage,
                        Application.Current.Windows[0].Page!.Navigation.NavigationStack.First());
                }
                catch (Exception e)
                {
                    Logger.Exception(e);
                }

                // RemovePagesInBetween dispatches again, so the clean-up runs after this action,
                // once the insertion has taken effect.
                RemovePagesInBetween(rootPage!, true);
            }
        });
    }

    /// <summary>
    /// A NavigationPage replaces the window page outright, with InvalidOperationException ignored.
    /// Any other page is inserted under the current stack and the rest is removed, or pushed
    /// without awaiting when the stack is empty. A plain page does nothing when there is no window
    /// page.
    /// </summary>
    private void SetMainPage(Page? page)
    {
        if (Application.Current != null)
        {
            Page? mainPage = Application.Current?.Windows[0].Page;
            if (page is NavigationPage)
            {
                try
                {
                    Application.Current!.Windows[0].Page = page;
                }
                catch (InvalidOperationException )
                {
                    
                }
                
            }
            else
            {
                if (mainPage != null)
                {
                    INavigation mainPageNav = mainPage.Navigation;

                    if (mainPageNav.NavigationStack.Count >= 1)
                    {
                        try
                        {
                            // Unlike the other helpers, a failed insertion is written to the
                            // console and rethrown, so RemovePagesInBetween is not reached.
                            mainPageNav.InsertPageBefore(page, mainPageNav.NavigationStack.First());
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                            throw;
                        }

                        RemovePagesInBetween(page, true);
                    }
                    else
                    {
                        mainPageNav.PushAsync(page);
                    }
                }
            }

            // Unsubscribing before subscribing keeps the handler attached once even when
            // SetMainPage runs repeatedly for the same NavigationPage.
            if (Application.Current!.Windows[0].Page is NavigationPage mainPageAsNavigation)
            {
                mainPageAsNavigation.ChildRemoved -= Parent_ChildRemoved;
                mainPageAsNavigation.ChildRemoved += Parent_ChildRemoved;
            }
        }
    }

    /// <summary>
    /// Activator.CreateInstance picks the constructor that matches args. A failure there, or an
    /// InvalidCastException when the registered type is not a Page, is logged and rethrown; an
    /// unregistered name returns null.
    /// </summary>
    private Page? GetInstanceFromNavigatePage(string navigatePage, params object[] args)
    {
        Page? pageInstance;

        if (_registeredTypes.TryGetValue(navigatePage, out Type? pageType))
        {
            try
            {
                pageInstance = (Page?)Activator.CreateInstance(pageType, args);
            }
            catch (Exception e)
            {
                Logger.Exception(e);
                throw;
            }
        }
        else
        {
            Logger.Warn($"NavigationService.GetInstanceFromNavigatePage NavigatePage type {navigatePage} not defined, please fix, navigation will fail");
            return null;
        }

        return pageInstance;
    }

    /// <summary>
    /// Same pattern as for pages, over the shared registry; a registered type that is not a
    /// BasePopup fails the cast and is rethrown.
    /// </summary>
    private BasePopup? GetInstanceFromNavigatePopup(string navigatePopup, params object[] args)
    {
        BasePopup? popup;

        if (_registeredTypes.ContainsKey(navigatePopup))
        {
            try
            {
                popup = (BasePopup?)Activator.CreateInstance(_registeredTypes[navigatePopup], args);
            }
            catch (Exception e)
            {
                Logger.Exception(e);
                throw;
            }
        }
        else
        {
            Logger.Warn($"NavigationService.GetInstanceFromNavigatePopup NavigatePopup type {navigatePopup} not defined, please fix, navigation will fail");
            return null;
        }

        return popup;
    }

    /// <summary>
    /// No registry lookup: T is built directly, and a missing matching constructor throws, which is
    /// logged and rethrown.
    /// </summary>
    private static T GetInstance<T>(params object[] args)
    {
        try
        {
            return (T)Activator.CreateInstance(typeof(T), args)!;
        }
        catch (Exception e)
        {
            Logger.Exception(e);
            throw;
        }
    }

    #region Async Interface Implementations

    /// <summary>
    /// Unlike NavigateTo, the page is created on the caller's thread before anything is dispatched,
    /// so constructor exceptions reach the awaiting caller.
    /// </summary>
    public async Task NavigateToAsync(string navigatePage, bool navigationPage = false,
        BaseViewModel? vm = null, Func<Task?>? onCompletion = null, params object[] args)
    {
        Page? pageInstance = GetInstanceFromNavigatePage(navigatePage, args);
        await NavigateToAsync(pageInstance, navigationPage, vm, onCompletion);
    }

    public async Task NavigateToAsync<T>(bool navigationPage = false,
        BaseViewModel? vm = null, Func<Task?>? onCompletion = null, params object[] args)
    {
        Page? pageInstance = GetInstance<T>(args) as Page;
        await NavigateToAsync(pageInstance, navigationPage, vm, onCompletion);
    }

    /// <summary>
    /// The returned task completes when the dispatched work finishes, including the awaited
    /// onCompletion. With navigationPage, removals queued by SetMainPage may still be pending at
    /// that point.
    /// </summary>
    public Task NavigateToAsync(Page pageInstance, bool navigationPage = false,
        BaseViewModel? vm = null, Func<Task?>? onCompletion = null)
    {
        return Application.Current!.Dispatcher.DispatchAsync(async () =>
        {
            string className = TypeDescriptor.GetClassName(pageInstance);

            Logger.Info($"NavigationService.NavigateTo: Page with page {className} as {(navigationPage ? "new navigation" : "pushed")} page");

            if (vm != null)
            {
                pageInstance.BindingContext = vm;
            }

            if (navigationPage)
            {
                SetMainPage(pageInstance);
                if (onCompletion != null) await onCompletion();
            }
            else
            {
                await PushPageSafely(pageInstance);
                if (onCompletion != null) await onCompletion();
            }

            _pubSubService.Raise("NavigationAnalytics",
                new PubSubEventArgs("NavigationAnalytics",
                    new AnalyticsEventModel
                    {
                        TypeOfAnalytics = AnalyticsTypeServiceModel.Event,
                        Source = className,
                    }));
        });
    }

    #endregion
}
