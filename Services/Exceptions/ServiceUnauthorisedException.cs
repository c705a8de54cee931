namespace Toolbox.Mobile.Services.Exceptions
{
    /// <summary>
    /// The session has expired and could not be re-authenticated.
    /// </summary>
    public class ServiceUnauthorisedException : Exception
    {
        public ServiceUnauthorisedException() : base("The session could not be re-authenticated")
        {
        }
    }
}
