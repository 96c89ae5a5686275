/*
 * Extension that decides whether a network credential lacks usable login data.
 */
using System.Net;

namespace AlmeLio.Onvif
{
    public static class NetworkCredentialExtensions
    {
        public static bool IsEmpty(this NetworkCredential networkCredential)
        {
            // An empty password string still counts as present; only a null password makes it
            // empty.
            if (networkCredential == null ||
                    string.IsNullOrEmpty(networkCredential.UserName) ||
                    networkCredential.Password == null)
                return true;

            return false;
        }
    }
}
