// Stand-in for the Azure Mobile Services SDK's MobileServiceInvalidOperationException (not served here): a request the
// service refused; Response is the service's answer (its body kept readable).
using System;
using System.Net.Http;

namespace Microsoft.WindowsAzure.MobileServices
{
    public class MobileServiceInvalidOperationException : InvalidOperationException
    {
        public MobileServiceInvalidOperationException(string message, HttpResponseMessage response)
            : base(message)
        {
            Response = response;
        }

        public HttpResponseMessage Response { get; private set; }
    }
}
