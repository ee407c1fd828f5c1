using System;

namespace Fclp
{
    /// <summary>
    ///     Excption during parse
    /// </summary>
    [Serializable]
    public class OptionSyntaxException : Exception
    {
    }
}
