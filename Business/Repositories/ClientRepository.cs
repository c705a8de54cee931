/*
 * Moves client records between the local client store, the remote client and attachment services,
 * and the business ClientModel, mapping between data, service and business models in each
 * direction. Local reads map stored data models to ClientModel. Web-service reads map service
 * models and then adjust notes, relationships, attachments and the download time. UpsertAsync can
 * push to the server first, retrying once with the server's row version after a failed update, and
 * then writes the client to the local store whatever the server outcome.
 * DownloadAndMergeClientAsync fetches the online copy, merges it field by field into the offline
 * client so that edits on saved clients are kept, and stores the result without uploading.
 */
#nullable enable
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Riok.Mapperly.Abstractions.ReferenceHandling;
using Toolbox.Mobile.Business.Extensions;
using Toolbox.Mobile.Business.Helpers;
using Toolbox.Mobile.Business.Managers;
using Toolbox.Mobile.Business.Mappers;
using Toolbox.Mobile.Business.Model;
using Toolbox.Mobile.Business.Model.EnumTypes;
using Toolbox.Mobile.Core;
using Toolbox.Mobile.Core.Common;
using Toolbox.Mobile.Core.Extensions;
using Toolbox.Mobile.Core.Log;
using Toolbox.Mobile.Core.Log.Loggers;
using Toolbox.Mobile.Data.Assessments.Repositories;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Services.Models;
using Toolbox.Mobile.Services.Models.Attachments;
using Toolbox.Mobile.Services.Models.Clients;
using Toolbox.Mobile.Services.Models.VerificationCodes;
using Toolbox.Mobile.Services.Models.WalletCheck;
using AddressModel = Toolbox.Mobile.Business.Model.AddressModel;
using AttachmentModel = Toolbox.Mobile.Business.Model.AttachmentModel;
using AttachmentTypeAccessModel = Toolbox.Mobile.Business.Model.AttachmentTypeAccessModel;

namespace Toolbox.Mobile.Business.Repositories;

/// <summary>
/// Keeps no state beyond its five injected collaborators. Several methods change the ClientModel
/// passed in (row version, dirty state, notes, relationships, consents) before or instead of saving
/// it, so callers see those changes on their own instance.
/// </summary>
public class ClientRepository
{
    /// <summary>
    /// Local persistence for client data models, used by the local reads, the deletes, and every
    /// save path.
    /// </summary>
    private readonly ClientDataRepository _dataRepository;
    /// <summary>
    /// Used only by DownloadAndMergeClientAsync, to download notes for the merged client.
    /// </summary>
    private readonly NotesRepository _notesRepository;
    private readonly IClientService _clientService;
    private readonly IAttachmentService _attachmentService;
    /// <summary>
    /// Supplies the lists of values used to categorise relationships and to validate attachment
    /// types.
    /// </summary>
    private readonly LovsManager _lovsManager;

    public ClientRepository(
        ClientDataRepository dataRepository, NotesRepository notesRepository,
        IClientService clientService,
        IAttachmentService attachmentService,
        LovsManager lovsManager
    )
    {
        _dataRepository = dataRepository;
        _notesRepository = notesRepository;
        _clientService = clientService;
        _attachmentService = attachmentService;
        _lovsManager = lovsManager;
    }

    /// <summary>
    /// Gets the client asynchronous.
    /// </summary>
    /// <param name="clientId">The client identifier.</param>
    public async Task<ClientModel?> GetClientAsync(string clientId)
    {
        // Returns null when the local store has no record for the id; otherwise the stored data
        // model is mapped to a business model.
        var client = await _dataRepository.GetAsync(clientId);
        return client is null ? null : client.ToClientModel(null);
    }

    public async Task<IEnumerable<ClientModel>?> GetClientsAsync()
    {
        var clientsData = await _dataRepository.GetAsync();

        // A null result from the store stays null rather than becoming an empty list; ToList runs
        // the mapping once, here, instead of on each enumeration by the caller.
        return clientsData?.Select(x => x.ToClientModel(null)).ToList();
    }

    public async Task<bool> DeleteAsync(string id)
    {
        return await _dataRepository.DeleteAsync(id);
    }

    public async Task<bool> DeleteAsync(ClientModel client)
    {
        // A fresh PreserveReferenceHandler lets Mapperly map repeated references within this
        // client's graph to a single target instance, such as a relationship whose related client
        // is the client itself.
        return await _dataRepository.DeleteAsync(client.ToClientDataModel(new PreserveReferenceHandler()));
    }

    public async Task<bool> DeleteAsync(IEnumerable<ClientModel> clients)
    {
        // Each client is mapped with its own handler, so shared references are kept only within
        // one client's graph and not across the clients in the batch.
        return await _dataRepository.DeleteAsync(clients
                                           .Select(x => x.ToClientDataModel(new PreserveReferenceHandler()))
                                           .ToList());
    }

    /// <summary>
    /// Fetches the client with a matching Aged Care ID from the server
    /// </summary>
    /// <param name="AcgId">The client's Aged Care ID.</param>
    /// <param name="filterStatus">When set, the client is only returned if it has this status.</param>
    public async Task<ClientModel?> FetchClientAsync(string AcgId, ClientStatusModel? filterStatus = null)
    {
        // A null, empty or whitespace id returns null without calling the service.
        if (string.IsNullOrWhiteSpace(AcgId))
        {
            return null;
        }

        var serviceClient = await _clientService.GetClientAsync(AcgId);

        if (serviceClient is not null)
        {
            var fetchedClientModel = serviceClient.ToClientModel();

            // A null filter accepts any status. For example, if filterStatus is Active and the
            // server copy has a different status, a warning is logged and null is returned even
            // though the client exists.
            if (filterStatus != null && fetchedClientModel.ClientStatus != filterStatus)
            {
                Logger.Warn(() => $"FetchClientAsync for AC ID {AcgId} found {fetchedClientModel.FullName}, but was incorrect status of {fetchedClientModel.ClientStatus}. Returning null");
                return null;
            }

            Logger.Debug(() => $"FetchClientAsync for AC ID {AcgId} found {fetchedClientModel.FullName}");

            return fetchedClientModel;
        }
        else
        {
            // A null service result is logged as an error and falls through to the final null
            // return.
            Logger.Error(() => $"FetchClientAsync for AC ID {AcgId} returned null");
        }

        return null;
    }

