/*
 * Runs the client repository against a stub server, checking what stays on the device, what is
 * sent to the server and how server records are merged back. InitializeAsync signs in before every
 * test. The stub ClientStore is read directly to see what the server holds, such as row versions,
 * addresses, verification codes and attachments. RegisterAsync creates, registers and fetches a
 * client, so most tests start from a record the server knows at row version 1. Last names get a
 * unique suffix so searches and duplicate checks only match the test's own client.
 */
using System.Text.Json.Nodes;
using Stubs.Server;
using Toolbox.Mobile.Business.Extensions;
using Toolbox.Mobile.Business.Model;
using Toolbox.Mobile.Business.Model.EnumTypes;
using Toolbox.Mobile.Business.Repositories;

namespace Program.Tests;

public class ClientTests : IAsyncLifetime
{
    /// <summary>
    /// The repository comes from the app container and the store from the stub server's, so
    /// assertions can compare the device side with the server side.
    /// </summary>
    private readonly ClientRepository _clients = TestApp.Get<ClientRepository>();
    private readonly ClientStore _store = TestApp.ServerGet<ClientStore>();

    /// <summary>
    /// A failed sign-in fails the test before any of its steps run.
    /// </summary>
    public async Task InitializeAsync() => Assert.True((await TestNetwork.SignIn()).success);

    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Appends the first eight hex digits of a new Guid, so names from separate tests never match
    /// each other's searches.
    /// </summary>
    private static string Unique(string name) => name + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Registers a client made on the device and fetches it back from the server.
    /// </summary>
    private async Task<ClientModel> RegisterAsync(string firstName, string lastName, DateTimeOffset? birthDate = null, Action<ClientModel> setUp = null)
    {
        // The client gets a device-made Guid id, which registration is expected to replace with a
        // remote id.
        var client = new ClientModel { Id = Guid.NewGuid().ToString(), FirstName = firstName, LastName = lastName, BirthDate = birthDate };
        setUp?.Invoke(client);
        var result = await _clients.RegisterClientAsync(client);
        // A result that needs a retry or lacks a remote id fails the helper, so callers only get a
        // client the server accepted.
        Assert.False(result.IsRetryRequired);
        Assert.True(result.ClientId.IsRemoteId());
        // Fetched back by aged care id, so the returned object is the server's copy, not the one
        // that was registered.
        return await _clients.FetchClientAsync(result.AgedCareID);
    }

    [Fact]
    public async Task Clients_are_kept_on_the_device_read_back_and_deleted()
    {
        var client = new ClientModel { Id = Guid.NewGuid().ToString(), FirstName = "Ada", LastName = Unique("Local"), IsSavedClient = true };
        client.Addresses.Add(new AddressModel { Id = Guid.NewGuid().ToString(), Purpose = "Home", Suburb = "Springfield" });
        var carer = new ClientModel { Id = Guid.NewGuid().ToString(), FirstName = "Carer" };
        // R1 links to a separate carer, while R2 points back at the client itself and gives the
        // stored graph a cycle.
        client.Relationships.Add(new RelationshipModel { Id = "R1", RelationshipTypeCode = "Client::Person", RelatedClient = carer });
        client.Relationships.Add(new RelationshipModel { Id = "R2", RelatedClient = client });

        // A saved client is kept on the device only, even when an upload is asked for.
        Assert.Equal((true, false), await _clients.UpsertAsync(client));
        Assert.DoesNotContain(_store.Clients.Values, x => (string)x["LastName"] == client.LastName);
        // The upsert gives the carer its own copy of the client's address rather than sharing the
        // object.
        var carerAddress = Assert.Single(carer.Addresses);
        Assert.NotSame(client.Addresses[0], carerAddress);
        Assert.Equal("Springfield", carerAddress.Suburb);

        // Reading back restores the graph: the carer's copied address survives, and R2's related
        // client is the returned object itself.
        var read = await _clients.GetClientAsync(client.Id);
        Assert.Equal(client.LastName, read.LastName);
        Assert.Equal("Springfield", read.Relationships.Single(x => x.Id == "R1").RelatedClient.Addresses[0].Suburb);
        Assert.Same(read, read.Relationships.Single(x => x.Id == "R2").RelatedClient);
        // An id never stored reads back as null.
        Assert.Null(await _clients.GetClientAsync(Guid.NewGuid().ToString()));

        var second = new ClientModel { Id = Guid.NewGuid().ToString() };
        var third = new ClientModel { Id = Guid.NewGuid().ToString() };
        Assert.Equal((true, false), await _clients.UpsertAsync(second, uploadToServer: false));
        Assert.Equal((true, false), await _clients.UpsertAsync(third, uploadToServer: false));
        // Checks that the device list contains the three ids, since it may also hold clients from
        // other tests.
        Assert.Superset(new HashSet<string> { client.Id, second.Id, third.Id }, (await _clients.GetClientsAsync()).Select(x => x.Id).ToHashSet());

        // DeleteAsync accepts a client, a list of clients or an id, each returns true, and
        // afterwards none of the three remain.
        Assert.True(await _clients.DeleteAsync(client));
        Assert.True(await _clients.DeleteAsync(new[] { second }));
        Assert.True(await _clients.DeleteAsync(third.Id));
        Assert.DoesNotContain(await _clients.GetClientsAsync(), x => x.Id == client.Id || x.Id == second.Id || x.Id == third.Id);
    }

