using System;
using System.Net.Http.Headers;
using System.Text;

namespace Telvonex.BodyWornLive
{
    /// <summary>
    /// The credentials sent with every request to a signaling server.
    /// </summary>
    public class Authentication
    {
        private readonly AuthenticationHeaderValue _headerValue;

        private Authentication(AuthenticationHeaderValue headerValue)
        {
            _headerValue = headerValue;
        }

        /// <summary>
        /// Basic authorization; an empty username is allowed, e.g. when the password is an API key.
        /// </summary>
        public static Authentication WithUsernamePassword(string username, string password)
        {
            var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}"));
            return new Authentication(new AuthenticationHeaderValue("Basic", credentials));
        }

        internal AuthenticationHeaderValue ToHeaderValue()
        {
            return _headerValue;
        }
    }
}
