using System;

namespace LormeDor.Front.SevenRooms.Exceptions
{
    /// <summary>
    /// An error whose message is meant for the POS user; ExceptionHandler shows it as it is.
    /// </summary>
    public class UserException : Exception
    {
        public UserException(string message) : base(message)
        {
        }
    }
}
