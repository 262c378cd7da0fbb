// Stand-in for Furion's friendly exception and validation metadata.
namespace Furion.FriendlyException
{
    public class ExceptionMetadata
    {
        public int StatusCode { get; set; }

        public object ErrorCode { get; set; }

        public object Errors { get; set; }
    }

    public class AppFriendlyException(string message, object errorCode) : Exception(message)
    {
        public object ErrorCode => errorCode;
    }
}

namespace Furion.DataValidation
{
    public class ValidationMetadata
    {
        public string FirstErrorMessage { get; set; }

        public object ValidationResult { get; set; }
    }
}
