/*
 * Checks two pieces of the Fclp parser. ParsedOptionFactory must split a raw argument into prefix,
 * key and suffix. CommandLineOptionValidator must check a new option's names, then compare them
 * with the parser's existing options under its case rule. The validator sees the parser only
 * through the Parser stub, whose Setup and Parse members throw, so only Options and
 * IsCaseSensitive may be read. Validate never adds to Added, so every duplicate check compares
 * against "v"/"verbose" alone.
 */
using System;
using System.Collections.Generic;
using Fclp;
using Fclp.Internals;
using Fclp.Internals.Parsing;
using Fclp.Internals.Validators;
using Xunit;

public class FclpTests
{
    /// <summary>
    /// The caller's parser, as much of it as the validators read: its options and case rule.
    /// </summary>
    class Parser : IFluentCommandLineParser
    {
        public List<ICommandLineOption> Added = new List<ICommandLineOption>();
        public IEnumerable<ICommandLineOption> Options { get { return Added; } }
        public bool IsCaseSensitive { get; set; }
        public IHelpCommandLineOption HelpOption { get; set; }
        public ICommandLineOptionFluent<T> Setup<T>(char shortOption, string longOption) { throw new NotSupportedException(); }
        public ICommandLineOptionFluent<T> Setup<T>(string shortOption, string longOption) { throw new NotSupportedException(); }
        public ICommandLineOptionFluent<T> Setup<T>(char shortOption) { throw new NotSupportedException(); }
        public ICommandLineOptionFluent<T> Setup<T>(string longOption) { throw new NotSupportedException(); }
        public IHelpCommandLineOptionFluent SetupHelp(params string[] helpArgs) { throw new NotSupportedException(); }
        public ICommandLineParserResult Parse(string[] args) { throw new NotSupportedException(); }
    }

    class Option : ICommandLineOption
    {
        /// <summary>
        /// An option here is only its two names. A null or empty name counts as absent.
        /// </summary>
        public Option(string short_name, string long_name) { ShortName = short_name; LongName = long_name; }
        public string ShortName { get; }
        public string LongName { get; }
        public bool HasShortName { get { return !string.IsNullOrEmpty(ShortName); } }
        public bool HasLongName { get { return !string.IsNullOrEmpty(LongName); } }
        public bool IsRequired { get { return false; } }
        public string Description { get { return null; } }
        public bool HasCallback { get { return false; } }
        public bool HasAdditionalArgumentsCallback { get { return false; } }
        public bool HasDefault { get { return false; } }
        public Type SetupType { get { return typeof(string); } }
        public void Bind(ParsedOption value) { }
        public void BindDefault() { }
    }

    [Fact]
    public void ParsedOptionFactory_SplitsPrefixKeyAndSuffix()
    {
        var name = ParsedOptionFactory.Create("--name");
        // The key has the prefix removed, and Suffix is null when the key does not end in + or -.
        Assert.Equal(("--name", "--", "name", null), (name.RawKey, name.Prefix, name.Key, name.Suffix));
        var debug = ParsedOptionFactory.Create("/debug+");
        // The key keeps its trailing "+", and that sign is also reported as the suffix.
        Assert.Equal(("/", "debug+", "+"), (debug.Prefix, debug.Key, debug.Suffix));
        var v = ParsedOptionFactory.Create("-v-");
        Assert.Equal(("-", "v-", "-"), (v.Prefix, v.Key, v.Suffix));
        // A result built from nulls must still give an empty, non-null ParsedOptions.
        Assert.Empty(new ParserEngineResult(null, null).ParsedOptions);
    }

    [Fact]
    public void CommandLineOptionValidator_NamesThenDuplicates()
    {
        var parser = new Parser { IsCaseSensitive = true };
        parser.Added.Add(new Option("v", "verbose"));
        var validator = new CommandLineOptionValidator(parser);

        validator.Validate(new Option("o", "output"));
        // With case sensitivity, "V"/"Verbose" differ from "v"/"verbose" and are accepted.
        validator.Validate(new Option("V", "Verbose"));
        // These are rejected for having no name, a space, "=", ":", a leading "-" or a leading
        // "/".
        foreach (var bad in new[] { new Option(null, ""), new Option("a b", null), new Option(null, "key=value"), new Option(null, "time:s"), new Option("-x", null), new Option(null, "/path") })
            Assert.Throws<InvalidOptionNameException>(() => validator.Validate(bad));
        Assert.Throws<OptionAlreadyExistsException>(() => validator.Validate(new Option("v", "other")));
        // A bad name is reported before the duplicate check.
        Assert.Throws<InvalidOptionNameException>(() => validator.Validate(new Option("v", "ver bose")));

        parser.IsCaseSensitive = false;
        // Without case sensitivity, "VERBOSE" clashes with "verbose", and the message is the name
        // as the new option gave it.
        var ex = Assert.Throws<OptionAlreadyExistsException>(() => validator.Validate(new Option("x", "VERBOSE")));
        Assert.Equal("VERBOSE", ex.Message);
    }
}
