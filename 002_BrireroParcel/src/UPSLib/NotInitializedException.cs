using System;

namespace Brirero.Parcel.UPSLib
{
    /// <summary>
    /// A request was made on an object that is not (or no longer) initialized.
    /// </summary>
    public class NotInitializedException : Exception
    {
        public NotInitializedException()
            : base("The object is not initialized.")
        {
        }
    }
}
