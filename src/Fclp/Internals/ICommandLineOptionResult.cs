namespace Fclp.Internals
{
    /// <summary>
    ///     An option made by <see cref="ICommandLineOptionFactory" />: the option the parser keeps,
    ///     and the fluent interface that configures it
    /// </summary>
    public interface ICommandLineOptionResult<T> : ICommandLineOption, ICommandLineOptionFluent<T>
    {
    }

    /// <summary>
    ///     A help option made by <see cref="ICommandLineOptionFactory" />: the option the parser
    ///     keeps, and the fluent interface that configures it
    /// </summary>
    public interface IHelpCommandLineOptionResult : IHelpCommandLineOption, IHelpCommandLineOptionFluent
    {
    }
}