    [Fact]
    public async Task A_registered_client_is_fetched_searched_and_found_as_a_duplicate()
    {
        var lastName = Unique("Smith");
        var birthDate = new DateTimeOffset(1941, 3, 2, 0, 0, 0, TimeSpan.FromHours(10));
        // Registered as active, so the fetched copy starts at row version 1 and is not an offline
        // client.
        var client = await RegisterAsync("Mary", lastName, birthDate, c => c.ClientStatus = ClientStatusModel.Active);
        Assert.Equal(1, client.RowVersion);
        Assert.False(client.IsOfflineClient);

        // A blank aged care id, an inactive status filter on an active client and an unknown id
        // all fetch null, while an active filter finds the client.
        Assert.Null(await _clients.FetchClientAsync(" "));
        Assert.Null(await _clients.FetchClientAsync(client.AgedCareID, ClientStatusModel.Inactive));
        Assert.Equal(client.Id, (await _clients.FetchClientAsync(client.AgedCareID, ClientStatusModel.Active)).Id);
        Assert.Null(await _clients.FetchClientAsync("AC-none"));

        // Search matches a lower-case first-name prefix together with the exact last name and
        // birth date, and a birth date one day later finds nothing.
        var found = await _clients.SearchClientsFromWebServiceAsync(new SearchQueryModel { FirstName = "mar", LastName = lastName, BirthDate = birthDate });
        Assert.Equal(client.Id, Assert.Single(found).Id);
        Assert.Empty(await _clients.SearchClientsFromWebServiceAsync(new SearchQueryModel { LastName = lastName, BirthDate = birthDate.AddDays(1) }));
        // A query with only a blank first name returns null rather than an empty list.
        Assert.Null(await _clients.SearchClientsFromWebServiceAsync(new SearchQueryModel { FirstName = " " }));
        Assert.Equal(lastName, (await _clients.GetClientSearchDetailsFromWebServiceAsync(client.Id)).LastName);
        Assert.Null(await _clients.GetClientSearchDetailsFromWebServiceAsync("1-none"));

        // Duplicate checks ignore the first name's case and can omit the birth date, but a longer
        // first name or a birth date a year later is no duplicate.
        Assert.Equal(client.Id, Assert.Single(await _clients.FindDuplicatesAsync("MARY", lastName, birthDate)).Id);
        Assert.Equal(client.Id, Assert.Single(await _clients.FindDuplicatesAsync("Mary", lastName)).Id);
        Assert.Empty(await _clients.FindDuplicatesAsync("Maryanne", lastName, birthDate));
        Assert.Empty(await _clients.FindDuplicatesAsync("Mary", lastName, birthDate.AddYears(1)));
    }

