/*
 * An exception whose ToString returns only its message, with no type name or stack trace.
 */
using System;

namespace Jalvotec.Droid
{
    public class UserInputException : Exception
    {
        public UserInputException(string message):base(message) {} 

        public override string ToString()
        {
            return Message;
        }
    }
}
