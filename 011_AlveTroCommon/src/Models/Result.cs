namespace AlveTro.Common.Models
{
    /// <summary>
    /// Outcome of an operation that reports failure instead of throwing. A result succeeds until
    /// an exception or an error message is recorded on it.
    /// </summary>
    public class Result
    {
        private string? errorMessage;

        public Result()
        {
        }

        /// <summary>
        /// Every exception recorded on the result, oldest first.
        /// </summary>
        public List<Exception> Exceptions { get; set; } = new List<Exception>();

        public bool IsSuccess => Exceptions.Count == 0 && errorMessage == null;

        public bool IsFailure => !IsSuccess;

        /// <summary>
        /// The first recorded exception, or null when the failure only carries a message.
        /// </summary>
        public Exception? Error => Exceptions.FirstOrDefault();

        public Exception? Exception => Error;

        /// <summary>
        /// The message given to the failure, else the first exception's message; null on success.
        /// </summary>
        public string? ErrorMessage => errorMessage ?? Error?.Message;

        public void AddException(Exception exception)
        {
            Exceptions.Add(exception);
        }

        protected void SetError(string? message, Exception? exception)
        {
            errorMessage = message;
            if (exception != null)
            {
                Exceptions.Add(exception);
            }
        }

        public static Result Success() => new Result();

        public static Result Failure(Exception exception)
        {
            var result = new Result();
            result.SetError(null, exception);
            return result;
        }

        public static Result Failure(string message)
        {
            var result = new Result();
            result.SetError(message, null);
            return result;
        }

        public static Result Failure(string message, Exception exception)
        {
            var result = new Result();
            result.SetError(message, exception);
            return result;
        }
    }

    /// <summary>
    /// A <see cref="Result"/> that also carries a value; a failure may still carry the partial
    /// value it reached.
    /// </summary>
    public class Result<T> : Result
    {
        public Result()
        {
        }

        public Result(T value)
        {
            Value = value;
        }

        public T Value { get; set; }

        public static Result<T> Success(T value) => new Result<T>(value);

        public static new Result<T> Failure(Exception exception)
        {
            var result = new Result<T>();
            result.SetError(null, exception);
            return result;
        }

        public static new Result<T> Failure(string message)
        {
            var result = new Result<T>();
            result.SetError(message, null);
            return result;
        }

        public static new Result<T> Failure(string message, Exception exception)
        {
            var result = new Result<T>();
            result.SetError(message, exception);
            return result;
        }

        public static Result<T> Failure(T value, Exception exception)
        {
            var result = new Result<T>(value);
            result.SetError(null, exception);
            return result;
        }
    }
}
