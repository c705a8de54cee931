namespace Toolbox.Mobile.Services.Models.VerificationCodes
{
    /// <summary>
    /// The server made a code and sent it to the client.
    /// </summary>
    public class GenerateVerificationCodeServiceModel
    {
        public bool IsSuccess { get; set; }
    }

    public class ValidateVerificationCodeServiceModel
    {
        public bool IsValid { get; set; }
    }
}
