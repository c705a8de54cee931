/*
 * Asks the client service for a client's notes, turns each one into a ClientNoteModel with
 * ToClientNoteModel, and marks every note it returns as Downloaded.
 */
using Toolbox.Mobile.Business.Mappers;
using Toolbox.Mobile.Business.Model;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Business.Repositories;

/// <summary>
/// The notes kept on the server for a client.
/// </summary>
public class NotesRepository
{
    private readonly IClientService _clientService;

    public NotesRepository(IClientService clientService)
    {
        _clientService = clientService;
    }

    public async Task<List<ClientNoteModel>?> GetClientNotesFromWebService(string clientId)
    {
        var notes = await _clientService.GetClientNotesAsync(clientId);
        // The null-conditional passes a null answer on as null, while an empty list stays an empty
        // list.
        return notes?.Select(x =>
        {
            var note = x.ToClientNoteModel();
            note.Downloaded = true;
            return note;
        }).ToList();
    }
}
