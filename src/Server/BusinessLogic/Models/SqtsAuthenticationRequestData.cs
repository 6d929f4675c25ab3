/*
 * Wraps the credentials sent in an SQTS authentication request.
 */
using System;

namespace Server.BusinessLogic.Models
{
    [Serializable]
    public class SqtsAuthenticationRequestData
    {
        public Credentials Credentials { get; set; }
    }
}
