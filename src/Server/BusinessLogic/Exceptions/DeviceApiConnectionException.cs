/*
 * Defines an exception that always wraps a causing exception alongside a message.
 */
using System;

namespace Server.BusinessLogic.Exceptions
{
    public class DeviceApiConnectionException : Exception
    {
        public DeviceApiConnectionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
