using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Linq;

namespace Fclp
{
    /// A builder class that enforces the user familiar syntax of Command.
    /// @brief
    /// A builder class to expose a structured way of creating new command line options.
    /// @tparam TProperty
    /// The type of the object property being built.
    public  interface ICommandLineOptionBuilderFluent<TProperty>
    {
        // @brief
        // Configures the parser option with the specified short and long names.
        // @details
        // You are free to interpret the short and long names that are used in your application.
        // Any string can be used; however single letters are usually used for the short option. This method will
        // set name provided as both the short and long name.
        //
        // There is no implicit support for any other user interface representation such as Unix commands that are configured like /s or -v verbose.
        // @param shortOption
        // The character representing the short option of the parser configured option.
        // @param longOption
        // The string representing the long option of the parser configured option.
        // @return
        // A fluent interface that allows additional commands that configure the parser further.
        ICommandLineOptionFluent<TProperty> As(char shortOption, string longOption);

        // @brief
        // Configures the parser option with the specified short name.
        // @param shortOption
        // The character representing the short option of the parser configured option.
        // @return
        // A fluent interface that allows additional commands that configure the parser further.
        ICommandLineOptionFluent<TProperty> As(char shortOption);

        // @brief
        // Configures the parser option with the specified long name.
        // @param longOption
        // The string representing the long option of the parser configured option.
        // @return
        // A fluent interface that allows additional commands that configure the parser further.
        ICommandLineOptionFluent<TProperty> As(string longOption);
    }

    /// <summary>
    /// Returned by Setup&lt;T&gt; on IFluentCommandLineParser and by As on the builder interface:
    /// an option is named first and configured here. Every method returns this same interface, so
    /// the calls chain in any order and each one is optional. T is the option's value type. The
    /// default given to SetDefault and the value passed to Callback are both of type T, so a
    /// default of the wrong type fails at compile time, not at parse time. Required makes a missing
    /// option an entry in ICommandLineParserResult.Errors. As HasErrors describes, exceptions
    /// thrown by a callback are collected there as well. CaptureAdditionalArguments gives its
    /// callback the extra arguments as a plain sequence of strings.
    /// </summary>
    public interface ICommandLineOptionFluent<T>
    {
        // @brief
        // Configures the parser option with the specified description.
        // @param description
        // The description to display in the console help page for the parser option.
        // @return
        // A fluent interface that allows additional commands that configure the parser further.
        ICommandLineOptionFluent<T> WithDescription(string description);

        // @brief
        // Configures the parser option to be flagged as required. If the option is not provided during parsing an error
        // will be created and accessible via the parser result.
        // @return
        // A fluent interface that allows additional commands that configure the parser further.
        ICommandLineOptionFluent<T> Required();

        // @brief
        // Uses the provided callback method when the option is successfully parsed.
        // @param callback
        // A methods to perform when the option is successfully parsed.
        // @return
        // A fluent interface that allows additional commands that configure the parser further.
        ICommandLineOptionFluent<T> Callback(System.Action<T> callback);

        // @brief
        // Sets the default value of the option when it is not provided in the arguments that are parsed.
        // @param value
        // The desired default value.
        // @return
        // A fluent interface that allows additional commands that configure the parser further.
        ICommandLineOptionFluent<T> SetDefault(T value);

        // @brief
        // Captures any additional arguments than is not captured by an existing parsers.
        // @param callback
        // A callback with a first argument string of the key and the second argument a string of the value parsed from and additional argument.
        // @return
        // A fluent interface that allows additional commands that configure the parser further.
        ICommandLineOptionFluent<T> CaptureAdditionalArguments(System.Action<IEnumerable<string>> callback);
    }

    /// <summary>
    /// Builds the help text from a set of configured options and is plugged in through
    /// IHelpCommandLineOptionFluent.WithCustomFormatter. An option may have only a short name, from
    /// Setup&lt;T&gt;(char), or only a long one, from Setup&lt;T&gt;(string) or a null longOption.
    /// An implementation should therefore check HasShortName and HasLongName before printing either
    /// name. Description holds the text given to WithDescription. IsRequired, HasDefault and
    /// SetupType are there for marking required options, defaults and value types in the output.
    /// </summary>
    public interface ICommandLineOptionFormatter
    {
        /// <summary>
        /// Formats the list of options and returns a string representation.
        /// </summary>
        /// <param name="options">A list of existing command line options.</param>
        /// <returns>A string representing the options in a human readable format.</returns>
        string Format(IEnumerable<Internals.ICommandLineOption> options);
    }

