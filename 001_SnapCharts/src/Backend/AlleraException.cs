using System;
using System.Collections.Generic;

namespace Backend
{
    /// <summary>
    /// A call to the account service that failed; Errors holds the error codes the service gave
    /// (such as "password_wrong" or "user_missing"), or the error text when it gave none.
    /// </summary>
    public class AlleraException : Exception
    {
        public List<string> Errors = new List<string>();

        public AlleraException(string message)
            : base(message)
        {
        }

        public AlleraException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// True when any error holds the text, ignoring case, so a broad word such as "Password"
        /// also matches the codes that carry it ("password_invalid").
        /// </summary>
        public bool Contains(string errorCode)
        {
            if (Errors == null)
            {
                return false;
            }
            foreach (var error in Errors)
            {
                if (error != null && error.IndexOf(errorCode, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
