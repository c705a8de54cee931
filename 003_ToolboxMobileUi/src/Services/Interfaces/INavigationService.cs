using Toolbox.Mobile.Ui.ViewModels;
using Toolbox.Mobile.Ui.Views;

namespace Toolbox.Mobile.Ui.Services.Interfaces;

/// <summary>
/// Navigation on the app's window between pages and popups registered by name.
/// </summary>
public interface INavigationService
{
    Page CurrentPage { get; }
    void RegisterNavigationType(string name, Type type);
    void NavigateTo(string navigatePage, bool navigationPage = false, BaseViewModel? vm = null, Action? onCompletion = null, params object[] args);
    void NavigateTo<T>(bool navigationPage = false, BaseViewModel? vm = null, Action? onCompletion = null, params object[] args);
    void NavigateTo(Page pageInstance, bool navigationPage = false, BaseViewModel? vm = null, Action? onCompletion = null);
    Task NavigateToAsync(string navigatePage, bool navigationPage = false, BaseViewModel? vm = null, Func<Task?>? onCompletion = null, params object[] args);
    Task NavigateToAsync<T>(bool navigationPage = false, BaseViewModel? vm = null, Func<Task?>? onCompletion = null, params object[] args);
    Task NavigateToAsync(Page pageInstance, bool navigationPage = false, BaseViewModel? vm = null, Func<Task?>? onCompletion = null);
    Page NavigateToModal(string navigatePage, BaseViewModel? vm = null, params object[] args);
    Page NavigateToModal<T>(BaseViewModel? vm = null, params object[] args);
    Page NavigateToModal(Page pageInstance, BaseViewModel? vm = null);
    BasePopup? GetPopup(string navigatePage, params object[] args);
    BasePopup? NavigateToPopup(string navigatePage, params object[] args);
    BasePopup NavigateToPopup(BasePopup popupInstance);
    void SetAsRootPage(string navigatePage, params object[] args);
    void SetAsRootPage(Page pageInstance);
    Task<bool> PopTo(string navigatePage, bool isRootPage = false, params object[] args);
    Task<bool> PopTo<T>(bool isRootPage = false, params object[] args);
    Task<bool> PopTo(Page pageInstance, bool isRootPage = false);
    void RemovePagesNotInList(List<string> navigationPages);
    void RemovePagesInBetween(string navigationPage, bool popLastPage = false);
    void RemovePagesInBetween(Page pageInstance, bool popLastPage = false);
    void NavigateBack();
    void NavigateBack(Action? onCompleted);
    void PopModal();
    void PopPopup(BasePopup popup);
    bool HasModals();
    bool HasPages();
    Page? GetPageInNavigationStack(string navigatePage);
    Page? GetPageInNavigationStack<T>();
    bool RemovePageFromNavigationStack(string navigatePage);
    bool RemovePageFromNavigationStack<T>();
    void PrintNavigationStack();
    void ResetNavigationAfterLogin(string navigatePage, params object[] args);
}
