using System.Collections.Generic;

namespace Fclp.Internals.Validators
{
	/// <summary>
	/// Validates command line options
	/// </summary>
	public class CommandLineOptionValidator : ICommandLineOptionValidator
	{
		private readonly IList<ICommandLineOptionValidator> _rules;

		/// <summary>
		/// Instantiate an instance of <see cref="CommandLineOptionValidator"/>
		/// </summary>
		/// <param name="parser">The parser instance</param>
		public CommandLineOptionValidator(IFluentCommandLineParser parser)
		{
			// Rules run in this order, so a bad name is reported before a duplicate check; the
			// first rule that throws stops the rest.
			_rules = new List<ICommandLineOptionValidator>
			{
			    new OptionNameValidator(),
			    new NoDuplicateOptionValidator( parser )
			};
		}

		#region ICommandLineOptionValidator Members
		/// <summary>
		/// Validate command line option
		/// </summary>
		/// <param name="commandLineOption">The command line option to validate</param>
		public void Validate(ICommandLineOption commandLineOption)
		{
			foreach (var rule in _rules)
			{
				rule.Validate(commandLineOption);
			}
		}
		#endregion
	}
}
