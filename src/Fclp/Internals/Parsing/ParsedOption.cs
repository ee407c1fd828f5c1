namespace Fclp.Internals.Parsing
{
    /// <summary>
    ///     An option key as read from the command line, split by <see cref="ParsedOptionFactory" />
    /// </summary>
    public class ParsedOption
    {
        /// <summary>
        ///     The argument as given, e.g. "/debug+"
        /// </summary>
        public string RawKey { get; set; }

        /// <summary>
        ///     The prefix found at the front of the key, e.g. "/"
        /// </summary>
        public string Prefix { get; set; }

        /// <summary>
        ///     The key without its prefix, e.g. "debug+"
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        ///     The suffix found at the end of the key, e.g. "+"
        /// </summary>
        public string Suffix { get; set; }
    }
}