    /// <summary>
    ///     Inserts or Updates a ClientModel
    /// </summary>
    /// <param name="client"></param>
    /// <param name="uploadToServer"></param>
    /// <returns>Returns a bool for save to data repository and a bool for if save to server was successful.</returns>
    public async Task<(bool localSuccess, bool serverSuccess)> UpsertAsync(ClientModel client, bool uploadToServer = true)
    {
        // The first relationship with code "Client::Person" receives deep copies of this client's
        // addresses, made with BusinessSerializerContext, so the two clients never share
        // AddressModel instances. Editing one client's address then cannot change the other's.
        // Nothing is copied when that relationship has no related client or this client has no
        // addresses.
        var businessRelationshipWithClientType =
                client.Relationships?.FirstOrDefault(a => a.RelationshipTypeCode == "Client::Person");
        if (businessRelationshipWithClientType?.RelatedClient is not null && client.Addresses?.Count > 0)
        {
            businessRelationshipWithClientType.RelatedClient.Addresses = new ObservableCollection<AddressModel>(
                client.Addresses.Select(a => Toolbox.Mobile.Core.Common.Utilities.DeepCopy<AddressModel>(
                    BusinessSerializerContext.Default, a)));
        }

        // The service model is built before the address filter below, so the filtering affects
        // only what is sent, not client.Addresses.
        var clientServiceModel = client.ToAgedCareClientServiceModel();

        // Filter out local addresses, only send server-assigned addresses
        if (clientServiceModel.StructuredAddresses != null)
        {
            // A new list is filtered, so the collection the mapper produced is not modified in
            // place.
            var filteredAddresses = clientServiceModel.StructuredAddresses.ToList();
            // The loop walks a second copy, because removing items from the list being enumerated
            // would throw.
            foreach (var address in filteredAddresses.ToList())
            {
                // Only addresses whose ID passes IsRemoteId are sent. Locally created addresses
                // are removed from the outgoing model.
                if (!address.ID.IsRemoteId())
                {
                    filteredAddresses.Remove(address);
                }
            }

            // If filtering leaves nothing, the property is set to null rather than an empty list.
            // For example, two local addresses and no remote ones give null.
            clientServiceModel.StructuredAddresses = filteredAddresses.Any() ? filteredAddresses : null;
        }

        var updatedClientOnServer = false;
        // The server is contacted only when uploading is requested and the client is not a saved
        // client. Saved clients, and calls with uploadToServer false, go straight to the local
        // write below with serverSuccess false.
        if (uploadToServer && !client.IsSavedClient)
        {
            updatedClientOnServer = await _clientService.UpdateClientDetailsAsync(clientServiceModel);

            if (updatedClientOnServer)
            {
                // Clear dirty state only if no other relationships are dirty
                if (client.Relationships is not null && !client.Relationships.Any(x => x.IsDirty && x.RelatedClient != client))
                {
                    client.ClearDirty();
                }
            }
            else
            {
                // A failed update is followed by one recovery attempt. The current server copy is
                // fetched by client id, and a failure in that fetch is logged and treated as no
                // copy, which leaves the server result false.
                AgedCareClientServiceModel? agedCareClient = null;
                try
                {
                    agedCareClient = await _clientService.GetClientByClientIdAsync(client.Id);
                }
                catch (Exception e)
                {
                    Logger.Exception(e);
                }

                if (agedCareClient is not null)
                {
                    // The server row version goes onto both the local client, so the later local
                    // save keeps it, and the outgoing model, so the second update is sent with the
                    // current version.
                    client.RowVersion = agedCareClient.RowVersion;
                    clientServiceModel.RowVersion = agedCareClient.RowVersion;

                    // Only take the server's notification ID when the local one is not yet server-assigned.
                    if (clientServiceModel.Notification?.Id is { } localNotificationId
                        && !localNotificationId.IsRemoteId()
                        && agedCareClient.Notification?.Id is { } serverNotificationId
                        && serverNotificationId.IsRemoteId())
                    {
                        clientServiceModel.Notification.Id = agedCareClient.Notification.Id;
                    }

                    // This second update is the last attempt. If it also fails, serverSuccess is
                    // false and only the local write below happens.
                    updatedClientOnServer = await _clientService.UpdateClientDetailsAsync(clientServiceModel);
                    if (updatedClientOnServer && client.Relationships is not null && !client.Relationships.Any(x => x.IsDirty && x.RelatedClient != client))
                    {
                        client.ClearDirty();
                    }
                }
            }

            if (updatedClientOnServer)
            {
                // Notes are marked uploaded after either the first or the second update succeeds.
                // ToList is needed because ForEach exists on List, not on the notes collection.
                client.ClientNotes?.ToList().ForEach(note => note.Uploaded = true);
            }
        }

        // The local write runs whether the server step succeeded, failed or was skipped. For
        // example, two failed server updates and a successful local write return (true, false).
        var clientDataModel = client.ToClientDataModel(new PreserveReferenceHandler());

        var upsertResult = await _dataRepository.UpsertAsync(clientDataModel);

        return (upsertResult, updatedClientOnServer);
    }

