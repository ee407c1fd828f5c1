using System;

namespace Fclp.Internals
{
    /// <summary>
    ///     Centralized of special characters
    /// </summary>
    public static class SpecialCharacters
    {
        /// <summary>
        ///     Whitespace
        /// </summary>
        public const Char Whitespace = ' ';

        /// <summary>
        ///     Value assignment. Used for alias values to options
        /// </summary>
        public static readonly Char[] ValueAssignments = { '=', ':' };

        /// <summary>
        ///     Option prefix array
        /// </summary>
        public static readonly String[] OptionPrefix = { "/", "--", "-" };

        /// <summary>
        ///     Suffix array
        /// </summary>
        public static readonly String[] OptionSuffix = { "+", "-" };

        /// <summary>
        ///     Single prefix
        /// </summary>
        public static readonly String[] ShortOptionPrefix = { "-" };

        /// <summary>
        ///     Parsing of options ends on encountering this key
        /// </summary>
        public static readonly String EndOfOptionsKey = "--";
    }
}
