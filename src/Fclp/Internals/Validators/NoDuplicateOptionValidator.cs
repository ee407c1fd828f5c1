using System;

namespace Fclp.Internals.Validators
{
    /// <summary>
    ///     Validate if option already exists
    /// </summary>
    public class NoDuplicateOptionValidator : ICommandLineOptionValidator
    {
        private readonly IFluentCommandLineParser _parser;

        /// <summary>
        ///     Instanziates of <see cref="NoDuplicateOptionValidator" />
        /// </summary>
        /// <param name="parser">Parser instance</param>
        public NoDuplicateOptionValidator(IFluentCommandLineParser parser)
        {
            if (parser == null)
                throw new ArgumentNullException("parser");

            _parser = parser;
        }

        /// <summary>
        ///     Defines string comparison rule
        /// </summary>
        private StringComparison ComparisonType
        {
            get
            {
                // Names are compared with the current culture. When the parser ignores case, "V"
                // and "v" count as the same option.
                return _parser.IsCaseSensitive
                           ? StringComparison.CurrentCulture
                           : StringComparison.CurrentCultureIgnoreCase;
            }
        }

        #region ICommandLineOptionValidator Members

        /// <summary>
        ///     Validate <paramref name="commandLineOption" />
        /// </summary>
        /// <param name="commandLineOption">Command line option to validate</param>
        public void Validate(ICommandLineOption commandLineOption)
        {
            // The new option is compared with every option already registered. Short names are
            // compared only with short names and long names with long names. An empty name on the
            // new option is not checked.
            foreach (var ocommandLineOption in _parser.Options)
            {
                if (!String.IsNullOrEmpty(commandLineOption.ShortName))
                {
                    ValuesAreEqual(commandLineOption.ShortName, ocommandLineOption.ShortName);
                }

                if (!String.IsNullOrEmpty(commandLineOption.LongName))
                {
                    ValuesAreEqual(commandLineOption.LongName, ocommandLineOption.LongName);
                }
            }
        }

        #endregion

        /// <summary>
        ///     Assert if the strings are equal
        /// </summary>
        /// <param name="value">Option name</param>
        /// <param name="otherValue">Option name</param>
        private void ValuesAreEqual(string value, string otherValue)
        {
            // Returns quietly when the names differ and throws on the first match.
            if (!string.Equals(value, otherValue, ComparisonType)) return;

            throw new OptionAlreadyExistsException(value);
        }
    }
}