    /// <summary>
    /// Updates the Aged Care Server Client Contact Details
    /// </summary>
    /// <param name="client"></param>
    /// <returns>bool</returns>
    public async Task<bool> UpdateContactDetailsAsync(ClientModel client)
    {
        // Only the id, names, row version and two phone fields are sent. client.ContactDetails
        // must be non-null, since it is dereferenced directly here.
        var agedCareClient = new AgedCareClientServiceModel
        {
            ClientId = client.Id,
            FirstName = client.FirstName,
            LastName = client.LastName,
            RowVersion = client.RowVersion,
            ContactDetails = new ContactDetailsServiceModel
            {
                MobilePhoneNumber = client.ContactDetails.MobilePhoneNumber,
                PreferredPhone = client.ContactDetails.PreferredPhone
            }
        };

        // Retry loop for version conflicts
        int retryCount = 0;
        // With maxRetries 1 and the <= test, the loop makes at most two update attempts:
        // retryCount 0 and retryCount 1.
        const int maxRetries = 1;

        while (retryCount <= maxRetries)
        {
            // The row version is refreshed from the server only before the second attempt. If the
            // server returns no client, the second attempt is sent with the same row version.
            // Exceptions from these service calls are not caught here.
            if (retryCount > 0)
            {
                var serverClient = await _clientService.GetClientByClientIdAsync(client.Id);
                if (serverClient is not null)
                {
                    client.RowVersion = serverClient.RowVersion;
                    agedCareClient.RowVersion = serverClient.RowVersion;
                }
            }

            var result = await _clientService.UpdateClientDetailsAsync(agedCareClient);
            if (result)
            {
                return true;
            }

            retryCount++;
        }

        // Reached only after both attempts have returned false.
        Logger.Error(() => $"{nameof(ClientRepository)}.{nameof(UpdateContactDetailsAsync)} exceeded maximum retries and failed to update");
        return false;
    }

    /// <summary>
    /// Updates the wallet status of the client on the server
    /// </summary>
    /// <param name="client">The client whose wallet status to update.</param>
    /// <returns>bool</returns>
    public async Task<bool> UpdateWalletCheckAsync(ClientModel client)
    {
        var walletCheck = new ClientWalletCheckServiceModel
        {
            ClientId = client.Id
        };

        // A null status gives a null Status string.
        walletCheck.Status = client.WalletCheckStatus?.ToDescriptionString();

        // client.WalletChecks must be non-null. When it is empty, WalletChecks is left at its
        // default on the service model.
        if (client.WalletChecks.Any())
        {
            walletCheck.WalletChecks = client.WalletChecks.Select(x => x.ToWalletCheckServiceModel()).ToList();
            // Trim surrounding whitespace from the document sub type.
            walletCheck.WalletChecks.ForEach(static check => check.DocumentSubType = check.DocumentSubType?.Trim());
        }

        var serviceResult = await _clientService.SubmitWalletCheckAsync(walletCheck);
        // On a successful submission the client is flagged as uploaded and saved locally. The
        // method then returns the local save result, so a server success followed by a failed
        // local save returns false.
        if (serviceResult?.IsSuccess == true)
        {
            client.WalletCheckUploaded = true;
            return await _dataRepository.UpsertAsync(client.ToClientDataModel(new PreserveReferenceHandler()));
        }

        // Reached only when the submission did not succeed, so this yields false whether IsSuccess
        // was false or the whole result was null.
        return serviceResult?.IsSuccess ?? false;
    }

    public async Task<ClientModel?> GetClientDetailsFromWebServiceAsync(string acgId, bool onlyClient = false)
    {
        // The lookup uses the Aged Care ID; a null service result returns null before any
        // post-processing.
        var client = (await _clientService.GetClientAsync(acgId))?.ToClientModel();
        if (client is null)
        {
            return null;
        }
        // Relationships whose outlet has a null or empty name lose the outlet, so blank outlets
        // are not shown or saved.
        client.Relationships?.ToList().ForEach(relationship =>
        {
            // Due to the backend behavior where the relationship object may be null or outlet object may be null, explicitly set it to null to avoid adding blank outlets
            if (string.IsNullOrEmpty(relationship.RelatedOutlet?.Name))
            {
                relationship.RelatedOutlet = null;
            }
        });
        // With onlyClient true, the notes are not flagged as downloaded and attachments are not
        // fetched. DownloadAndMergeClientAsync passes its onlyRelationships flag here.
        if (!onlyClient)
        {
            client.ClientNotes?.ToList().ForEach(clientNote =>
            {
                clientNote.Downloaded = true;
            });
            // Attachments are fetched by the mapped client's Id, not by the Aged Care ID used for
            // the lookup.
            var attachments = await GetClientAttachmentsFromWebServiceAsync(client.Id);
            if (attachments != null)
            {
                client.Attachments = new ObservableCollection<AttachmentModel>(attachments);
            }
        }
        // The download time is stamped in both modes, including onlyClient.
        client.LastDownloadedOn = DatetimeHelper.GetCurrentDateTimeOffsetDateAndTime;
        return client;
    }

