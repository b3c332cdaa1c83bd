using System;

namespace Peldedex.Service.ManagedPorts
{
    /// <summary>
    /// The router answered with a well-formed refusal of the sign-in.
    /// </summary>
    internal sealed class RouterSignInRejectedException : InvalidOperationException
    {
        /// <summary>
        /// Derives from InvalidOperationException, so existing handlers still catch it, while
        /// callers can tell a refusal apart.
        /// </summary>
        public RouterSignInRejectedException(string message) : base(message) { }
    }
}
