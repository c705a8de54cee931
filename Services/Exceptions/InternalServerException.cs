namespace Toolbox.Mobile.Services.Exceptions
{
    /// <summary>
    /// The server answered 500 (Internal Server Error).
    /// </summary>
    public class InternalServerException : Exception
    {
        public InternalServerException(string message) : base(message)
        {
        }
    }
}