    /// <summary>
    /// Gets the client's details from the web service
    /// </summary>
    /// <param name="clientId"></param>
    public async Task<ClientModel?> GetClientDetailsByClientIdFromWebServiceAsync(string clientId)
    {
        try
        {
            // Unlike GetClientDetailsFromWebServiceAsync, this looks up by client id, assigns
            // relationship categories from the lists of values, and always fetches attachments.
            // Any exception along the way returns null rather than a partly built client.
            var agedCareClient = await _clientService.GetClientByClientIdAsync(clientId);
            var client = agedCareClient?.ToClientModel();

            if (client is not null)
            {
                client.ClientNotes?.ToList()?.ForEach(clientNote =>
                {
                    clientNote.Downloaded = true;
                });
                // Lists of values are loaded only when there is at least one relationship to
                // categorise.
                if (client.Relationships?.Count > 0)
                {
                    LovsModel lovs = await _lovsManager.GetAsync();
                    foreach (var relationship in client.Relationships)
                    {
                        relationship.SetCategory(lovs);
                    }
                }

                // GetClientAttachmentsFromWebServiceAsync returns a list in its shown paths, so
                // the collection is built from that list. An exception there ends in the catch
                // below.
                client.Attachments = new ObservableCollection<AttachmentModel>(
                    await GetClientAttachmentsFromWebServiceAsync(client.Id));
                client.LastDownloadedOn = DatetimeHelper.GetCurrentDateTime;
            }

            return client;
        }
        catch (Exception e)
        {
            // The id and the exception are logged, and null is returned, so callers cannot tell a
            // failure from a client that does not exist.
            Logger.Error($"{nameof(GetClientDetailsByClientIdFromWebServiceAsync)} failed for Id:{clientId}");
            Logger.Exception(e);
            return null;
        }
    }

    /// <summary>
    /// Validates the verification code for the client
    /// </summary>
    /// <param name="clientId"></param>
    /// <param name="code"></param>
    public async Task<ValidateVerificationCodeModel?> ValidateVerificationCodeAsync(string clientId, string code)
    {
        try
        {
            ValidateVerificationCodeModel? returnModel = null;
            // A null service result and a thrown exception both give null; the exception is logged
            // with the client id.
            ValidateVerificationCodeServiceModel? serviceModel = await _clientService.ValidateVerificationCodeAsync(clientId, code);

            if (serviceModel is not null)
            {
                returnModel = serviceModel.ToValidateVerificationCodeModel();
            }

            return returnModel;
        }
        catch (Exception e)
        {
            Logger.Error($"{nameof(ValidateVerificationCodeAsync)} failed for Id:{clientId}");
            Logger.Exception(e);
            return null;
        }
    }

    /// <summary>
    /// Generates a verification code for the client
    /// </summary>
    /// <param name="clientId"></param>
    public async Task<GenerateVerificationCodeModel?> GenerateVerificationCodeAsync(string clientId)
    {
        try
        {
            GenerateVerificationCodeModel? returnModel = null;
            // Same pattern as validation: a null service result or a logged exception both return
            // null.
            GenerateVerificationCodeServiceModel? serviceModel = await _clientService.GenerateVerificationCodeAsync(clientId);

            if (serviceModel is not null)
            {
                returnModel = serviceModel.ToGenerateVerificationCodeModel();
            }

            return returnModel;
        }
        catch (Exception e)
        {
            Logger.Error($"{nameof(GenerateVerificationCodeAsync)} failed for Id:{clientId}");
            Logger.Exception(e);
            return null;
        }
    }

    /// <summary>
    /// Search Clients from Web Service
    /// </summary>
    /// <param name="queryModel"></param>
    public async Task<List<ClientModel>?> SearchClientsFromWebServiceAsync(SearchQueryModel queryModel)
    {
        // Parameters are joined in enumeration order with their keys and values as given. For
        // example, a=1 and b=2 build "?a=1&b=2&", which is trimmed below to "?a=1&b=2".
        var query = Toolbox.Mobile.Business.Helpers.Utilities.GetQueryParameters(queryModel);
        string queryString = "?";
        foreach (var queryParam in query)
        {
            queryString += queryParam.Key + "=" + queryParam.Value + "&";
        }

        // With no parameters the string is just "?", of length 1, so no search is sent and null is
        // returned.
        if (queryString.Length > 1)
        {
            queryString = queryString.Substring(0, queryString.Length - 1); //remove the last "&"

            try
            {
                var serviceModels = await _clientService.SearchClientsAsync(queryString);
                if (serviceModels is null)
                {
                    return null;
                }
                return serviceModels.Select(static x => x.ToClientModel()).ToList();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the method falls through to return
                // null.
                Logger.Error(() => $"SearchClientsFromWebService failed ex: {ex.Message}");
            }

            return null;
        }
        else
        {
            return null;
        }
    }

