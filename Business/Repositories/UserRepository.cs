using Toolbox.Mobile.Business.Model;
using Toolbox.Mobile.Data.Assessments.Repositories;
using Toolbox.Mobile.Services;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Business.Repositories;

/// <summary>
/// The users kept on the device.
/// </summary>
public class UserRepository
{
    private const string OtherUsersKey = "others";

    private readonly IRestWebService _restWebService;
    private readonly EnvironmentHelper _environmentHelper;
    private readonly RecordFolder<UserModel> _users;
    private readonly RecordFolder<List<UserModel>> _otherUsers;

    public UserRepository(IRestWebService restWebService, EnvironmentHelper environmentHelper, IPersistenceService persistenceService)
    {
        _restWebService = restWebService;
        _environmentHelper = environmentHelper;
        _users = new(persistenceService, SyncSerializerContext.Default, "users");
        _otherUsers = new(persistenceService, SyncSerializerContext.Default, "other-users");
    }

    /// <summary>
    /// Keeps the user, by LoginId.
    /// </summary>
    public Task AddOrUpdateUserAsync(UserModel user) => _users.SaveAsync(user.LoginId, user);

    /// <summary>
    /// The user kept with that LoginId, or null.
    /// </summary>
    public Task<UserModel?> GetUserAsync(string loginId) => _users.GetAsync(loginId);

    /// <summary>
    /// Downloads the other users of the user's organisation in place of those kept; false when the
    /// download fails.
    /// </summary>
    public async Task<bool> GetOtherUsersAsync(UserModel user)
    {
        var url = $"{_environmentHelper.UsersUrl}?organisationId={Uri.EscapeDataString(user.OrganisationId ?? "")}";
        var users = await _restWebService.GetDataAuthenticatedAsync<List<UserModel>>(SyncSerializerContext.Default, new Uri(url), null, HttpMethod.Get);
        if (users is null)
        {
            return false;
        }
        await _otherUsers.SaveAsync(OtherUsersKey, users.Where(x => x.LoginId != user.LoginId).ToList());
        return true;
    }
}
