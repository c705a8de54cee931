/*
 * Declares navigation by name: RegisterNavigationType maps a name to a type, and the navigate, pop
 * and lookup methods take such names, optionally with a BaseViewModel to bind and extra args.
 * Pages, modals and popups each have their own ways to show and to pop.
 */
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
    /// <summary>
    /// Takes a completion Func that returns a Task, which may itself be null, where NavigateTo
    /// takes an Action.
    /// </summary>
    Task NavigateToAsync(string navigatePage, bool navigationPage = false, BaseViewModel? vm = null, Func<Task?>? onCompletion = null, params object[] args);
    Page NavigateToModal(string navigatePage, BaseViewModel? vm = null, params object[] args);
    BasePopup? NavigateToPopup(string navigatePage, params object[] args);
    Task<bool> PopTo(string navigatePage, bool isRootPage = false, params object[] args);
    void RemovePagesNotInList(List<string> navigationPages);
    void RemovePagesInBetween(string navigationPage, bool popLastPage = false);
    void PopModal();
    void PopPopup(BasePopup popup);
    bool HasModals();
    Page? GetPageInNavigationStack(string navigatePage);
    void ResetNavigationAfterLogin(string navigatePage, params object[] args);
}
