/*
 * Exception subclass whose only constructor requires a message and the underlying exception it
 * wraps.
 */
using System;

namespace BelraNo.Dataview.Exceptions
{
    public class DVDeleteException : Exception
    {
        public DVDeleteException(string msg, Exception ex) : base(msg, ex)
        {
        }
    }
}
