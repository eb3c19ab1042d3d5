/*
 * Provides one shared empty async enumerator that yields no elements. MoveNextAsync completes at
 * once with false and Current is always the default value, so callers can await it without
 * allocating a new object each time.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// see:
///   https://www.nuget.org/packages/Microsoft.Bcl.AsyncInterfaces/
///   https://github.com/dotnet/runtime/blob/v6.0.1/src/libraries/System.Linq.Async/src/System/Linq/Empty.cs#L27
/// </summary>
public static class AsyncEnumerable
{
    public static IAsyncEnumerator<T> Empty<T>() => EmptyAsyncEnumerator<T>.Instance;

    private class EmptyAsyncEnumerator<T> : IAsyncEnumerator<T>, IAsyncEnumerable<T>
    {
        public static readonly EmptyAsyncEnumerator<T> Instance = new EmptyAsyncEnumerator<T>();

        public T Current => default;

        public ValueTask DisposeAsync() => default;

        public IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        {
            // Cancellation is checked only when an enumerator is requested. The same instance is
            // then returned, which works because the object holds no state.
            cancellationToken.ThrowIfCancellationRequested();

            return this;
        }

        public ValueTask<bool> MoveNextAsync() => new ValueTask<bool>(false);
    }
}
