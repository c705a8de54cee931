using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Toolbox.Mobile.Core.Common;
using Toolbox.Mobile.Core.Log;
using Toolbox.Mobile.Core.Log.Loggers;
using Toolbox.Mobile.Services.Exceptions;
using Toolbox.Mobile.Services.Interfaces;
using toolbox.mobile.services.analytics.google.Mappers;

namespace toolbox.mobile.services.analytics.google
{
    /// <summary>
    /// Queues events in memory and posts them to the collect endpoint in batches of QueueLimit, but
    /// only once a user login gives a client ID. Batches that cannot be posted are written as JSON
    /// files under "events/" and resent later.
    /// </summary>
    public class GAnalyticsManager(
        IPersistenceService persistenceService,
        IProxyInfoProvider proxyInfoProvider,
        ISettingService settingService,
        IHardwareService hardwareService,
        IConnectivityState connectivityState)
    {
        private IPersistenceService _persistenceService = persistenceService;
        private IProxyInfoProvider _proxyInfoProvider = proxyInfoProvider;
        private ISettingService _settingService = settingService;
        private IHardwareService _hardwareService = hardwareService;
        private IConnectivityState _connectivityState = connectivityState;

		/// <summary>
		/// SendQueue waits at most this long to acquire _semaphore. The wait blocks the calling
		/// thread.
		/// </summary>
		private const int _millisecondsSemaphoreDuration = 5000; //  the number of milliseconds to hold the semaphore
		/// <summary>
		/// Used as a set, and the bool value is never read. GoogleAnalyticsEvent keeps default
		/// equality, so the same instance cannot be queued twice, but two events with equal fields
		/// can. Enumeration order is not insertion order.
		/// </summary>
		private readonly ConcurrentDictionary<GoogleAnalyticsEvent, bool> _analyticsEvents = new();
		/// <summary>
		/// Static, so all instances share one send lock.
		/// </summary>
		private static SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
		
        private const string EventPath = "events/";

        /// <summary>
        /// The number of events to batch before submitting to Google
        /// </summary>
        private int QueueLimit => _settingService.GoogleAnalyticsEventLimit;

        /// <summary>
        /// The URI to post to in order to send events
        /// </summary>
        private Uri GoogleAnalyticsUrl => new($"{_settingService.GetSetting<string>("GoogleAnalyticsHost", false, "https://www.google-analytics.com")}/mp/collect?api_secret={_settingService.GoogleAnalyticsAPISecret}&measurement_id={_settingService.GoogleAnalyticsMeasurementId}");

        /// <summary>
        /// An ID used to identity the device the analytics events are happening on (a concatenation of deviceid.userlogin)
        /// </summary>
        private string ClientId
        {
            get
            {
                var clientId = string.Empty;
                var userLogin = _settingService.UserLogin;

                // With no user login the ID stays empty and CheckQueue never sends, so events stay
                // queued.
                if (!string.IsNullOrEmpty(userLogin))
                {
                    // A SHA-256 of each part gives the same ID on every launch, where string hash
                    // codes change with each process. Math.Abs keeps both parts free of a minus
                    // sign, giving an ID such as "12345.67890".
                    var hash = Math.Abs((long)BitConverter.ToInt32(SHA256.HashData(Encoding.UTF8.GetBytes(_hardwareService.DeviceId))));
                    var userLoginHash = Math.Abs((long)BitConverter.ToInt32(SHA256.HashData(Encoding.UTF8.GetBytes(userLogin))));
                    clientId = $"{hash}.{userLoginHash}";
                }

                return clientId;
            }
        }

        /// <summary>
        /// An ID used to identity the user the analytics events are happening on (the User Id)
        /// </summary>
        private string UserId => _settingService.LoginId;

		/// <summary>
		/// Checks to see if analytics events have been stored (i.e. persisted to disk and not yet submitted)
		/// </summary>
		public bool HasStoredEvents => _persistenceService.GetFiles(EventPath)?.Count > 0;

		/// <summary>
		/// Checks to see if analytics events have been cached (i.e. not yet submitted)
		/// </summary>
		public bool HasCachedEvents => !_analyticsEvents.IsEmpty;

        private HttpClient GetHttpClient() => _proxyInfoProvider.GetHttpClient();

		/// <summary>
		/// Clears the queue and persisted items
		/// </summary>
		public void ClearQueue()
        {
            //  clear persisted files
            var files = _persistenceService.GetFiles(EventPath);
            // Files are removed before the in-memory queue. If a Delete throws, the in-memory
            // events stay queued.
            if (files?.Count > 0)
			{
				Logger.Debug($"Found {files.Count} files to remove.");
                foreach (var file in files)
                {
                    _persistenceService.Delete(file);
                }
            }

            //  clear in memory events
			Logger.Debug($"Clearing {_analyticsEvents.Count} events to clear.");
			_analyticsEvents.Clear();
        }

        /// <summary>
        /// Submits any stored events from previous failed communication with Google Analytics
        /// </summary>
        public async Task SendStoredEvents()
        {
            var files = _persistenceService.GetFiles(EventPath);
            if (files?.Count > 0)
			{
				Logger.Debug($"Found {files.Count} files with events to send.");
				// Files are sent one at a time. A failed send keeps its file and the loop moves
				// on, but a non-JSON exception from Deserialise stops the loop.
				foreach (var file in files)
				{
					await SendFile(file);
				}
            }
        }

		/// <summary>
		/// Adds an analytics event to the queue
		/// </summary>
		/// <param name="googleAnalyticsEvent">the event to log with Google Analytics</param>
		public async Task AddEvent(GoogleAnalyticsEvent googleAnalyticsEvent)
        {
            // TryAdd fails for an instance that is already queued, and the queue is then not
            // rechecked.
            if (_analyticsEvents.TryAdd(googleAnalyticsEvent, true))
            {
                await CheckQueue();
            }
        }

		/// <summary>
		/// Submit events to Google Analytics
		/// </summary>
		public async Task SendBatchedEvents()
        {
            // Storing first turns the whole in-memory queue into files, so every event goes out
            // through the file path. Like SendQueue, this takes _semaphore, so a batch that
            // SendQueue is sending is neither stored nor sent twice.
            await _semaphore.WaitAsync();
            try
            {
                await StoreQueue();
                await SendStoredEvents();
            }
            finally
            {
                _semaphore.Release();
            }
        }

		/// <summary>
		/// Check to see if the queue has enough events to submit (based on the queue limit)
		/// </summary>
		private async Task CheckQueue()
        {
            // Nothing is sent until at least QueueLimit events are queued and a client ID exists.
            if (_analyticsEvents.Count >= QueueLimit && !string.IsNullOrEmpty(ClientId))
            {
                await SendQueue();
            }
        }

		/// <summary>
		/// Send but with semaphore to prevent multiple send attempts at once
		/// </summary>
		private async Task SendQueue()
        {
            if (_semaphore.Wait(_millisecondsSemaphoreDuration))
            {
                try
                {
                    // When this setting is on, older stored files go out before the new batch.
                    if (_settingService.SendGoogleAnalyticsBatchedOnEventSend)
                    {
                        await SendStoredEvents();
                    }
                    //  Pull the events off the queue
                    var eventsToSend = GetListOfEventsFromQueue(QueueLimit);

                    // Try to send them (will return true if server aknowledges)
                    if (await SendEvents(eventsToSend))
                    {
                        // remove them from the queue
                        RemoveEventsFromQueue(eventsToSend);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including being offline, persists the whole queue, not just the
                    // batch that was tried.
                    Logger.Debug($"Failed to send events, persisting them to send later {ex.Message}");
                    Logger.Exception(ex);
                    // We ARE still connected to the internet but google analytics didn't accept the message
                    // either it's down for maintenance or is experiencing an issue, we'll persist the failed
                    // events to disk to send later.
                    await StoreQueue();
                }
                finally
                {
                    // Reached only when the wait succeeded, so each release matches an acquire.
                    _semaphore.Release();
                }
            }
            else
            {
                // If we didn't acquire the semaphore for _millisecondsSemaphoreDuration ms, just leave the events in the queue for now
                Logger.Warn($"Failed to get semaphore waiting {_millisecondsSemaphoreDuration}ms, leaving events in the queue for next time");
            }
        }

        /// <summary>
        /// Send a persisted file
        /// </summary>
        /// <param name="file">the file to send</param>
        private async Task SendFile(string file)
        {
            PersistedGoogleAnalyticsBatch batch = null;

            try
            {
                // Only JsonException is handled here. Other exceptions reach the caller.
                batch = await _persistenceService.Deserialise<PersistedGoogleAnalyticsBatch>(GoogleAnalyticsSerializerContext.Default, file);
            }
            catch (System.Text.Json.JsonException ex)
            {
                _persistenceService.Delete(file);
                Logger.Debug($"Unable to deserialise JSON from persistence storage for {file}. Deleting file...");
                Logger.Exception(ex);
                return;
            }

            // A batch with no events keeps its file, because neither branch deletes it, and it is
            // read again on every call.
            if (batch?.Events?.Count > 0)
            {
                //  mapping from persisted events to a google analytics batch.
                var eventBatch = GoogleAnalyticsMapper.ToGoogleAnalyticsBatch(batch);
                try
                {
                    // A failed or refused send keeps the file for the next attempt.
                    if (await SendEvents(eventBatch))
                    {
                        _persistenceService.Delete(file);
                        Logger.Debug($"Events sent, {file} deleted");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Debug($"Unable to send events from persistence storage for {file}.");
                    Logger.Exception(ex);
                }
            }
            else if (batch == null)
            {
                //  This is weird, this happens when we have an stored file that we can't decrypt, just remove it.
                Logger.Debug($"Deserialisation failed for {file}, no data retrieved, removing file.");
                _persistenceService.Delete(file);
                Logger.Exception(new Exception($"GAnalyticsManager.SendFile: Failed to decrypt file from persistant storage {file}, deleting"));
            }
        }

        /// <summary>
        /// Sends a list of events as a batch.
        /// </summary>
        /// <param name="events"> list of events to send.</param>
        /// <returns>true if the events were accepted</returns>
        private async Task<bool> SendEvents(List<GoogleAnalyticsEvent> events) => await SendEvents(new GoogleAnalyticsBatch() { ClientId = ClientId, UserId = UserId, Events = events });

        /// <summary>
        /// Sends a batch of events.
        /// </summary>
        /// <param name="eventBatch"> The batch of events to send.</param>
        /// <returns>true if the events were accepted</returns>
        private async Task<bool> SendEvents(GoogleAnalyticsBatch eventBatch)
        {
            var sent = false;
            // An empty batch returns false without making any request.
            if (eventBatch.Events.Count > 0)
            {
                //  Update all the events to have device info added to them
                foreach (var googleAnalyticsEvent in eventBatch.Events)
                {
                    AddDeviceParams(googleAnalyticsEvent);
                }

                //  Attempts to post
				Logger.Debug($"Sending {eventBatch.Events.Count} events...");

				var content = Utilities.JsonEncodeObj(GoogleAnalyticsSerializerContext.Default, eventBatch);
				// Only a success status with an empty body counts as sent. A success with a body
				// leaves the events in place, and failures throw.
				if (string.IsNullOrEmpty(await SendAnalyticsEventAsync(GoogleAnalyticsUrl, content)))
                {
                    sent = true;
                }
            }

            return sent;
        }

        /// <summary>
        /// Fills only values that are still null, so values set by the caller win. It changes the
        /// event objects themselves, so queued events keep these values after a failed send. Device
        /// takes DeviceModel, and DeviceModel takes DeviceDescription.
        /// </summary>
        private void AddDeviceParams(GoogleAnalyticsEvent ev)
        {
            ev.Params.Os ??= _hardwareService.Platform;
            ev.Params.OsVersion ??= _hardwareService.OperatingSystemVersion;
            ev.Params.Device ??= _hardwareService.DeviceModel;
            ev.Params.DeviceModel ??= _hardwareService.DeviceDescription;
            ev.Params.Build ??= _hardwareService.BuildNumber;
            ev.Params.AppVersion ??= _hardwareService.AppVersion;
        }

		/// <summary>
		/// Stores the queued events to file, in batches of the queue limit
		/// </summary>
		/// <returns> a task that will store the current queue to disk.  No return</returns>
		private async Task StoreQueue()
        {
            if (!_analyticsEvents.IsEmpty)
            {
                // Chunk throws when QueueLimit is below 1. For example, 25 events with a limit of
                // 10 give files of 10, 10 and 5.
                List<GoogleAnalyticsEvent[]> chunks = _analyticsEvents.Keys.Chunk(QueueLimit).ToList();
                if (chunks.Count > 0)
                {
                    try
                    {
                        foreach (var item in chunks)
                        {
                            if (item.Length > 0)
                            {
                                var eventBatch = new GoogleAnalyticsBatch()
                                {
                                    ClientId = ClientId,
                                    UserId = UserId,
                                    Events = item.ToList()
                                };

                                // A fresh GUID name for each batch means files never overwrite
                                // each other.
                                var filePath = $"{EventPath}{Guid.NewGuid()}.json";

                                PersistedGoogleAnalyticsBatch persistedItem = GoogleAnalyticsMapper.ToPersistedGoogleAnalyticsBatch(eventBatch);
                                await _persistenceService.Serialise(GoogleAnalyticsSerializerContext.Default, filePath, persistedItem);

                                //  if it's been serialised and saved, remove from the queue.
                                if (_persistenceService.Exists(filePath))
                                {
                                    // Events leave memory only after their file is confirmed on
                                    // disk.
                                    RemoveEventsFromQueue(eventBatch.Events);
                                    Logger.Debug($"Stored {eventBatch.Events.Count} items from queue to persisted storage.");
                                }
                            }
                        }

                        return;
                    }
                    catch (Exception ex)
                    {
                        // An exception stops the remaining chunks. Chunks written before it are
                        // already off the queue.
                        Logger.Exception(ex);
                    }
                }
            }
        }

        private void RemoveEventsFromQueue(IList<GoogleAnalyticsEvent> items)
        {
            if (items.Count > 0)
            {
                var removed = 0;
                foreach (var ev in items)
                {
                    // A failed first removal is tried once more. The logged count includes only
                    // removals that succeeded.
                    if (!_analyticsEvents.TryRemove(ev, out _))
                    {
                        if (!_analyticsEvents.TryRemove(ev, out _))
                        {
                            removed--;
                        }
                    }

                    removed++;
                }
                Logger.Debug($"Removed {removed} items from queue.");
            }
        }

        private List<GoogleAnalyticsEvent> GetListOfEventsFromQueue(int queueLimit)
        {
            // Takes a snapshot of the keys, so events added meanwhile are not in this batch. The
            // first queueLimit events follow dictionary order, not arrival order.
            return _analyticsEvents.Keys.ToList().Take(queueLimit).ToList();
        }

        private async Task<string> SendAnalyticsEventAsync(Uri uri, HttpContent content)
        {
            //  check internet connectivity
            if (!_connectivityState.IsOnline)
            {
                // Caught in SendQueue, which then persists the queue instead of sending.
                throw new NotConnectedException("App is not online");
            }
            using var request = new HttpRequestMessage()
            {
                RequestUri = uri,
                Method = HttpMethod.Post,
                Content = content
            };

            // Reading the body uses .Result and blocks, but only when debug logging is on.
            if (Logger.IsEnabledFor(LogLevel.Debug))
            {
                // Capture the content
                string rContent = request.Content == null ? "" : request.Content?.ReadAsStringAsync().Result;
                // GetLeftPart(Path) drops the query string, keeping the API secret and measurement
                // ID out of the log.
                Logger.Debug(() => $"Request: {request.Method} {uri.GetLeftPart(UriPartial.Path)} : {rContent}");
            }

            HttpResponseMessage response;

            //  send it
            try
            {
                response = await GetHttpClient().SendAsync(request);
                var urlString = uri.GetLeftPart(UriPartial.Path);
                Logger.Debug($"Completed Send Async. Response code for {urlString} is {response.StatusCode}");
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
                if (ex is WebException webExc && webExc.Response != null)
                {
                    // Try to unwrap the response and check for HTTP status codes.
                    using var errorResponse = (HttpWebResponse)webExc.Response;
                    Logger.Error($"The server returned '{errorResponse.StatusDescription}' with the status code '{errorResponse.StatusCode}'.");
                    throw;
                }
                else
                {
                    // Every other failure, including HttpRequestException and timeouts, becomes
                    // NotConnectedException.
                    throw new NotConnectedException(ex);
                }
            }

            // read all the content
            using var sentResponse = response;
            string responseString = await response.Content.ReadAsStringAsync();
            Logger.Debug(() => $"Response: {uri.GetLeftPart(UriPartial.Path)}\n {responseString}");

            //  now check status code
            if (response.IsSuccessStatusCode)
            {
                // Callers treat only an empty body as accepted.
                return responseString;
            }
            else
            {
                var error = $"HTTP error {response.StatusCode} - response: {(string.IsNullOrEmpty(responseString) ? "<Empty response>" : responseString)}";

                //  Internal server error if service returns 500 (this should force policy retry rather than play error).
                if (response.StatusCode == HttpStatusCode.InternalServerError)
                {
                    throw new InternalServerException(error);
                }
                throw new Exception(error);
            }
        }

		/// <summary>
		/// Often (on Android, and iOS especially) the app will be suspended before being destroyed.
		/// Attempt to dump the queue whenever the class instance is destroyed
		/// </summary>
		~GAnalyticsManager()
        {
            // Runs on the finalizer thread and blocks it until the store finishes.
            if (!_analyticsEvents.IsEmpty)
            {
                StoreQueue().Wait();
            }
        }
    }
}
