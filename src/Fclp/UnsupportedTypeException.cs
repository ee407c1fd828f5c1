using System;

namespace Fclp
{
	/// <summary>
	/// Exception thrown when an option type is not supported
	/// </summary>
	[Serializable]
    public class UnsupportedTypeException : Exception
    {
	}
}
