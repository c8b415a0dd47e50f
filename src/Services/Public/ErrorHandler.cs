/*
 * Centralizes error logging and turns error objects into user-facing messages. HandleError runs
 * inside a Task.Factory.StartNew task and checks the error's type in a fixed order. It logs the
 * error and, for most types, pushes an ErrorMessageType onto ErrorMessageEventSubject only when
 * usernotification is true. Exceptions are also pushed onto ExceptionEventSubject. Subscribers are
 * invoked from inside that task, not on the caller's thread, so UI work in them may need to be
 * moved to the main thread.
 */
namespace WelvaNia.Services.Public;

using System.Reactive.Subjects;
using WelvaNia.Models.Backend.API;
using WelvaNia.Models.Flasher;
using Serilog;
using Shiny;

public interface IErrorHandler
{
    /// <summary>
    /// Subscribers to this subject receive the messages meant to be shown to the user.
    /// </summary>
    public Subject<ErrorMessageType> ErrorMessageEventSubject { get; set; }

    /// <summary>
    /// Carries every exception passed to HandleError, whether or not the user was notified.
    /// </summary>
    public Subject<Exception> ExceptionEventSubject { get; set; }

    public Task HandleError(object error, bool usernotification = false);
}

internal class ErrorHandler : IErrorHandler
{
    public Subject<ErrorMessageType> ErrorMessageEventSubject { get; set; } = new();

    public Subject<Exception> ExceptionEventSubject { get; set; } = new();

    public async Task HandleError(object error, bool usernotification = false)
    {
        await Task.Factory.StartNew(() =>
        {
            if (error is System.Exception exception)
            {
                Log.Fatal(exception, "Exception Occured");
                // A timeout always produces a retry message, even when usernotification is false.
                if (exception is TimeoutException)
                {
                    ErrorMessageEventSubject.OnNext(new ErrorMessageType { ErrorText = "Timeout Occured", ErrorMessage = "Please retry!" });
                    ExceptionEventSubject.OnNext(exception);
                }
                else
                {
                    // Cancellations turn off the user message even if one was requested, but they
                    // are still logged and published below.
                    if (exception is TaskCanceledException)
                        usernotification = false;
                    else
                    if (exception is OperationCanceledException)
                        usernotification = false;

                    if (usernotification)
                        ErrorMessageEventSubject.OnNext(new ErrorMessageType { ErrorText = "Developer Exception: ", ErrorMessage = exception.Message + " " + exception.StackTrace });
                    ExceptionEventSubject.OnNext(exception);
                }
            }
            else
            if (error is FlasherErrorInformationType flashererror)
            {
                // The range [4..] drops the "ERR_" prefix of the enum name, and underscores become
                // spaces, to make a readable message; names shorter than four characters would
                // throw here.
                Log.Error(flashererror.ToString(), "Flasher Error Occured");
                if (usernotification)
                    ErrorMessageEventSubject.OnNext(new ErrorMessageType { ErrorText = "Flasher Connection Fault", ErrorMessage = flashererror.FlasherError.ToString()[4..].Replace("_", " ") });
            }
            else
            if (error is ErrorResponseType serverresponseerror)
            {
                Log.Error("Error response: " + serverresponseerror.ErrorMessage);
                // The user message joins the server's error identifier and message with a space.
                if (usernotification)
                    ErrorMessageEventSubject.OnNext(new ErrorMessageType { ErrorText = "Server Response Error", ErrorMessage = serverresponseerror.ErrorIdentifier + " " + serverresponseerror.ErrorMessage });
            }
            else
            if (error is FirmwareDownloadResponseType firmwareDownloadResponse)
            {
                Log.Error("\"Firmware Download error occured\": " + firmwareDownloadResponse.ErrorMessage + " + " + firmwareDownloadResponse.ErrorCode);
                if (usernotification)
                    ErrorMessageEventSubject.OnNext(new ErrorMessageType { ErrorText = "Firmware Download error", ErrorMessage = firmwareDownloadResponse.ErrorMessage + " + " + firmwareDownloadResponse.ErrorCode });
            }
            else
            if (error is AccessState accessState)
            {
                Log.Error($"\"Access State Error\": {accessState} ");
                if (usernotification)
                    ErrorMessageEventSubject.OnNext(new ErrorMessageType { ErrorText = "Bluetooth error", ErrorMessage = "Please check if bluetooth is enabled" });
            }
            else
            if (error is string stringError)
            {
                Log.Error("\"General Error\": " + stringError + " ");
                if (usernotification)
                    ErrorMessageEventSubject.OnNext(new ErrorMessageType { ErrorText = "General Error", ErrorMessage = stringError ?? ""});
            }
            else
            if (error is ErrorMessageType errorMessageError)
            {
                Log.Error($"ErrorMessage: {errorMessageError.ErrorText} \n {errorMessageError.ErrorMessage} ");
                if (usernotification)
                    ErrorMessageEventSubject.OnNext(errorMessageError);
            }
            else
            {
                // A null error always raises a network message regardless of usernotification. The
                // current network access decides whether the text asks the user to check the
                // connection or reports an unknown fault.
                if (error is null)
                {
                    if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                        ErrorMessageEventSubject.OnNext(new ErrorMessageType { ErrorText = "Network Connection fault", ErrorMessage = "Please Check your Internet Connection" });
                    else
                        ErrorMessageEventSubject.OnNext(new ErrorMessageType { ErrorText = "Network Connection fault", ErrorMessage = "Unknown Network Fault" });
                }
                else
                {
                    // Any other unrecognised type is not logged and always notifies the user, even
                    // when usernotification is false.
                    ErrorMessageEventSubject.OnNext(new ErrorMessageType { ErrorText = "Error Occured", ErrorMessage = "Unknown Error occured" });
                }
            }
        });
    }
}

/// <summary>
/// ErrorText carries a short heading such as "Timeout Occured", and ErrorMessage carries the detail
/// shown with it.
/// </summary>
public class ErrorMessageType
{
    public string ErrorMessage { get; set; }
    public string ErrorText { get; set; }
}
