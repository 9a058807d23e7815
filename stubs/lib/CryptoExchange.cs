// Stand-in for CryptoExchange.Net, which is not served here: the result, credential and
// socket-event types that src/ and the Binance.Net stand-in use.
namespace CryptoExchange.Net.Authentication
{
    public class ApiCredentials
    {
        public ApiCredentials(string key, string secret)
        {
            Key = key;
            Secret = secret;
        }

        public string Key { get; }
        public string Secret { get; }
    }
}

namespace CryptoExchange.Net.Objects
{
    public class Error
    {
        public Error(int? code, string message)
        {
            Code = code;
            Message = message;
        }

        public int? Code { get; }
        public string Message { get; }

        public override string ToString() => $"[{Code}] {Message}";
    }

    public class CallResult<T>
    {
        public CallResult(T data, Error error)
        {
            Data = data;
            Error = error;
        }

        public T Data { get; }
        public Error Error { get; }
        public bool Success => Error == null;
    }

    public class WebCallResult<T> : CallResult<T>
    {
        public WebCallResult(T data, Error error) : base(data, error) { }
    }
}

namespace CryptoExchange.Net.Objects.Sockets
{
    public class DataEvent<T>
    {
        public DataEvent(T data, string symbol, DateTime receiveTime)
        {
            Data = data;
            Symbol = symbol;
            ReceiveTime = receiveTime;
        }

        public T Data { get; }
        public string Symbol { get; }
        public DateTime ReceiveTime { get; }
    }

    public class UpdateSubscription
    {
        private readonly Func<Task> _close;

        internal UpdateSubscription(int id, Func<Task> close)
        {
            Id = id;
            _close = close;
        }

        public int Id { get; }
        public Task CloseAsync() => _close();
    }
}