    public async Task<ClientModel?> GetClientSearchDetailsFromWebServiceAsync(string id)
    {
        try
        {
            // A null service result or any exception gives null; exceptions are logged by message
            // only.
            var serviceModel = await _clientService.SearchClientDetailAsync(id);

            if (serviceModel is null)
            {
                return null;
            }

            return serviceModel.ToClientModel();
        }
        catch (Exception ex)
        {
            Logger.Error(() => $"GetClientSearchDetailsFromWebService failed ex: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Finds potential duplicate client records based on name and birth date.
    /// </summary>
    /// <param name="firstName">Client first name from government ID</param>
    /// <param name="lastName">Client last name from government ID</param>
    /// <param name="birthDate">Client birth date from government ID</param>
    /// <returns>List of potential duplicate client records</returns>
    public async Task<List<ClientModel>?> FindDuplicatesAsync(string firstName, string lastName, DateTimeOffset? birthDate = null)
    {
        try
        {
            // birthDate is passed through as given, null included. A null service result stays
            // null, and exceptions are logged and give null.
            var serviceModels = await _clientService.FindDuplicatesAsync(firstName, lastName, birthDate);
            return serviceModels?.Select(static x => x.ToClientModel()).ToList();
        }
        catch (Exception ex)
        {
            Logger.Error(() => $"{nameof(ClientRepository)}.FindDuplicates failed ex: {ex.Message}");
        }

        return null;
    }

    public async Task<RegisterClientResultModel?> RegisterClientAsync(ClientModel client)
    {
        try
        {
            RegisterClientResultServiceModel? registerClientResult = null;
            var agedCareClient = client.ToAgedCareClientServiceModel();

            // Up to three register calls are made. A call ends the loop early only when it returns
            // a result whose IsRetryRequired is false. A null result, or one still asking for a
            // retry, uses up an attempt.
            int retryCount = 0;
            const int maxRetries = 3;

            while (retryCount < maxRetries)
            {
                registerClientResult = await _clientService.RegisterClientAsync(agedCareClient);

                if (registerClientResult?.IsRetryRequired == false)
                {
                    return registerClientResult.ToRegisterClientResultModel();
                }

                retryCount++;
            }

            Logger.Error(() => $"{nameof(ClientRepository)}.RegisterClientWithRetry exceeded maximum retries or received null result.");
            // After three attempts the last result is mapped and returned as it stands, together
            // with the logged error.
            return registerClientResult.ToRegisterClientResultModel();

        }
        catch (Exception ex)
        {
            // Exceptions from mapping or from the service are logged by message and give null.
            Logger.Error(() => $"{nameof(ClientRepository)}.RegisterClientWithRetry failed: {ex.Message}");
            return null;
        }
    }


    /// <summary>
    /// Retrieves various types of client attachments from the web service asynchronously.
    /// </summary>
    /// <param name="clientId">The client for whom attachments are being retrieved.</param>
    /// <returns>A Task representing the asynchronous operation, containing a list of client attachments.</returns>
    public async Task<List<AttachmentModel>?> GetClientAttachmentsFromWebServiceAsync(string clientId)
    {
        // Fetch contact and episode-based attachments from the web service
        var contactAttachmentsList = await _attachmentService.GetClientAttachmentsForContactAsync(clientId);
        // Contact and episode attachments are fetched one after the other. Exceptions from either
        // call, or from the lists of values, are not caught here and reach the caller.
        var episodeAttachmentsList = await _attachmentService.GetClientAttachmentsForEpisodeAsync(clientId);

        var lovs = await _lovsManager.GetAsync();
        // Without lists of values the type list is empty, so every downloaded attachment has its
        // type set to "Other".
        var attachmentTypes = lovs?.AttachmentTypes ?? new List<AttachmentTypeAccessModel>();

        // Process attachments for both contact and episode, marking them as portal-based
        var attachmentList = new List<AttachmentModel>();

        if (contactAttachmentsList != null)
        {
            foreach (var attachment in contactAttachmentsList)
            {
                // Types are compared with all spaces removed and case ignored. For example, a code
                // "Type A" matches an attachment type "typea".
                var isValidAttachment = attachmentTypes.Any(
                    x => x.Code.Replace(" ", string.Empty).Equals(attachment.AttachmentType.Replace(" ", string.Empty), StringComparison.InvariantCultureIgnoreCase));
                var attachmentModel = attachment.ToAttachmentModel();
                attachmentModel.FileType = ExtractFileType(attachment);
                // Each file path is a new GUID plus the extension, so local file names are unique
                // and do not depend on the server's file name.
                attachmentModel.FilePath = Guid.NewGuid() + "." + ExtractFileType(attachment);
                // A type with no match in the lists of values is replaced by "Other"; a matched
                // type keeps the attachment's own spelling.
                attachmentModel.AttachmentType = isValidAttachment ? attachment.AttachmentType : "Other";
                attachmentModel.IsFromPortal = true; // Flag to distinguish from offline attachments
                // This flag is set on every downloaded attachment, separately from the type match
                // above.
                attachmentModel.IsValidAttachment = true;
                attachmentList.Add(attachmentModel);
            }
        }

        // Episode attachments are processed the same way and appended after the contact ones;
        // nothing here removes duplicates between the two lists.
        if (episodeAttachmentsList != null)
        {
            foreach (var attachment in episodeAttachmentsList)
            {
                var isValidAttachment = attachmentTypes.Any(
                    x => x.Code.Replace(" ", string.Empty).Equals(attachment.AttachmentType.Replace(" ", string.Empty), StringComparison.InvariantCultureIgnoreCase));
                var attachmentModel = attachment.ToAttachmentModel();
                attachmentModel.FileType = ExtractFileType(attachment);
                attachmentModel.FilePath = Guid.NewGuid() + "." + ExtractFileType(attachment);
                attachmentModel.AttachmentType = isValidAttachment ? attachment.AttachmentType : "Other";
                attachmentModel.IsFromPortal = true; // Flag to distinguish from offline attachments
                attachmentModel.IsValidAttachment = true;
                attachmentList.Add(attachmentModel);
            }
        }

        // The result is never null in this method; with no attachments from either source it is an
        // empty list.
        return attachmentList;
    }

    /// <summary>
    /// Extracts the file type from an attachment.
    /// </summary>
    /// <param name="attachment">The attachment from which to extract the file type.</param>
    /// <returns>A string representing the file type.</returns>
    /// <remarks>
    /// This method tries to extract the file type directly from the <see cref="AttachmentServiceModel.FileType"/> property.
    /// If that is not available, it parses the file extension from the <see cref="AttachmentServiceModel.FileName"/> property.
    /// </remarks>
    private static string ExtractFileType(AttachmentServiceModel attachment)
    {
        // A non-null FileType is returned as is, even when empty. Otherwise the text after the
        // last '.' in FileName is used: "scan.v2.pdf" gives "pdf". With no dot, LastIndexOf
        // returns -1, the start becomes 0, and the whole name is returned, so "README" gives
        // "README". FileName must be non-null on that path.
        return attachment.FileType ?? attachment.FileName.Substring(attachment.FileName.LastIndexOf(".", StringComparison.Ordinal) + 1, attachment.FileName.Length - (attachment.FileName.LastIndexOf(".", StringComparison.Ordinal) + 1));
    }



    /// <summary>
    /// Downloads the client asynchronous.
    /// </summary>
    /// <param name="offlineClient">The client.</param>
    /// <param name="onlyRelationships">When true, only the relationships are merged.</param>
    public async Task<bool> DownloadAndMergeClientAsync(ClientModel offlineClient, bool onlyRelationships = false)
    {
        // Any exception during the fetch is logged and handled like a missing online client.
        ClientModel? onlineClient;
        try
        {
            // Fetch the updated client model from online
            onlineClient = await GetClientDetailsFromWebServiceAsync(offlineClient.AgedCareID, onlyRelationships);
        }
        catch (Exception ex)
        {
            Logger.Exception(ex);
            onlineClient = null;
        }

        // Without an online copy nothing is merged or saved, and the method returns false.
        if (onlineClient is null)
        {
            return false;
        }

        // The demographic fields below take the online value when the local one is empty or the
        // client is not saved. For example, a saved client whose FirstName is "Ann" keeps it even
        // when the server sends "Anne", while an unsaved client takes "Anne".
        if (!onlyRelationships)
        {
            // Preserve important demographics when merging newly downloaded details from the server
            // that may be overwritten elsewhere
            if (string.IsNullOrEmpty(offlineClient.Title) || !offlineClient.IsSavedClient) {
                offlineClient.Title = onlineClient.Title;
            }
            if (string.IsNullOrEmpty(offlineClient.FirstName) || !offlineClient.IsSavedClient) {
                offlineClient.FirstName = onlineClient.FirstName;
            }
            if (string.IsNullOrEmpty(offlineClient.MiddleName) || !offlineClient.IsSavedClient) {
                offlineClient.MiddleName = onlineClient.MiddleName;
            }
            if (string.IsNullOrEmpty(offlineClient.LastName) || !offlineClient.IsSavedClient) {
                offlineClient.LastName = onlineClient.LastName;
            }
            if (!offlineClient.BirthDate.HasValue || !offlineClient.IsSavedClient) {
                offlineClient.BirthDate = onlineClient.BirthDate;
            }
            if (!offlineClient.BirthDateEstimatedFlag.HasValue || !offlineClient.IsSavedClient) {
                offlineClient.BirthDateEstimatedFlag = onlineClient.BirthDateEstimatedFlag;
            }
            if (string.IsNullOrEmpty(offlineClient.Gender) || !offlineClient.IsSavedClient) {
                offlineClient.Gender = onlineClient.Gender;
            }
            if (string.IsNullOrEmpty(offlineClient.BirthCountry) || !offlineClient.IsSavedClient) {
                offlineClient.BirthCountry = onlineClient.BirthCountry;
            }
            if (string.IsNullOrEmpty(offlineClient.Ethnicity) || !offlineClient.IsSavedClient) {
                offlineClient.Ethnicity = onlineClient.Ethnicity;
            }
            if (string.IsNullOrEmpty(offlineClient.IndigenousOrigin) || !offlineClient.IsSavedClient) {
                offlineClient.IndigenousOrigin = onlineClient.IndigenousOrigin;
            }
            if (string.IsNullOrEmpty(offlineClient.PreferredLanguage) || !offlineClient.IsSavedClient) {
                offlineClient.PreferredLanguage = onlineClient.PreferredLanguage;
            }
            if (string.IsNullOrEmpty(offlineClient.MaritalStatus) || !offlineClient.IsSavedClient) {
                offlineClient.MaritalStatus = onlineClient.MaritalStatus;
            }
            if (string.IsNullOrEmpty(offlineClient.LivesWith) || !offlineClient.IsSavedClient) {
                offlineClient.LivesWith = onlineClient.LivesWith;
            }
            if (string.IsNullOrEmpty(offlineClient.AccommodationType) || !offlineClient.IsSavedClient) {
                offlineClient.AccommodationType = onlineClient.AccommodationType;
            }
            // The wallet check status is also replaced when it is Unknown, so a saved client with
            // Unknown takes the server's status.
            if (!offlineClient.WalletCheckStatus.HasValue
                || offlineClient.WalletCheckStatus == WalletCheckStatusModel.Unknown
                || !offlineClient.IsSavedClient)
            {
                offlineClient.WalletCheckStatus = onlineClient.WalletCheckStatus;
            }

            // These fields always take the server value, even for saved clients. Id is overwritten
            // before the notes download below, which uses it.
            offlineClient.Id = onlineClient.Id;
            offlineClient.HealthInsurance = onlineClient.HealthInsurance;
            offlineClient.IdentityMatchStatus = onlineClient.IdentityMatchStatus;
            offlineClient.RowVersion = onlineClient.RowVersion;
            offlineClient.PreferredCallBackDay = onlineClient.PreferredCallBackDay;
            offlineClient.PreferredCallBackTime = onlineClient.PreferredCallBackTime;
            offlineClient.NoFixedAddressProvided = onlineClient.NoFixedAddressProvided;
            offlineClient.CommunicationNeeds = onlineClient.CommunicationNeeds;

            // Preserve the locally entered DVA number for saved clients
            string? preservedDvaNumber = null;
            // Only a non-empty DVA number of a saved client is kept. It is written back onto the
            // server's GovernmentIDs object after that object replaces the local one (onto a new
            // one when the server sends none).
            if (offlineClient.IsSavedClient && !string.IsNullOrEmpty(offlineClient.GovernmentIDs?.DvaNumber))
            {
                preservedDvaNumber = offlineClient.GovernmentIDs?.DvaNumber;
            }

            offlineClient.GovernmentIDs = onlineClient.GovernmentIDs;
            if (!string.IsNullOrEmpty(preservedDvaNumber))
            {
                offlineClient.GovernmentIDs ??= new();
                offlineClient.GovernmentIDs.DvaNumber = preservedDvaNumber;
            }

            // Contact details are replaced as a whole object, even for saved clients.
            offlineClient.ContactDetails = onlineClient.ContactDetails;

            // Use the server's DisplayAddressText, otherwise build it from the home address.
            var displayAddressText = onlineClient.DisplayAddressText;
            // When the server sends no display text, it is built from the home address. For
            // example, Suburb "X", State "Y" and Postcode "1234" give "X Y 1234". With neither,
            // the display text becomes the server's empty or null value.
            if (string.IsNullOrEmpty(displayAddressText))
            {
                var homeAddress = onlineClient?.HomeAddress;
                if (homeAddress != null)
                {
                    displayAddressText = $"{homeAddress.Suburb} {homeAddress.State} {homeAddress.Postcode}";
                }
            }

            offlineClient.DisplayAddressText = displayAddressText;

            // Consents are replaced only when the server sends some; otherwise the local consents
            // stay as they are.
            if (onlineClient.Consents != null)
            {
                // Preserve offline SMS and Email consent for saved clients (ignore the online)
                bool? preservedSmsEmail = null;
                DateTimeOffset? preservedSmsEmailDate = null;
                if (offlineClient.IsSavedClient && offlineClient.Consents?.SMSAndEmail.HasValue == true)
                {
                    preservedSmsEmail = offlineClient.Consents.SMSAndEmail.Value;
                    // When the local SMS and email flag has a value, its date must have one too,
                    // because .Value throws otherwise. The same holds for the service consent date
                    // below.
                    preservedSmsEmailDate = offlineClient.Consents.SMSAndEmailDate!.Value;
                }

                // Preserve offline Service Consent for saved clients (ignore the online)
                bool? preservedCanCreate = null;
                DateTimeOffset? preservedCanCreateDate = null;
                if (offlineClient.IsSavedClient && offlineClient.Consents?.CanCreate.HasValue == true)
                {
                    preservedCanCreate = offlineClient.Consents.CanCreate.Value;
                    preservedCanCreateDate = offlineClient.Consents.CanCreateDate!.Value;
                }

                // Get the consents from online (replaces everything first)
                offlineClient.Consents = onlineClient.Consents;

                // Restore the offline versions if they were preserved
                if (preservedSmsEmail.HasValue)
                {
                    // The preserved local flag and its date overwrite the values that were just
                    // copied from the server object.
                    offlineClient.Consents.SMSAndEmail = preservedSmsEmail;
                    offlineClient.Consents.SMSAndEmailDate = preservedSmsEmailDate;
                }

                if (preservedCanCreate.HasValue)
                {
                    offlineClient.Consents.CanCreate = preservedCanCreate;
                    offlineClient.Consents.CanCreateDate = preservedCanCreateDate;
                }
            }
        }

        // Sync Relationships: take the server list and keep the local relationships that are
        // local-saved or have contact/address changes.
        if (onlineClient.Relationships != null)
        {
            // Relationships flagged as locally saved are carried over as local copies, whatever
            // their other flags.
            var localDirtyRelationships = offlineClient.Relationships?.Where(x => x.IsLocalSaved).ToList() ?? new List<RelationshipModel>();
            // Relationships that are not locally saved but have contact or address changes are
            // also kept locally, and their ids are used to drop the matching server versions.
            var remoteWithChangesRelationships = offlineClient.Relationships?
                .Where(x => x.HasContactOrAddressChanged && !x.IsLocalSaved)
                .ToList() ?? new List<RelationshipModel>();

            var dirtyRelationshipIds = remoteWithChangesRelationships.Select(x => x.Id).ToHashSet();

            var updatedRelationships = onlineClient.Relationships.ToList();

            // Remove server versions of relationships that have local contact or address changes.
            updatedRelationships.RemoveAll(x => dirtyRelationshipIds.Contains(x.Id));

            // Merge the notification flags of a locally saved active client relationship into the server's ones
            if (localDirtyRelationships.Count > 0)
            {
                // Only the first locally saved active relationship of type "Client" is used. Its
                // email and SMS flags are ORed into every active "Client" relationship from the
                // server, so a local true and a server false give true.
                var preservedGuardian = localDirtyRelationships.FirstOrDefault(x => x.Type == "Client" && x.Status == "Active");
                if (preservedGuardian is not null)
                {
                    var updatedGuardians = updatedRelationships.Where(x => x.Type == "Client" && x.Status == "Active").ToList();
                    foreach (var updatedGuardian in updatedGuardians)
                    {
                        updatedGuardian.EmailNotificationFlag = updatedGuardian.EmailNotificationFlag | preservedGuardian.EmailNotificationFlag;
                        updatedGuardian.SMSNotificationFlag = updatedGuardian.SMSNotificationFlag | preservedGuardian.SMSNotificationFlag;
                    }

                    // The local copy is dropped only when at least one server relationship
                    // received its flags. With no server counterpart it is kept and appended
                    // below.
                    if (updatedGuardians.Count > 0)
                    {
                        localDirtyRelationships.Remove(preservedGuardian);
                    }
                }
            }

            // The final order is the server relationships, then the locally saved ones, then the
            // locally changed remote ones.
            updatedRelationships.AddRange(localDirtyRelationships);
            updatedRelationships.AddRange(remoteWithChangesRelationships);

            offlineClient.Relationships ??= new();
            // The existing collection is refilled, or a new one is created when it is null. When
            // the server sends null relationships, this whole block is skipped and the local list
            // stays untouched. This merge also runs when onlyRelationships is true.
            offlineClient.Relationships.ReplaceRange(updatedRelationships);
        }


        // Addresses, notes and attachments are merged only in a full merge.
        if (!onlyRelationships)
        {
            if (onlineClient.Addresses != null)
            {
                // Only addresses with no end date, or an end date after today's date, are kept, so
                // an address ending today is dropped. The copies carry only the listed fields, so
                // EndDate is not set on them.
                offlineClient.Addresses = new ObservableCollection<AddressModel>(onlineClient.Addresses
                    .Where(a => !a.EndDate.HasValue || a.EndDate.GetValueOrDefault().Date > DatetimeHelper.GetCurrentDate)
                    .Select(a => new AddressModel
                    {
                        Comments = a.Comments,
                        Country = a.Country,
                        Postcode = a.Postcode,
                        Purpose = a.Purpose,
                        StartDate = a.StartDate,
                        State = a.State,
                        Suburb = a.Suburb,
                        StreetAddress = a.StreetAddress,
                        Id = a.Id
                    }).ToList());
            }

            // The notes are fetched with the Id that was just taken from the server copy.
            var onlineNotes = await _notesRepository.GetClientNotesFromWebService(offlineClient.Id);
            // When the server returns no notes, the local notes are left unchanged.
            if (onlineNotes is not null && onlineNotes.Any())
            {
                // Set the notes property with the downloaded ones while preserving existing unuploaded ClientNotes
                var unuploaded = offlineClient.ClientNotes?.Where(x => !x.Uploaded).ToList() ?? new List<ClientNoteModel>();
                offlineClient.ClientNotes = new ObservableRangeCollection<ClientNoteModel>();
                offlineClient.ClientNotes.ReplaceRange(onlineNotes);
                offlineClient.ClientNotes.AddRange(unuploaded, NotifyCollectionChangedAction.Add);
            }

            // Local attachments with no Id, or not from the portal, are appended to the online
            // collection so that they are not lost when the collection is replaced.
            var dummyAttachments = offlineClient.Attachments?.Where(a => a.Id == null || !a.IsFromPortal).ToList();
            var onlineAttachments = onlineClient.Attachments;
            if (dummyAttachments != null && onlineAttachments != null)
            {
                foreach (var dummyAttachment in dummyAttachments)
                {
                    onlineAttachments.Add(dummyAttachment);
                }
            }

            // The client takes the online collection. If the online client had none, this assigns
            // null and the local-only attachments are not carried over.
            offlineClient.Attachments = onlineAttachments;
        }

        // The merged client is marked dirty and saved locally only, with uploadToServer false. The
        // save result is ignored, so true is returned whenever an online copy was found.
        offlineClient.IsDirty = true;
        offlineClient.LastDownloadedOn = DatetimeHelper.GetCurrentDateTimeOffsetDateAndTime;
        await UpsertAsync(offlineClient, false);
        return true;
    }

    /// <summary>
    /// Sets the MHR consent for the client.
    /// </summary>
    /// <param name="client">The client for which to set the MHR consent.</param>
    /// <param name="entityId">The Entity ID of the client.</param>
    /// <param name="consentSetting">The setting of the consent.</param>
    /// <param name="decision">The decision to set the consent to.</param>
    /// <param name="decisionProviderFirstName">provider first name entered by user</param>
    /// <param name="decisionProviderLastName">provider last name entered by user</param>
    /// <param name="comments">The comments for the consent.</param>
    /// <param name="consentObtainedFrom">Options</param>
    /// <param name="consentDenialReason">If the user selects a No decision, then options should show here</param>
    /// <param name="isMHRIntegrationEnabled">If false, it will do nothing without problematic errors</param>
    /// <returns>
    /// True if sucessful
    /// False if setting value is invalid, or feature flag is false
    /// Throws exception if error, must be handled by consumer
    /// </returns>
    public async Task<bool> SetMHRConsentAsync(ClientModel client, string entityId, ConsentSettingTypeModel consentSetting, bool decision, string decisionProviderFirstName, string decisionProviderLastName, string comments, ConsentObtainedFromTypeModel consentObtainedFrom, ConsentDenialReasonTypeModel? consentDenialReason, bool? isMHRIntegrationEnabled)
    {
        // A null or false feature flag returns false before anything is built or saved.
        if (isMHRIntegrationEnabled != true)
        {
            Logger.Warn("MHR integration is not enabled");

            return false;
        }

        // A null client returns false without an exception.
        if (client is null)
        {
            Logger.Warn("client is null.");
            return false;
        }

        try
        {
            // The consent is created with status New, and the boolean decision is mapped to Yes or
            // No.
            var mhrConsent = new MHRClientConsentModel()
            {
                IsLoading = false,
                EntityID = entityId,
                Category = ConsentCategoryTypeModel.MyHealthRecord,
                ConsentSetting = consentSetting,
                ConsentDenialReason = consentDenialReason,
                Decision = decision == true ? ConsentDecisionTypeModel.Yes : ConsentDecisionTypeModel.No,
                Status = ConsentStatusTypeModel.New,
                ConsentObtainedFrom = consentObtainedFrom,
                DecisionProviderFirstName = decisionProviderFirstName,
                DecisionProviderLastName = decisionProviderLastName,
                Comments = comments
            };

            // Missing consents are created; any earlier MHR consent on the client is replaced.
            client.Consents ??= new ();
            client.Consents.MHRClientConsent = mhrConsent;

            (bool success, _) = await UpsertAsync(client, uploadToServer: false).ConfigureAwait(false);

            // The consent is saved locally only, and the local save result is returned. The server
            // flag from UpsertAsync is discarded.
            return success;
        }
        catch (Exception ex)
        {
            // Unlike the other methods here, the error is logged and then rethrown, so the caller
            // must handle it.
            Logger.Log(LogLevel.Error, ex, "Failed to set MHR consent for client");
            throw;
        }
    }
}
