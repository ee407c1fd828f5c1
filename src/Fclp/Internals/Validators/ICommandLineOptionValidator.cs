namespace Fclp.Internals.Validators
{
    /// <summary>
    ///     A rule that a command line option must pass before it is added to the parser
    /// </summary>
    public interface ICommandLineOptionValidator
    {
        /// <summary>
        ///     Throws when <paramref name="commandLineOption" /> breaks the rule
        /// </summary>
        void Validate(ICommandLineOption commandLineOption);
    }
}
