/*
 * Login outcome from ValidateLogin; ErrorMessage is set only on failure.
 */
using Newtonsoft.Json;

namespace AlveNex.Models
{
    public class LoginResult
    {
      
        public bool IsSucceed { get; set; }
        public string ErrorMessage { get; set; }
    }
}
