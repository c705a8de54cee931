namespace Toolbox.Mobile.Services.Exceptions
{
    /// <summary>
    /// The device is offline, or the request could not reach the server.
    /// </summary>
    public class NotConnectedException : Exception
    {
        public NotConnectedException(string message) : base(message)
        {
        }

        public NotConnectedException(Exception innerException) : base(innerException.Message, innerException)
        {
        }
    }
}
