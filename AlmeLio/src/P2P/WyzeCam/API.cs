// Stand-in: the camera vendor's cloud account service (sign-in and the account's camera list)
// is not rebuilt here. Login answers with an error, so the p2p discovery lists no cameras.
using System.Collections.Generic;
using System.Threading.Tasks;
using AlmeLio.P2P.WyzeCam.Models;

namespace AlmeLio.P2P.WyzeCam
{
    /// <summary>
    /// The vendor cloud account behind the p2p cameras: sign-in and the cameras of the account.
    /// </summary>
    public static class API
    {
        /// <summary>
        /// Signs in to the account. The answer carries an access token, or an error code above 0
        /// with its description.
        /// </summary>
        public static Task<LoginResponse> Login(string username, string password, string p2pid, string p2pkey, string verificationCode)
        {
            return Task.FromResult(new LoginResponse { errorCode = 1, description = "The camera vendor's cloud sign-in is not available on this server" });
        }

        /// <summary>The cameras of a signed-in account.</summary>
        public static Task<List<WyzeCamera>> GetCameraList(LoginResponse login)
        {
            return Task.FromResult(new List<WyzeCamera>());
        }
    }
}

namespace AlmeLio.P2P.WyzeCam.Models
{
    public class LoginResponse
    {
        public int errorCode { get; set; }
        public string description { get; set; }
        public string access_token { get; set; }
    }

    public class WyzeCamera
    {
        public string nickname { get; set; }
        public string mac { get; set; }
    }
}
