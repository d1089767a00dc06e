// Stand-in for the Azure Mobile Services SDK's MobileServiceUser (not served here): who the client acts for, and the
// token it sends in X-ZUMO-AUTH.
namespace Microsoft.WindowsAzure.MobileServices
{
    public class MobileServiceUser
    {
        public MobileServiceUser(string userId)
        {
            UserId = userId;
        }

        public string UserId { get; set; }
        public string MobileServiceAuthenticationToken { get; set; }
    }
}
