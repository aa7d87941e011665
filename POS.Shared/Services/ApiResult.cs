namespace POS.Shared.Services
{
    /// <summary>
    /// The outcome of one API call: the data on success, otherwise an error title and message.
    /// Unavailable marks a transport failure, where the server gave no answer at all.
    /// </summary>
    public sealed class ApiResult<T>
    {
        public bool IsSuccess { get; init; }

        public bool IsUnavailable { get; init; }

        public T? Data { get; init; }

        public string? ErrorTitle { get; init; }

        public string? ErrorMessage { get; init; }

        public static ApiResult<T> Success(T? data) => new() { IsSuccess = true, Data = data };

        public static ApiResult<T> Failure(string message, string? title = null) =>
            new() { ErrorMessage = message, ErrorTitle = title };

        public static ApiResult<T> Unavailable(string message, string? title = null) =>
            new() { IsUnavailable = true, ErrorMessage = message, ErrorTitle = title };
    }
}