    /// @brief
    /// Interface to represent a single error context.
    /// @details
    /// This serves two purposes, firstly this provides a middle man that is independent from the parsing implementation, thus removing unnecessary
    /// dependencies between different systems. Secondly this provides a single object to pass to the error formatter to allow customisation of
    /// various outputs such as the UI error text or logging.
    public  interface ICommandLineParserError
    {
        /// @brief
        /// The command line option that the error is associated with.
        /// @return 
        /// A command line option that the error is associated with.
        Internals.ICommandLineOption Option { get; }
    }

    /// @brief
    /// A general parsing error formatter that is used to display errors in a prepared UI text string.
    /// @details
    /// Called from the ICommandLineParserResult it will aggregate the errors into a single user
    /// friendly string. This is useful for quick feedback when displaying console output.
    public interface ICommandLineParserErrorFormatter
    {
        /// @brief
        /// Produces a user friendly error text for a single error instance.
        /// @param parserError
        /// The error to produce user error text for.
        /// @return
        /// The users a user friendly error text for a single error instance.
        string Format(ICommandLineParserError parserError);
        
        /// @brief
        /// Produces a user friendly error text for an aggregation of errors.
        /// @param parserErrors
        /// The collection of errors to aggregate and produce user error text for.
        /// @return
        /// A user friendly error text for an aggregation of errors.
        string Format(IEnumerable<ICommandLineParserError> parserErrors);
    }

    /// @brief
    /// The result of argument parsing.
    public interface ICommandLineParserResult
    {
        /// @brief
        /// @details
        /// Firstly errors can be produced as a result of missing required parameters. Secondly errors can be the result of parser callback actions
        /// throwing exceptions, both of which are captured an exposed via this collection.
        /// @return
        /// Whether this collection of errors is empty.
        bool HasErrors { get; }

        /// @brief
        /// Whether a help option was called during arguments parsing.
        /// @return
        /// Whether a help option was called during arguments parsing.
        bool HelpCalled { get; }

        /// @brief
        /// Denotes if the arguments passed to the program are null or 0-length.
        /// @return
        /// True when args is null or 0-length; otherwise, false.
        /// @seealso
        /// https://github.com/fclp/fluent-command-line-parser/issues/49
        bool EmptyArgs { get; }

        /// @brief
        /// Gets the users friendly error text to display when outputting errors.
        /// @return 
        /// The users friendly error text to display when outputting errors.
        string ErrorText { get; }
 
        /// @brief
        /// Any errors that have occurred when configuring the parser or parsing the arguments.
        /// @return
        /// Collection of errors that have occurred when configuring the parser or parsing.
        IEnumerable<ICommandLineParserError> Errors { get; }

        /// @brief
        /// Any options found that where not configured by the parser being used.
        /// @return
        /// Any options found that where not configured by the parser being used.
        IEnumerable<KeyValuePair<string,string>> AdditionalOptionsFound { get; }

        /// @brief
        /// The options that where not configured by the parser being used.
        /// @return
        /// The options that where not configured by the parser being used.
        IEnumerable<Internals.ICommandLineOption> UnMatchedOptions { get; }
    }

    /// The main application parser interface.
    public interface IFluentCommandLineParser
    {
        /// @brief
        /// Sets up a new option of Type T.
        /// @param shortOption
        /// The string representing the short option name.
        /// @param longOption
        /// The string representing the long option name. To omit a longOption, specify null.
        /// @return
        /// A fluent interface to allow additional configuration of the relevant parser option.
        ICommandLineOptionFluent<T> Setup<T>(char shortOption, string longOption);

        /// @brief
        /// Will be removed in version 2.0.0.
        /// @details
        /// To specify a parameter that has both a short and long option, please use the new overload
        /// that takes a char as the first argument.
        /// @deprecated
        /// Deprecated: Multi-character short options will no longer be supported in version 2.0.0.
        /// @param shortOption
        /// The string representing the short option name.
        /// @param longOption
        /// The string representing the long option name. To omit a longOption, specify null.
        /// @return
        /// A fluent interface to allow additional configuration of the relevant parser option.
         [Obsolete("Use new overload Setup<T>(char, string) to specify both a short and long option name instead.")] 
         ICommandLineOptionFluent<T> Setup<T>(string shortOption, string longOption);

