/*
 * Defines the arguments for progress events and the exception types the app raises for network,
 * server, role, save, duplicate and NLP failures. Most of these exceptions carry a fixed message.
 */
namespace Selvaro.Constant;

public class ProgressBarEventArgs(int currentAmount, int totalAmount, string itemType, bool isFetching = true) : EventArgs
{
    public int CurrentAmount { get; set; } = currentAmount;
    public int TotalAmount { get; set; } = totalAmount;
    public string ItemType { get; set; } = itemType;
    public bool IsFetching { get; set; } = isFetching;
}

public class NoInternetConnectionException() : Exception("No internet connection");

public class RequestTimeoutException() : Exception("Request timeout");

public class NoServerResponseException() : Exception("No server response");

public class WrongUserRoleException() : Exception("Wrong user role");

public class InvalidSecurityException() : Exception("Invalid security");

public class ActivityNotFoundException() : Exception("Activity not found");

/// <summary>
/// The message is the result text only when useResult is true and the generic text otherwise.
/// Result keeps the raw text in both cases.
/// </summary>
public class InternalServerErrorException(string result, bool useResult = false) : Exception(useResult ? result : "Internal server error")
{
    public string Result { get; set; } = result;
}

public class UnauthorizedRequestException() : Exception("Unauthorized request");

public class SaveActivityException(string message, List<string>? validationErrorFieldIds = null) : Exception(message)
{
    /// <summary>
    /// Never null: a missing list becomes an empty one, so callers can iterate it without a check.
    /// </summary>
    public readonly List<string> ValidationErrorFieldIds = validationErrorFieldIds ?? [];
}

public class CurrentUserNotSetException() : Exception("Current user not set");

public class RemovedDuplicatesException(string message) : Exception(message);

public class NLPException : Exception
{
    /// <summary>
    /// The code is turned into a localized message before the base constructor runs, so Message
    /// already holds readable text.
    /// </summary>
    public NLPException(string errorCode) : base(GetErrorMessage(errorCode))
    {
    }

    private static string GetErrorMessage(string errorCode)
    {
        // A code not in the table falls back to the unknown-error entry, so a code such as "foo"
        // yields the AppResources.UnknownError text.
        if (!ErrorCodes.ERROR_CODES.TryGetValue(errorCode, out var message))
        {
            return ErrorCodes.ERROR_CODES[ErrorCodes.UNKNOWN_ERROR];
        }
        return message;
    }
}
