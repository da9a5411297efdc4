/*
 * Logs a user in through the web API and keeps the session in App's static fields: the token, the
 * current user, and the credentials that the API layer reuses to renew an expired token. Failures
 * come back as a LoginResult with a Danish message instead of an exception. The one shared
 * instance is created lazily on first access.
 */
using AlveNex.Exceptions;
using AlveNex.Models;
using AlveNex.Services;
using System;
using System.Threading.Tasks;

namespace AlveNex.BusinessLogic
{
    public class LoginManager
    {
        public static LoginManager _instance;
        private LoginManager()
        {
        }

        public static LoginManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new LoginManager();
                }
                return _instance;
            }
        }


        public async Task<LoginResult> ValidateLogin(string username, string password)
        {
            try
            {
                var webApi = new QuavizaWebApi();

                // The token must be in App.JWT before GetCurrentUser runs, because that call
                // builds its Bearer header from it.
                App.JWT = await webApi.GetToken(username, password);

                App.User = await webApi.GetCurrentUser();

                App.Username = username;
                App.Password = password;

                return new LoginResult { IsSucceed = true };
            }
            catch (InvalidDeviceException)
            {
                return new LoginResult { IsSucceed = false, ErrorMessage = "Enhed ikke godkendt i Quaviza" };
            }
            catch (InvalidLoginException)
            {
                return new LoginResult { IsSucceed = false, ErrorMessage = "Ugyldigt login" };
            }
            catch
            {
                return new LoginResult { IsSucceed = false, ErrorMessage = "Ukendt fejl" };
            }
        }
    }
}
