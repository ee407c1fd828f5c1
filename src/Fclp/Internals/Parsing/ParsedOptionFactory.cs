using System.Linq;
using Fclp.Internals;

namespace Fclp.Internals.Parsing
{
    /// <summary>
    ///     Factory for creatign a <see cref="ParsedOption" />
    /// </summary>
    public static class ParsedOptionFactory
    {
        /// <summary>
        ///     Create a new instance of a <see cref="ParsedOption" /> from string
        /// </summary>
        /// <param name="rawKey">Raw option keu from arguemtns</param>
        /// <returns>Instance of <see cref="ParsedOption" /></returns>
        public static ParsedOption Create(string rawKey)
        {
            var prefix = ExtractPrefix(rawKey);

            // Prefix is cut from the front of the key, but the suffix is only read and stays in
            // the key: "-v-" gives prefix "-", key "v-", suffix "-".
            return new ParsedOption
                {
                    RawKey = rawKey,
                    Prefix = prefix,
                    Key = rawKey.Remove(0, prefix.Length),
                    Suffix = ExtractSuffix(rawKey)
                };
        }

        /// <summary>
        ///     Extract Prefix from <paramref name="arg" />
        /// </summary>
        /// <param name="arg">Raw string</param>
        /// <returns>Prefix or null</returns>
        private static string ExtractPrefix(string arg)
        {
            // The first prefix in array order wins, so "--" is tested before "-": "--name" gives
            // prefix "--" and key "name", not "-name".
            return arg == null ? null : SpecialCharacters.OptionPrefix.FirstOrDefault(arg.StartsWith);
        }

        /// <summary>
        ///     Extract suffix from <paramref name="arg" />
        /// </summary>
        /// <param name="arg">Raw string</param>
        /// <returns>Suffix or null</returns>
        private static string ExtractSuffix(string arg)
        {
            // Only the last character is checked: "/debug+" gives suffix "+".
            return arg == null ? null : SpecialCharacters.OptionSuffix.FirstOrDefault(arg.EndsWith);
        }
    }
}
