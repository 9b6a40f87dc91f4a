/*
 * Exception subclass built only from a message plus the inner exception passed to the base.
 */
using System;

namespace BelraNo.Dataview.Exceptions
{
    public class DVSaveException : Exception
    {
        public DVSaveException(string msg, Exception ex) : base(msg, ex)
        {
        }
    }
}
