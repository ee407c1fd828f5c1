using System;
using System.Runtime.Serialization;

namespace Fclp
{
    /// <summary>
    ///     Exception raised when two identical command line options are added
    /// </summary>
    [Serializable]
    public class OptionAlreadyExistsException : Exception
    {
        /// <summary>
        ///     Constructor for <see cref="OptionAlreadyExistsException" />
        /// </summary>
        public OptionAlreadyExistsException()
        {
        }

        /// <summary>
        ///     Constructor for <see cref="OptionAlreadyExistsException" />
        /// </summary>
        public OptionAlreadyExistsException(string optionName)
            : base(optionName)
        {
        }

        /// <summary>
        ///     Constructor for <see cref="OptionAlreadyExistsException" />
        /// </summary>
        public OptionAlreadyExistsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        ///     Constructor for <see cref="OptionAlreadyExistsException" />
        /// </summary>
        public OptionAlreadyExistsException(string optionName, Exception innerException)
            : base(optionName, innerException)
        {
        }
    }
}
