/*
 * An exception that carries only a message and adds no members.
 */
using System;

namespace Torlalor.UpdateManager.Errors
{
    public class NoActiveUserException : Exception
    {
        public NoActiveUserException(String message) : base(message)
        {
        }
    }
}
