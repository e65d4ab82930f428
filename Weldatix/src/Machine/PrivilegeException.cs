/*
 * Defines an exception type whose two constructors only forward an optional message to Exception.
 */
using System;

namespace Weldatix.Machine
{
    public class PrivilegeException : Exception
    {
        public PrivilegeException()
            : base()
        { }
        public PrivilegeException(string message)
            : base(message)
        {

        }
    }
}
