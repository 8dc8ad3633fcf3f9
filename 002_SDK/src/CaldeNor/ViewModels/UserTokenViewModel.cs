/*
 * Token response that GetUserToken and GetRefreshToken deserialize; SecureStoreUserToken stores
 * AccessToken and, if set, RefreshToken.
 */
namespace CaldeNor.ViewModels
{
    public class UserTokenViewModel
    {
        public string AccessToken { get; set; }

        public string IdToken { get; set; }

        public string RefreshToken { get; set; }

        public long ExpiresIn { get; set; }
    }
}