    [Fact]
    public async Task An_upsert_saves_locally_and_on_the_server_and_a_stale_row_version_is_retried_once()
    {
        // Registered with one address, which comes back with a server id in place of the device
        // Guid.
        var client = await RegisterAsync("Tom", Unique("Upsert"), setUp: c => c.Addresses.Add(new AddressModel { Id = Guid.NewGuid().ToString(), Suburb = "Hobart" }));
        var serverAddressId = Assert.Single(client.Addresses).Id;
        Assert.True(serverAddressId.IsRemoteId());
        // A second address keeps its device Guid, so the repository treats it as local only.
        client.Addresses.Add(new AddressModel { Id = Guid.NewGuid().ToString(), Suburb = "Local only" });
        client.Relationships.Add(new RelationshipModel { Id = "R1", IsDirty = true, RelatedClient = client });
        client.IsDirty = true;
        client.MiddleName = "First";

        // Only the server-assigned address is sent; a dirty self-relationship lets the dirty state clear.
        Assert.Equal((true, true), await _clients.UpsertAsync(client));
        // A successful upload clears the client's dirty flag and moves the server to row version
        // 2.
        Assert.False(client.IsDirty);
        var stored = _store.Clients[client.Id];
        Assert.Equal(2, (int)stored["RowVersion"]);
        // The server's address list holds just the address with the server id.
        Assert.Equal(serverAddressId, (string)Assert.Single(stored["StructuredAddresses"].AsArray())["ID"]);
        Assert.Equal("First", (await _clients.GetClientAsync(client.Id)).MiddleName);

        // The client still holds row version 1: refused, then retried with the server's.
        client.MiddleName = "Second";
        client.IsDirty = true;
        // A dirty relationship to another client keeps the client dirty after this upload.
        client.Relationships.Add(new RelationshipModel { Id = "R2", IsDirty = true, RelatedClient = new ClientModel() });
        Assert.Equal((true, true), await _clients.UpsertAsync(client));
        // After the retry the client holds row version 2 from the server, while the server has
        // moved on to 3 with the new middle name.
        Assert.Equal(2, client.RowVersion);
        Assert.True(client.IsDirty);
        Assert.Equal("Second", (string)_store.Clients[client.Id]["MiddleName"]);
        Assert.Equal(3, (int)_store.Clients[client.Id]["RowVersion"]);

        // With only local addresses none are sent, so the server keeps its own.
        client.RowVersion = 3;
        client.Addresses.RemoveAt(0);
        Assert.Equal((true, true), await _clients.UpsertAsync(client));
        // The server still holds its single address.
        Assert.Single(_store.Clients[client.Id]["StructuredAddresses"].AsArray());

        // A client the server does not know is saved on the device only.
        var unknown = new ClientModel { Id = "1-none", LastName = "Unknown" };
        // An id in remote form that the server does not know: the client is saved on the device,
        // the upload is reported as not done, and it is then deleted locally.
        Assert.Equal((true, false), await _clients.UpsertAsync(unknown));
        Assert.True(await _clients.DeleteAsync(unknown));
    }

    [Fact]
    public async Task A_merge_takes_the_server_record_and_keeps_what_the_device_preserves()
    {
        // A fixed server timestamp, so the merged consent date shows which side it came from.
        var serverDate = new DateTimeOffset(2024, 1, 2, 0, 0, 0, TimeSpan.Zero);
        var client = await RegisterAsync("Joan", Unique("Merge"), setUp: c =>
        {
            c.Title = "Mrs";
            c.Gender = "Female";
            c.GovernmentIDs = new GovernmentIDsModel { DvaNumber = "SERVER" };
            c.Consents = new ConsentsModel { SMSAndEmail = false, SMSAndEmailDate = serverDate, CanCreate = false, CanCreateDate = serverDate };
            c.Addresses.Add(new AddressModel { Id = Guid.NewGuid().ToString(), Purpose = "Home", Suburb = "Springfield", State = "NSW", Postcode = "2000" });
            c.Relationships.Add(new RelationshipModel { Id = "G1", Type = "Client", Status = "Active", SMSNotificationFlag = true });
            c.ClientNotes.Add(new ClientNoteModel { Id = "N1", Note = "On the server" });
        });

        var localDate = new DateTimeOffset(2025, 5, 6, 0, 0, 0, TimeSpan.Zero);
        // Marks the copy as saved and changes it on the device to differ from the server record in
        // each field the merge assertions check.
        client.IsSavedClient = true;
        client.Title = "Dr";
        client.Gender = null;
        client.GovernmentIDs.DvaNumber = "LOCAL";
        client.Consents.SMSAndEmail = true;
        client.Consents.SMSAndEmailDate = localDate;
        client.Relationships.Clear();
        client.Relationships.Add(new RelationshipModel { Id = "G1-local", Type = "Client", Status = "Active", IsLocalSaved = true, EmailNotificationFlag = true });
        client.ClientNotes.Add(new ClientNoteModel { Id = "N2", Note = "Written on the device" });

        // The merge fetches the server record and returns true once it has been applied.
        Assert.True(await _clients.DownloadAndMergeClientAsync(client));

        // Title, DVA number and SMS consent keep the device values, the cleared gender takes the
        // server's, and CanCreate comes from the server.
        Assert.Equal("Dr", client.Title);
        Assert.Equal("Female", client.Gender);
        Assert.Equal("LOCAL", client.GovernmentIDs.DvaNumber);
        // The display address joins suburb, state and postcode with single spaces.
        Assert.Equal("Springfield NSW 2000", client.DisplayAddressText);
        Assert.True(client.Consents.SMSAndEmail);
        Assert.Equal(localDate, client.Consents.SMSAndEmailDate);
        Assert.False(client.Consents.CanCreate);
        // One relationship remains with the server's id and both notification flags set: email
        // from the device's relationship and SMS from the server's.
        var guardian = Assert.Single(client.Relationships);
        Assert.Equal("G1", guardian.Id);
        Assert.True(guardian.EmailNotificationFlag);
        Assert.True(guardian.SMSNotificationFlag);
        // Notes come back as the server's note, marked downloaded, followed by the device-only
        // note.
        Assert.Equal(new[] { "N1", "N2" }, client.ClientNotes.Select(x => x.Id));
        Assert.True(client.ClientNotes[0].Downloaded);
        // The merged client is saved on the device, still dirty and with the device title.
        var saved = await _clients.GetClientAsync(client.Id);
        Assert.True(saved.IsDirty);
        Assert.Equal("Dr", saved.Title);

        // A device client with no relationship list takes the server's.
        client.Relationships = null;
        // With the device relationship list set to null, the merge takes the server's list.
        Assert.True(await _clients.DownloadAndMergeClientAsync(client));
        Assert.Equal("G1", Assert.Single(client.Relationships).Id);

        // A client the server cannot find by aged care id makes the merge return false.
        Assert.False(await _clients.DownloadAndMergeClientAsync(new ClientModel { AgedCareID = "AC-none" }));
    }

