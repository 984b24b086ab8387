/*
 * Replacement for the IDE's FunctionalProgramming library, which is not available here. It holds
 * only the members the plug-in bridge calls: an option type, a unit value, an immutable list and
 * the task and option extensions the services chain.
 */
using System.Collections;
using System.Collections.Immutable;

namespace FunctionalProgramming
{
    public readonly struct Unit
    {
        public static readonly Unit Default = default;
    }

    /// <summary>
    /// A value that may be missing. A null value converts to None.
    /// </summary>
    public readonly struct Option<T>
    {
        private readonly T _value;

        private Option(T value)
        {
            _value = value;
            IsSome = true;
        }

        public bool IsSome { get; }

        public static Option<T> None => default;

        internal static Option<T> Some(T value) => new(value);

        public static implicit operator Option<T>(T? value) => value is null ? None : new Option<T>(value);

        public R Match<R>(Func<T, R> match, Func<R> none) => IsSome ? match(_value) : none();

        public Option<T> Where(Func<T, bool> predicate) => IsSome && predicate(_value) ? this : None;

        public Option<R> Map<R>(Func<T, R> map) => IsSome ? Option<R>.Some(map(_value)) : Option<R>.None;

        public Option<R> Select<R>(Func<T, R> map) => Map(map);

        public Option<R> Bind<R>(Func<T, Option<R>> bind) => IsSome ? bind(_value) : Option<R>.None;

        public Option<T> Tap(Action<T> action)
        {
            if (IsSome)
                action(_value);
            return this;
        }

        public async Task<Option<T>> Tap(Func<T, Task> action)
        {
            if (IsSome)
                await action(_value);
            return this;
        }

        public Option<T> IfNone(Func<Task> action)
        {
            if (!IsSome)
                action();
            return this;
        }

        public Option<T> ThrowIfNone(Func<Exception> exception) => IsSome ? this : throw exception();

        public Option<T> ThrowIfNone<TException>() where TException : Exception, new() =>
            IsSome ? this : throw new TException();

        public R IfElse<R>(Func<T, bool> predicate, Func<T, R> then, Func<T, R> otherwise) =>
            IsSome
                ? predicate(_value) ? then(_value) : otherwise(_value)
                : throw new InvalidOperationException("The option has no value.");
    }

    public static class Prelude
    {
        public static Option<Unit> Some() => Option<Unit>.Some(Unit.Default);

        public static Option<T> Some<T>(T value) => Option<T>.Some(value);

        public static Option<(T1, T2)> Some<T1, T2>((T1, T2) value) => Option<(T1, T2)>.Some(value);

        public static Func<R> Fun<R>(Func<R> f) => f;

        public static Func<T, R> Fun<T, R>(Func<T, R> f) => f;
    }

    public static class OptionExtensions
    {
        public static Option<T> Some<T>(this T value) => Prelude.Some(value);

        public static Option<T> AsOption<T>(this T? value) => value;

        /// <summary>
        /// Some only when the value is of the target type.
        /// </summary>
        public static Option<TTarget> AsOption<TTarget>(this object? value) =>
            value is TTarget target ? Prelude.Some(target) : Option<TTarget>.None;

        public static async Task<Option<T>> AsOption<T>(this Task<T> task) => await task;

        public static async Task<Option<T>> Where<T>(this Task<Option<T>> task, Func<T, bool> predicate) =>
            (await task).Where(predicate);

        public static async Task<Option<T>> Tap<T>(this Task<Option<T>> task, Func<T, Task> action) =>
            await (await task).Tap(action);

        public static async Task Match<T>(this Task<Option<T>> task, Func<T, Task> match, Func<Task> none) =>
            await (await task).Match(match, none);

        public static R Let<T, R>(this T value, Func<T, R> f) => f(value);

        public static R Apply<T1, T2, R>(this (T1, T2) tuple, Func<T1, T2, R> f) => f(tuple.Item1, tuple.Item2);

        public static R Apply<T1, T2, T3, R>(this (T1, T2, T3) tuple, Func<T1, T2, T3, R> f) =>
            f(tuple.Item1, tuple.Item2, tuple.Item3);

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static Task ForEach<T>(this IEnumerable<T> items, Func<T, Task> action) =>
            Task.WhenAll(items.Select(action).ToList());

        public static FList<T> ToFList<T>(this IEnumerable<T> items) => new(items.ToImmutableList());

        public static Task Ignore(this Task task) => task;
    }

    /// <summary>
    /// An immutable list.
    /// </summary>
    public sealed class FList<T> : IEnumerable<T>
    {
        private readonly ImmutableList<T> _items;

        internal FList(ImmutableList<T> items) => _items = items;

        public static FList<T> Empty { get; } = new(ImmutableList<T>.Empty);

        public bool IsEmpty => _items.IsEmpty;

        public FList<T> AddRangeFirst(IEnumerable<T> items) => new(_items.InsertRange(0, items));

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class TaskEx
    {
        public static async Task Then(this Task task, Func<Task> next)
        {
            await task;
            await next();
        }

        public static async Task<R> Then<R>(this Task task, Func<Task<R>> next)
        {
            await task;
            return await next();
        }

        public static async Task Then(this Task task, Action next)
        {
            await task;
            next();
        }

        public static async Task Then<T>(this Task<T> task, Func<T, Task> next) => await next(await task);

        public static Task AsTask(this Task task) => task;

        public static Task<T> AsTask<T>(T value) => Task.FromResult(value);
    }
}
