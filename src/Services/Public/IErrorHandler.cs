using System.Reactive.Subjects;

namespace WelvaNia.Services.Public
{
    public interface IErrorHandler
    {
        /// <summary>
        /// Users are not notified by default, so callers must opt in with usernotification.
        /// </summary>
        public Task HandleError(object error, bool usernotification = false);
        /// <summary>
        /// Both subjects are exposed as concrete Subject types, so any holder can publish to them
        /// as well as subscribe.
        /// </summary>
        public Subject<ErrorMessageType> ErrorMessageEventSubject { get; }
        public Subject<Exception> ExceptionEventSubject { get; }
    }
}
