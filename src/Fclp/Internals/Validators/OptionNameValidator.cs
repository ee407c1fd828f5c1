using System;
using System.Linq;

namespace Fclp.Internals.Validators
{
    /// <summary>
    ///     Validates that the option names can be read back from the command line: an option needs
    ///     a short or a long name; a name may hold no whitespace and no value assignment character
    ///     (the argument is split there), and may not start with an option prefix (the parser cuts
    ///     the prefix from the front of the key).
    /// </summary>
    public class OptionNameValidator : ICommandLineOptionValidator
    {
        /// <summary>
        ///     Validate the names of <paramref name="commandLineOption" />
        /// </summary>
        /// <param name="commandLineOption">The command line option to validate</param>
        public void Validate(ICommandLineOption commandLineOption)
        {
            if (String.IsNullOrEmpty(commandLineOption.ShortName) && String.IsNullOrEmpty(commandLineOption.LongName))
                throw new InvalidOptionNameException("The option has neither a short nor a long name");

            ValidateName(commandLineOption.ShortName);
            ValidateName(commandLineOption.LongName);
        }

        private static void ValidateName(string name)
        {
            if (String.IsNullOrEmpty(name)) return;

            if (name.Contains(SpecialCharacters.Whitespace) || name.IndexOfAny(SpecialCharacters.ValueAssignments) != -1)
                throw new InvalidOptionNameException(name);

            if (SpecialCharacters.OptionPrefix.Any(name.StartsWith))
                throw new InvalidOptionNameException(name);
        }
    }
}
