/*
 * Replacement for the IDE's AgentModel library, which is not available here. It holds only the
 * members the plug-in bridge calls: agents, a reply agent that handles one message at a time, log
 * messages, timeouts, triggers and an interlocked list update.
 */
using System.Threading;
using System.Threading.Channels;
using AgentModel.Contract;
using FunctionalProgramming;

namespace AgentModel.Contract
{
    public interface IAgent<T>
    {
        Task Send(T message);
    }

    public interface IReplyAgent<T> : IAgent<T>
    {
        Task<R> Ask<R>(T message);
    }

    /// <summary>
    /// A log entry: a composite format string and its arguments.
    /// </summary>
    public sealed class LogMessage(string format, params object[] args)
    {
        public string Format { get; } = format;
        public object[] Args { get; } = args;

        public override string ToString() => string.Format(Format, Args);
    }
}

namespace AgentModel
{
    /// <summary>
    /// Queues the messages it gets and hands them to their registered handlers one at a time, in
    /// order. A handler's exception goes to the error handler, and to the asker when it was asked.
    /// </summary>
    public abstract class BaseReplyAgent<T> : IReplyAgent<T> where T : notnull
    {
        private readonly Dictionary<Type, Func<T, object?>> _handlers = new();
        private readonly Channel<(T Message, TaskCompletionSource<object?>? Reply)> _queue =
            Channel.CreateUnbounded<(T, TaskCompletionSource<object?>?)>(new UnboundedChannelOptions { SingleReader = true });
        private readonly IAgent<Exception> _errorHandler;

        protected BaseReplyAgent(IAgent<Exception> errorHandler)
        {
            _errorHandler = errorHandler;
            Task.Run(Process);
        }

        protected void RegisterHandler<M>(Action<M> handler) where M : T =>
            _handlers[typeof(M)] = message =>
            {
                handler((M)message);
                return null;
            };

        protected void RegisterAskHandler<M, R>(Func<M, R> handler) where M : T =>
            _handlers[typeof(M)] = message => handler((M)message);

        public Task Send(T message) => _queue.Writer.WriteAsync((message, null)).AsTask();

        public async Task<R> Ask<R>(T message)
        {
            var reply = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _queue.Writer.WriteAsync((message, reply));
            return (R)(await reply.Task)!;
        }

        private async Task Process()
        {
            await foreach (var (message, reply) in _queue.Reader.ReadAllAsync())
            {
                try
                {
                    var answer = _handlers[message.GetType()](message);
                    reply?.SetResult(answer);
                }
                catch (Exception e)
                {
                    reply?.TrySetException(e);
                    await _errorHandler.Send(e);
                }
            }
        }
    }

    /// <summary>
    /// Runs a callback once after a delay unless stopped first. The callback's exceptions go to
    /// the error handler.
    /// </summary>
    public sealed class Timeout
    {
        private const int Pending = 0, Stopped = 1, Fired = 2;
        private int _state;
        private readonly Timer _timer;

        private Timeout(int milliseconds, Func<Task> onTimeout, IAgent<Exception> errorHandler)
        {
            _timer = new Timer(_ => Fire(onTimeout, errorHandler));
            _timer.Change(milliseconds, System.Threading.Timeout.Infinite);
        }

        public static Timeout Start(int milliseconds, Func<Task> onTimeout, IAgent<Exception> errorHandler) =>
            new(milliseconds, onTimeout, errorHandler);

        /// <summary>
        /// True when the timeout was still pending, so its callback will never run.
        /// </summary>
        public bool Stop()
        {
            var stopped = Interlocked.CompareExchange(ref _state, Stopped, Pending) == Pending;
            _timer.Dispose();
            return stopped;
        }

        private async void Fire(Func<Task> onTimeout, IAgent<Exception> errorHandler)
        {
            if (Interlocked.CompareExchange(ref _state, Fired, Pending) != Pending)
                return;
            _timer.Dispose();
            try
            {
                await onTimeout();
            }
            catch (Exception e)
            {
                await errorHandler.Send(e);
            }
        }
    }

    /// <summary>
    /// Runs the success or the failure callback for the first signal that comes before its
    /// timeout, and stops the timeout. Later signals, and signals after the timeout, do nothing.
    /// </summary>
    public sealed class Trigger<T, E>
    {
        private readonly Func<T, Task> _ok;
        private readonly Func<E, Task> _failure;
        private readonly Timeout _timeout;
        private int _signalled;

        internal Trigger(Func<T, Task> ok, Func<E, Task> failure, Timeout timeout)
        {
            _ok = ok;
            _failure = failure;
            _timeout = timeout;
            Signal = result => First() ? _ok(result) : Task.CompletedTask;
            SignalError = error => First() ? _failure(error) : Task.CompletedTask;
        }

        public Func<T, Task> Signal { get; }

        public Func<E, Task> SignalError { get; }

        private bool First() => Interlocked.Exchange(ref _signalled, 1) == 0 && _timeout.Stop();
    }

    /// <summary>
    /// Counts signals. When the count is reached it runs the main callback if no signal was an
    /// error, else the other one, once.
    /// </summary>
    public sealed class Trigger
    {
        private readonly int _count;
        private readonly Func<Task> _main;
        private readonly Func<Task>? _otherwise;
        private int _signals;
        private int _errors;

        private Trigger(int count, Func<Task> main, Func<Task>? otherwise)
        {
            _count = count;
            _main = main;
            _otherwise = otherwise;
        }

        public static Trigger<T, E> Create<T, E>(Func<T, Task> ok, Func<E, Task> failure, Timeout timeout) =>
            new(ok, failure, timeout);

        public static Trigger CreateByCount(int count, Func<Task> main, Func<Task>? timeout = null) =>
            new(count, main, timeout);

        public Task Signal() => Count();

        public Task SignalError()
        {
            Interlocked.Increment(ref _errors);
            return Count();
        }

        private Task Count() =>
            Interlocked.Increment(ref _signals) != _count
                ? Task.CompletedTask
                : Volatile.Read(ref _errors) == 0 ? _main() : _otherwise?.Invoke() ?? Task.CompletedTask;
    }
}

namespace AgentModel.Extensions
{
    public static class FListInterlocked
    {
        /// <summary>
        /// Replaces the list with update(list, argument), retrying when another thread changed it
        /// in between.
        /// </summary>
        public static void Update<T, A>(ref FList<T> location, Func<FList<T>, A, FList<T>> update, A argument)
        {
            FList<T> current;
            do
            {
                current = Volatile.Read(ref location);
            }
            while (Interlocked.CompareExchange(ref location, update(current, argument), current) != current);
        }
    }
}
