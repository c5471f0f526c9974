/*
 * An exception type used only inside its assembly, created with or without a message.
 */
namespace Zensavex.CRM.Internal.Provider
{
    using System;

    internal class CRMServiceException : Exception
    {
        public CRMServiceException()
        {
        }

        public CRMServiceException(string message) : base(message)
        {
        }
    }
}
