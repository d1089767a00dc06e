using System;
using System.IO;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>An Optos file did not read steadily within the bounded wait (Optos was still writing it).</summary>
    public sealed class OptosLocalMirrorTimeoutException : IOException
    {
        public OptosLocalMirrorTimeoutException(string message)
            : base(message)
        {
        }

        public OptosLocalMirrorTimeoutException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
