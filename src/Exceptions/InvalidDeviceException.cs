/*
 * Thrown by GetToken when the login reply is 403 Forbidden.
 */
using System;

namespace AlveNex.Exceptions
{
    public class InvalidDeviceException : Exception
    {
        public InvalidDeviceException()
        {
        }
    }
}