        /// @brief
        /// Sets up a new option of Type T.
        /// @param shortOption
         /// The character representing the short option name.
         /// This creates an options whose value can be set by specifying -shortOption.
        /// @return
        /// A fluent interface to allow additional configuration of the relevant parser option.
         ICommandLineOptionFluent<T> Setup<T>(char shortOption);

        /// @brief
        /// Sets up a new option of Type T.
        /// @param longOption
        /// The string representing the long option name. To omit a longOption, specify null.
        /// @return
        /// A fluent interface to allow additional configuration of the relevant parser option.
         ICommandLineOptionFluent<T> Setup<T>(string longOption);

        /// @brief
        /// Sets up and configures a help option.
        /// @details 
        /// Defaults to, -? -help /?.
        /// @param helpArgs
        /// An array of help arguments that will be used to test parsing to trigger the help display.
        /// Each of these arguments will fall back to being treated as short options. For example,
        /// -? and -help will be treated as the short options ? and help.
        /// @return
        /// A fluent interface to allow additional configuration of the relevant parser option.
        IHelpCommandLineOptionFluent SetupHelp(params string[] helpArgs);

        /// @brief
        /// Takes the args arguments that were presented and uses them to configure the parser that this interface was created through.
        /// @param args
        /// for most .net applications this is the args argument passed to Main(string[] args).
        /// @return
        /// The result of the parse operation.
        ICommandLineParserResult Parse(string[] args);

        /// @brief
        /// Gets the current collection of configured command line options.
        /// @return 
        /// The current collection of configured command line options.
        IEnumerable<Internals.ICommandLineOption> Options { get; }

        /// @brief Accessor for the currently configured help option.
        /// @details
        /// Each of the IFluentCommandLineParser interfaces has this property. This allows
        /// an option to be provided for display the help information. Any options choosen
        /// to be displayed in the generated help text will be parsed and CommandLineOption
        /// will be responsible for the injection support of the specified value into the
        /// instance of TOption.
        Internals.IHelpCommandLineOption HelpOption { get; set; }

        /// @brief Whether the parser is set to be case sensitive.
        /// @return Whether long name options are case sensitive.
        bool IsCaseSensitive { get; set; }
    }

    /// @brief
    /// The main application parser interface.
    /// @tparam TBuildType
    /// The type of the object that CommandLineParser will configure and for which command line options will be parsed.
    public interface IFluentCommandLineParser<TBuildType> where TBuildType : new()
    {
        /// @brief
        /// Creates and returns the built object based on the parsed args.
        /// @return
        /// The build object based on the parsed args.
        TBuildType Object { get; }

        /// @brief
        /// Configures a build operation to set a string value via the supplied property.
        /// @param propertyPicker
        /// A expression that allows construction of the object to store the parsed value.
        /// @tparam TProperty
        /// 
        /// @return
        /// Expose a fluent interfaces so that additional methods can be chained.
        ICommandLineOptionBuilderFluent<TProperty> Setup<TProperty>(Expression<Func<TBuildType, TProperty>> propertyPicker);

        /// @brief
        /// Takes the args arguments that were presented and uses them to configure the parser that this interface was created through.
        /// @param args
        /// for most .net applications this is the args argument passed to Main(string[] args).
        /// @return
        /// The result of the parse operation.
        ICommandLineParserResult Parse(string[] args);

        /// @brief
        /// Sets up and configures a help option.
        /// @param helpArgs
        /// An array of help arguments that will be used to test parsing to trigger the help display.
        /// For example, -? and -help will be treated as the short options ? and help.
        /// @details
        /// Defaults to, -? -help /?.
        /// @return 
        /// A fluent interface to allow additional configuration of the relevant parser option.
        IHelpCommandLineOptionFluent SetupHelp(params string[] helpArgs);

        /// @brief
        /// Whether the options are case sensitive or not, inherited from IgnoreCase by default.
        /// @return Whether the options are case sensitive or not.
        bool IsCaseSensitive { get; set; }

        /// @brief
        /// Gets the current collection of configured command line options.
        /// @return 
        /// The current collection of configured command line options.
        IEnumerable<Internals.ICommandLineOption> Options { get; }
    }

