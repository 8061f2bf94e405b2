using System;

namespace Motif.Ops
{
    /// <summary>An error the bridge replies with as <c>{ ok: false, error: { code, message } }</c>.</summary>
    internal sealed class HostException : Exception
    {
        public HostException(string code, string message) : base(message)
        {
            Code = code;
        }

        /// <summary>bad_args, forbidden, not_found, unknown_op or failed.</summary>
        public string Code { get; }
    }
}
