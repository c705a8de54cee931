namespace Toolbox.Mobile.Business.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Ids made on the device are GUIDs; any other non-blank id was assigned by the server.
        /// </summary>
        public static bool IsRemoteId(this string id) => !string.IsNullOrWhiteSpace(id) && !Guid.TryParse(id, out _);
    }
}
