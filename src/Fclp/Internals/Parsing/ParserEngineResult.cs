using System.Collections.Generic;

namespace Fclp.Internals.Parsing
{
    /// <summary>
    ///     Result of parser engine
    /// </summary>
    public class ParserEngineResult
    {
        /// <summary>
        ///     Create a immutable instance of <see cref="ParserEngineResult" />
        /// </summary>
        /// <param name="parsedOptions">Option that where parsed during working</param>
        /// <param name="additionalValues">Values passed after -- delimiter</param>
        public ParserEngineResult(IEnumerable<ParsedOption> parsedOptions, IEnumerable<string> additionalValues)
        {
            // Null inputs become empty lists, so callers can enumerate both properties without
            // checking for null.
            ParsedOptions = parsedOptions ?? new List<ParsedOption>();
            AdditionalValues = additionalValues ?? new List<string>();
        }

        /// <summary>
        ///     Options that where found during parsing
        /// </summary>
        public IEnumerable<ParsedOption> ParsedOptions { get; private set; }

        /// <summary>
        ///     Additional values extract from arguments
        /// </summary>
        public IEnumerable<string> AdditionalValues { get; private set; }
    }
}