    /// <summary>
    /// Returned by SetupHelp on both parser interfaces; every method returns this same interface,
    /// so the calls chain. The Action&lt;string&gt; callback receives the generated help text, with
    /// any WithHeader text as its prefix. The parameterless callback only signals that help was
    /// requested. WithCustomFormatter replaces the formatter that builds that text from the
    /// options. UseForEmptyArgs makes null or zero-length args trigger help. The result's EmptyArgs
    /// reports that case, and HelpCalled reports that help was triggered.
    /// </summary>
    public interface IHelpCommandLineOptionFluent
    {
        /// @brief
        /// A callback method that can be defined to be passed the generated help text.
        /// @param callback
        /// A callback method that can implemented to do something with the generated help text, i.e. Console.WriteLine.
        /// @return
        /// A fluent interface to allow additional configuration of the relevant parser option.
        IHelpCommandLineOptionFluent Callback(Action<string> callback);

        /// @brief
        /// A callback method that can be called when help is requested.
        /// @param callback
        /// A callback method that can implemented to do something when help is requested.
        /// @return
        /// A fluent interface to allow additional configuration of the relevant parser option.
        IHelpCommandLineOptionFluent Callback(Action callback);

        /// @brief
        /// Overrides the default help string formatter with a custom implementation.
        /// @param formatter
        /// A custom object that implements ICommandLineOptionFormatter.
        /// @return
        /// A fluent interface to allow additional configuration of the relevant parser option.
        IHelpCommandLineOptionFluent WithCustomFormatter(ICommandLineOptionFormatter formatter);

        /// @brief
        /// Adds a header that will be prefixed to the generated help text.
        /// @param header
        /// The string to use in the header.
        /// @return
        /// A fluent interface to allow additional configuration of the relevant parser option.
        IHelpCommandLineOptionFluent WithHeader(string header);

        /// @brief
        /// If true then the help option will be used when no, or empty arguments are passed to the handler.
        /// @details
        /// This is useful if you prefer to return help when the user starts your application with no
        /// arguments rather than defaulting to the intended behaviour.
        /// @return
        /// A fluent interface to allow additional configuration of the relevant parser option.
        IHelpCommandLineOptionFluent UseForEmptyArgs();
    }

    namespace Internals
    {
        /// @brief
        /// Represents a single command line option.
        public interface ICommandLineOption
        {
            /// @brief
            /// Whether the option is required.
            bool IsRequired { get; }

            /// @brief
            /// The description of the option.
            string Description { get; }

            /// @brief
            /// Binds the specified parsed option to this option.
            /// @param value
            /// The parsed option to bind.
            void Bind(Parsing.ParsedOption value);

            /// @brief
            /// Binds the default value of the option.
            void BindDefault();

            /// @brief
            /// The short name of the option.
            string ShortName { get; }

            /// @brief
            /// The long name of the option.
            string LongName { get; }

            /// @brief
            /// Whether the option has a long name.
            bool HasLongName { get; }

            /// @brief
            /// Whether the option has a short name.
            bool HasShortName { get; }

            /// @brief
            /// Whether the option has a callback.
            bool HasCallback { get; }

            /// @brief
            /// Whether the option has a callback for additional arguments.
            bool HasAdditionalArgumentsCallback { get; }

            /// @brief
            /// Whether the option has a default value.
            bool HasDefault { get; }

            /// @brief
            /// The type of the value the option sets up.
            Type SetupType { get; }
        }

        /// @brief
        /// Factory that creates command line options.
        public interface ICommandLineOptionFactory
        {
            /// @brief
            /// Creates a new option with the specified short and long names.
            ICommandLineOptionResult<T> CreateOption<T>(string shortName, string longName);

            /// @brief
            /// Creates a new help option with the specified help arguments.
            IHelpCommandLineOptionResult CreateHelpOption(string[] helpArgs);
        }

        /// @brief
        /// Represents the option used to show help.
        public interface IHelpCommandLineOption
        {
            /// @brief
            /// Determines whether help should be shown for the parsed options.
            bool ShouldShowHelp(IEnumerable<Parsing.ParsedOption> parsedOptions, StringComparison comparisonType);

            /// @brief
            /// Shows the help for the specified options.
            void ShowHelp(IEnumerable<ICommandLineOption> options);
        }
    }
}
