/*
 * Replacement for the IDE's EditorModule.MessageSystem library, which is not available here. It
 * holds only the members the plug-in bridge calls: commands with a header whose result channel
 * takes the reply, the result kinds, single-message reply channels on a return address, the
 * plug-in consumer contract and the builders that tie a reply channel to a trigger.
 */
using AgentModel;
using EditorModule.MessageSystem.CommandHeaders;
using UniformResourceName;

namespace EditorModule.MessageSystem.CommandHeaders
{
    /// <summary>
    /// Travels inside a command; the receiver answers on its result channel.
    /// </summary>
    public sealed class CommandHeader(IMessageChannel resultChannel)
    {
        public IMessageChannel ResultChannel { get; } = resultChannel;
    }
}

namespace EditorModule.MessageSystem
{
    public abstract class Command(CommandHeader header)
    {
        public CommandHeader Header { get; } = header;
    }

    public abstract class CommandResult;

    public class SuccessfulResult : CommandResult;

    public abstract class ErrorResult : CommandResult;

    public sealed class SystemErrorResult(Exception exception) : ErrorResult
    {
        public Exception Exception { get; } = exception;
    }

    public sealed class UserProjectError(int code, string text, string? header = null)
    {
        public int Code { get; } = code;
        public string Text { get; } = text;
        public string? Header { get; } = header;
    }

    public sealed class UserProjectErrorResult(IReadOnlyList<UserProjectError> errors) : ErrorResult
    {
        public IReadOnlyList<UserProjectError> Errors { get; } = errors;
    }

    public sealed class UnhandledErrorResultException(ErrorResult result)
        : Exception($"Unhandled error result {result.GetType().Name}.");

    public interface IMessageChannel
    {
        Task Send(CommandResult result);
    }

    /// <summary>
    /// A reply channel whose successful reply is a T.
    /// </summary>
    public interface IMessageChannel<T> : IMessageChannel;

    /// <summary>
    /// A plug-in: it answers the commands it registered on their header's result channel.
    /// </summary>
    public interface IMessageConsumer
    {
        Urn PluginUrn { get; }

        bool IsRegistered<TCommand>() where TCommand : Command;

        Task SendMessage(Command command);
    }

    public interface IReturnAddress
    {
        /// <summary>
        /// A channel that takes one reply: a T goes to ok, an ErrorResult to failure.
        /// </summary>
        IMessageChannel<T> CreateSingleMessageChannel<T>(Func<T, Task> ok, Func<ErrorResult, Task> failure)
            where T : CommandResult;

        /// <summary>
        /// Receives the reply of the last single-message channel of T made on this address.
        /// </summary>
        MessageReceiver<T> CreateMessageReceiver<T>() where T : CommandResult;
    }

    public sealed class ReturnAddress : IReturnAddress
    {
        private object? _lastChannel;

        public IMessageChannel<T> CreateSingleMessageChannel<T>(Func<T, Task> ok, Func<ErrorResult, Task> failure)
            where T : CommandResult
        {
            var channel = new SingleMessageChannel<T>(ok, failure);
            _lastChannel = channel;
            return channel;
        }

        public MessageReceiver<T> CreateMessageReceiver<T>() where T : CommandResult =>
            new((SingleMessageChannel<T>)_lastChannel!);
    }

    internal sealed class SingleMessageChannel<T>(Func<T, Task> ok, Func<ErrorResult, Task> failure)
        : IMessageChannel<T> where T : CommandResult
    {
        private readonly List<Trigger<T, ErrorResult>> _watchers = [];
        private CommandResult? _reply;

        /// <summary>
        /// Only the first reply is handed on; the channel ignores any later one.
        /// </summary>
        public Task Send(CommandResult result)
        {
            lock (_watchers)
            {
                if (_reply is not null)
                    return Task.CompletedTask;
                _reply = result;
            }
            _watchers.ForEach(watcher => Signal(watcher, result));
            return result is ErrorResult error ? failure(error) : ok((T)result);
        }

        /// <summary>
        /// Signals the trigger with the reply, now if it has come already.
        /// </summary>
        internal void Watch(Trigger<T, ErrorResult> trigger)
        {
            lock (_watchers)
            {
                if (_reply is null)
                {
                    _watchers.Add(trigger);
                    return;
                }
            }
            Signal(trigger, _reply);
        }

        private static Task Signal(Trigger<T, ErrorResult> trigger, CommandResult result) =>
            result is ErrorResult error ? trigger.SignalError(error) : trigger.Signal((T)result);
    }

    public sealed class MessageReceiver<T> where T : CommandResult
    {
        internal MessageReceiver(SingleMessageChannel<T> channel) => Channel = channel;

