/*
 * Abstract base exception for network errors that stores a protocol code, protocol message and
 * status in the exception's Data dictionary instead of fields. Subclasses set these through
 * protected setters and callers read them back; Status falls back to UnknownError when nothing of
 * its enum type is stored.
 */
namespace ComponentPro.Net
{
    using System;
    using System.Runtime.Serialization;
    using System.Security.Permissions;

    public abstract class NetworkException : Exception
    {

        /// <summary>
        /// Passes a null inner exception to the two-argument constructor.
        /// </summary>
        public NetworkException(string message)
            : this(message, null)
        {

        }

        public NetworkException(string message, Exception innerException)
            : base(message, innerException)
        {

        }
        protected NetworkException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public string ProtocolCode
        {
            get
            {
                // Yields null when the key is absent or holds a non-string.
                return this.Data["ProtocolCode"] as string;

            }
            protected set
            {
                this.Data["ProtocolCode"] = value;
            }
        }

        public string ProtocolMessage
        {
            get
            {
                return this.Data["ProtocolMessage"] as string;
            }
            protected set
            {
                this.Data["ProtocolMessage"] = value;
            }
        }

        public NetworkExceptionStatus Status
        {
            get
            {
                object status = this.Data["Status"];

                // The type test keeps a missing or foreign value from failing the unbox.
                if (status is NetworkExceptionStatus)
                {
                    return (NetworkExceptionStatus)status;
                }
                return NetworkExceptionStatus.UnknownError;
            }
            protected set
            {
                this.Data["Status"] = value;
            }
        }
    }
}
