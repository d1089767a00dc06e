using System;

namespace LORVIDEX.Core.EyeSuite.Analysis
{
    /// <summary>
    /// An exam too incomplete to prepare a printout from.
    /// </summary>
    public sealed class EyeSuiteIncompleteExamException : NotSupportedException
    {
        public EyeSuiteIncompleteExamException(string message) : base(message)
        {
        }
    }
}