    [Fact]
    public async Task Notes_uploaded_with_the_client_come_back_once_from_a_merge()
    {
        var client = await RegisterAsync("Nora", Unique("Notes"));
        client.ClientNotes.Add(new ClientNoteModel { Id = "N1", Note = "First" });
        client.ClientNotes.Add(new ClientNoteModel { Id = "N2", Note = "Second" });
        // Both notes are uploaded with the client.
        Assert.Equal((true, true), await _clients.UpsertAsync(client));
        client.ClientNotes.Add(new ClientNoteModel { Id = "N3", Note = "Not uploaded" });

        // Merging back yields N1 and N2 once each, with no duplicates from their server copies,
        // then N3, which was never uploaded.
        Assert.True(await _clients.DownloadAndMergeClientAsync(client));

        Assert.Equal(new[] { "N1", "N2", "N3" }, client.ClientNotes.Select(x => x.Id));
    }

    [Fact]
    public async Task A_generated_verification_code_is_accepted_and_another_refused()
    {
        var client = await RegisterAsync("Vera", Unique("Code"));

        // The stub server records the generated code, and the test reads it to know the correct
        // answer.
        Assert.True((await _clients.GenerateVerificationCodeAsync(client.Id)).IsSuccess);
        var code = _store.VerificationCodes[client.Id];
        // Picks a different six-digit string as the wrong code, so the refusal does not depend on
        // which code was generated.
        Assert.False((await _clients.ValidateVerificationCodeAsync(client.Id, code == "000000" ? "111111" : "000000")).IsValid);
        Assert.True((await _clients.ValidateVerificationCodeAsync(client.Id, code)).IsValid);
        // An unknown client id gives null rather than a failed result.
        Assert.Null(await _clients.GenerateVerificationCodeAsync("1-none"));
    }

