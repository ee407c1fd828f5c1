using System;
using System.Runtime.Serialization;

namespace Fclp
{
    /// <summary>
    ///     Exception raised when a command line option has an invalid name
    /// </summary>
    public class InvalidOptionNameException : Exception
    {
        /// <summary>
        ///     Constructor for <see cref="InvalidOptionNameException" />
        /// </summary>
        public InvalidOptionNameException()
        {
        }

        /// <summary>
        ///     Constructor for <see cref="InvalidOptionNameException" />
        /// </summary>
        public InvalidOptionNameException(string message)
            : base(message)
        {
        }

        /// <summary>
        ///     Constructor for <see cref="InvalidOptionNameException" />
        /// </summary>
        public InvalidOptionNameException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        ///     Constructor for <see cref="InvalidOptionNameException" />
        /// </summary>
        protected InvalidOptionNameException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
