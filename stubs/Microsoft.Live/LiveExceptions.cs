// Stand-in for the Live SDK (assembly Microsoft.Live). Not the real library: its two error types.

using System;

namespace Microsoft.Live
{
    /// <summary>
    /// Sign-in or token exchange failed.
    /// </summary>
    public class LiveAuthException : Exception
    {
        public LiveAuthException(string message) : base(message)
        {
        }

        public LiveAuthException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A Live Connect API call failed.
    /// </summary>
    public class LiveConnectException : Exception
    {
        public LiveConnectException(string message) : base(message)
        {
        }

        public LiveConnectException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
