/*
 * Thrown by GetToken when the login reply is 401 Unauthorized.
 */
using System;

namespace AlveNex.Exceptions
{
    public class InvalidLoginException : Exception
    {
        public InvalidLoginException()
        {
        }
    }
}
