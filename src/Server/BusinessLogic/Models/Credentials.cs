/*
 * Serializable holder of login fields; the communicator fills only Username and Password before
 * serializing it to JSON.
 */
using System;

namespace Server.BusinessLogic.Models
{
    [Serializable]
    public class Credentials
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public string Pin { get; set; }

        public string CardId { get; set; }

        public string CardActivationCode { get; set; }

        public string MobileTerminalToken { get; set; }
    }
}
