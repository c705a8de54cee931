/*
 * Results of asking for a verification code and of checking one.
 */
namespace Toolbox.Mobile.Business.Model
{
    public class GenerateVerificationCodeModel
    {
        public bool IsSuccess { get; set; }
    }

    public class ValidateVerificationCodeModel
    {
        public bool IsValid { get; set; }
    }
}