        internal SingleMessageChannel<T> Channel { get; }
    }

    /// <summary>
    /// A send paired with the receiver of its reply.
    /// </summary>
    public sealed class ReceivingSend<T> where T : CommandResult
    {
        private readonly Task _send;
        private readonly MessageReceiver<T> _receiver;

        internal ReceivingSend(Task send, MessageReceiver<T> receiver)
        {
            _send = send;
            _receiver = receiver;
        }

        /// <summary>
        /// The reply is already handled by its channel, so the trigger's callbacks do nothing:
        /// the reply only stops the trigger's timeout.
        /// </summary>
        public Task Apply(Func<Func<T, Task>, Func<ErrorResult, Task>, Trigger<T, ErrorResult>> createTrigger)
        {
            _receiver.Channel.Watch(createTrigger(_ => Task.CompletedTask, _ => Task.CompletedTask));
            return _send;
        }
    }

    /// <summary>
    /// The first step of a reply channel: its success handler, or first the send it is for.
    /// </summary>
    public sealed class ChannelRequest<T>(IReturnAddress returnAddress) where T : CommandResult
    {
        public ChannelSuccess<T> MapSuccess(Func<T, Task> ok) => new(returnAddress, ok);

        public ChannelSend<T> OnSend(Func<IMessageChannel<T>, Task> send) => new(returnAddress, send);
    }

    public sealed class ChannelSuccess<T>(IReturnAddress returnAddress, Func<T, Task> ok) where T : CommandResult
    {
        public ChannelHandlers<T> MapFailure(Func<ErrorResult, Task> failure) => new(returnAddress, ok, failure);
    }

    public sealed class ChannelHandlers<T>(IReturnAddress returnAddress, Func<T, Task> ok, Func<ErrorResult, Task> failure)
        where T : CommandResult
    {
        public ChannelTrigger<T> Apply(Func<Func<T, Task>, Func<ErrorResult, Task>, Trigger<T, ErrorResult>> createTrigger) =>
            new(returnAddress, createTrigger(ok, failure));
    }

    public sealed class ChannelTrigger<T>(IReturnAddress returnAddress, Trigger<T, ErrorResult> trigger)
        where T : CommandResult
    {
        /// <summary>
        /// Makes the trigger's single-message channel and sends through it.
        /// </summary>
        public Task MapChannel(Func<IMessageChannel<T>, Task> send) =>
            send(returnAddress.CreateSingleMessageChannel<T>(trigger.Signal, trigger.SignalError));
    }

    public sealed class ChannelSend<T>(IReturnAddress returnAddress, Func<IMessageChannel<T>, Task> send)
        where T : CommandResult
    {
        public ChannelTimeout<T> OnTimeout(AgentModel.Timeout timeout) => new(returnAddress, send, timeout);
    }

    public sealed class ChannelTimeout<T>(IReturnAddress returnAddress, Func<IMessageChannel<T>, Task> send, AgentModel.Timeout timeout)
        where T : CommandResult
    {
        public ChannelTimedSuccess<T> MapSuccess(Func<T, Task> ok) => new(returnAddress, send, timeout, ok);
    }

    public sealed class ChannelTimedSuccess<T>(IReturnAddress returnAddress, Func<IMessageChannel<T>, Task> send, AgentModel.Timeout timeout, Func<T, Task> ok)
        where T : CommandResult
    {
        /// <summary>
        /// Ties the handlers and the timeout into a trigger and sends through its channel.
        /// </summary>
        public Task MapFailure(Func<ErrorResult, Task> failure) =>
            new ChannelHandlers<T>(returnAddress, ok, failure)
                .Apply((o, f) => Trigger.Create(o, f, timeout))
                .MapChannel(send);
    }

    public static class ReturnAddressExtensions
    {
        public static CommandHeader CreateHeader<T>(this IMessageChannel<T> channel) => new(channel);

        public static ChannelRequest<T> CreateChannel<T>(this IReturnAddress returnAddress) where T : CommandResult =>
            new(returnAddress);

        /// <summary>
        /// Makes the trigger from the handlers, then sends through the trigger's channel.
        /// </summary>
        public static Task Request<T>(this IReturnAddress returnAddress,
            (Func<T, Task> ok, Func<ErrorResult, Task> failure) handlers,
            Func<(Func<T, Task>, Func<ErrorResult, Task>), Trigger<T, ErrorResult>> createTrigger,
            Func<IMessageChannel<T>, Task> send) where T : CommandResult =>
            new ChannelTrigger<T>(returnAddress, createTrigger(handlers)).MapChannel(send);

        public static ReceivingSend<T> Send<T>(this Task send, MessageReceiver<T> receiver) where T : CommandResult =>
            new(send, receiver);
    }
}