    [Fact]
    public async Task Client_details_by_id_come_with_categories_notes_and_attachments_filtered_by_the_lists_of_values()
    {
        var client = await RegisterAsync("Alan", Unique("Attach"), setUp: c =>
        {
            c.Relationships.Add(new RelationshipModel { Id = "R1", RelationshipTypeCode = "Client::Person" });
            c.ClientNotes.Add(new ClientNoteModel { Id = "N1", Note = "On the server" });
        });
        // Attachments are placed straight into the stub store, keyed by client id and attachment
        // kind.
        _store.Attachments[(client.Id, "contact")] = JsonNode.Parse("""[{ "Id": "C1", "FileName": "plan.final.pdf", "AttachmentType": "careplan" }]""").AsArray();
        _store.Attachments[(client.Id, "episode")] = JsonNode.Parse("""[{ "Id": "E1", "FileName": "scan", "FileType": "jpg", "AttachmentType": "Unlisted" }]""").AsArray();

        var details = await _clients.GetClientDetailsByClientIdFromWebServiceAsync(client.Id);

        // The relationship with type code Client::Person comes back with the category Carer, and
        // the server note comes back marked downloaded.
        Assert.Equal("Carer", Assert.Single(details.Relationships).Category);
        Assert.True(Assert.Single(details.ClientNotes).Downloaded);
        // Attachments keep their order: the contact one takes its file type from the file name's
        // last extension, gets a path ending .pdf and is flagged as from the portal, while the
        // episode one, whose type is not in the lists of values, becomes Other and keeps its given
        // file type.
        Assert.Collection(details.Attachments,
                          a =>
                          {
                              Assert.Equal(("C1", "careplan", "pdf"), (a.Id, a.AttachmentType, a.FileType));
                              Assert.EndsWith(".pdf", a.FilePath);
                              Assert.True(a.IsFromPortal);
                          },
                          a => Assert.Equal(("E1", "Other", "jpg"), (a.Id, a.AttachmentType, a.FileType)));
        // An unknown client id returns null.
        Assert.Null(await _clients.GetClientDetailsByClientIdFromWebServiceAsync("1-none"));
    }

    [Fact]
    public async Task Contact_details_wallet_check_and_mhr_consent_are_set()
    {
        var client = await RegisterAsync("Wes", Unique("Wallet"));
        client.ContactDetails = new ContactDetailsModel { MobilePhoneNumber = "0400 000 001", PreferredPhone = "Mobile" };

        // The second update holds a stale row version: it is refreshed from the server and retried.
        Assert.True(await _clients.UpdateContactDetailsAsync(client));
        Assert.True(await _clients.UpdateContactDetailsAsync(client));
        // The client holds the row version read during the refresh, while the server has advanced
        // once more to 3.
        Assert.Equal(2, client.RowVersion);
        Assert.Equal(3, (int)_store.Clients[client.Id]["RowVersion"]);
        Assert.Equal("0400 000 001", (string)_store.Clients[client.Id]["ContactDetails"]["MobilePhoneNumber"]);
        // An unknown client makes the update return false.
        Assert.False(await _clients.UpdateContactDetailsAsync(new ClientModel { Id = "1-none", ContactDetails = new ContactDetailsModel() }));

        client.WalletCheckStatus = WalletCheckStatusModel.Passed;
        // The document subtype is sent trimmed of its surrounding spaces.
        client.WalletChecks.Add(new WalletCheckModel { DocumentSubType = "  Driver  " });
        Assert.True(await _clients.UpdateWalletCheckAsync(client));
        // A successful wallet check update marks the stored device client as uploaded and sends
        // the status as its name.
        Assert.True((await _clients.GetClientAsync(client.Id)).WalletCheckUploaded);
        Assert.Equal("Passed", (string)_store.Clients[client.Id]["WalletCheckStatus"]);
        Assert.Equal("Driver", (string)_store.Clients[client.Id]["WalletChecks"][0]["DocumentSubType"]);
        Assert.False(await _clients.UpdateWalletCheckAsync(new ClientModel { Id = "1-none" }));

        // A consent call with decision true, an empty reason text and the last two arguments null
        // returns false and leaves the client with no MHR consent.
        Assert.False(await _clients.SetMHRConsentAsync(client, "E1", ConsentSettingTypeModel.AssessmentConsent, true, "Pat", "Lee", "",
                                                       ConsentObtainedFromTypeModel.Client, null, null));
        Assert.Null(client.Consents?.MHRClientConsent);
        // A decline with a reason and a denial reason is accepted, and the device copy then holds
        // decision No, status New, category MyHealthRecord and the entity id E1.
        Assert.True(await _clients.SetMHRConsentAsync(client, "E1", ConsentSettingTypeModel.AssessmentConsent, false, "Pat", "Lee", "Declined",
                                                      ConsentObtainedFromTypeModel.Client, ConsentDenialReasonTypeModel.ClientDeclined, true));
        var consent = (await _clients.GetClientAsync(client.Id)).Consents.MHRClientConsent;
        Assert.Equal((ConsentDecisionTypeModel.No, ConsentStatusTypeModel.New, ConsentCategoryTypeModel.MyHealthRecord, "E1"),
                     (consent.Decision, consent.Status, consent.Category, consent.EntityID));
        Assert.Equal(ConsentDenialReasonTypeModel.ClientDeclined, consent.ConsentDenialReason);
    }
}
