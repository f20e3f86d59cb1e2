/*
 * Keeps a registry of slash commands, each with a handler, help text and a type tag, and runs them
 * from tokenized input. Callers split raw text with TokenizeCommand, whose first piece is the
 * command name, then pass the pieces to ProcessCommand, which clears the last error and invokes
 * the handler. Handlers read arguments through the Get helpers, which report bad input through
 * ReportError (recording it and raising OnError). Most helpers then throw InvalidUserInput, which
 * ProcessCommand swallows to end the command early, while other exceptions are logged rather than
 * propagated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

public class CommandParser
{
	/// <summary>
	/// Both default to no-op lambdas, so ReportError and Print can invoke them without a null check
	/// unless a caller assigns null.
	/// </summary>
	public System.Action<string> OnError = (s) => { };
	public System.Action<string> OnPrint = (s) => { };
	public object Context;
	/// <summary>
	/// The three dictionaries share the same keys, because AddCommand fills all of them together.
	/// </summary>
	private Dictionary<string, string> helps;
	private Dictionary<string, System.Action<CommandParser, List<string>>> commands;
	private Dictionary<string, string> types;
	Regex tokenRegex;
	private string lastError;

	public CommandParser()
	{
		commands = new Dictionary<string, System.Action<CommandParser, List<string>>>();
		helps = new Dictionary<string, string>();
		types = new Dictionary<string, string>();
		// Each match is start-of-text or a space, followed by either a double-quoted run or a run
		// of non-space characters. For `/say "hi there" x` the tokens are /say, hi there and x. A
		// doubled or trailing space yields an empty token, since the non-space run may be empty.
		tokenRegex = new Regex(@"(?:^| )(""[^""]*""|[^ ]*)");
	}

	public int Count {
		get { return commands.Count; }
	}

	public void AddCommand(string command, string help, System.Action<CommandParser, List<string>> handler, string type = "default")
	{
		// Missing help falls back to localized text keyed by the name without its first character;
		// for example, "/kick" reads "command_help_kick".
		if (string.IsNullOrEmpty(help)) {
			help = TextMachine.GetUI("command_help_" + command.Substring(1));
		}
		// Dictionary.Add throws on a duplicate name, and helps is filled first, so a duplicate
		// fails before any dictionary changes.
		helps.Add(command, help);
		commands.Add(command, handler);
		types.Add(command, type);
	}

	public bool HasCommand(string command)
	{
		return commands.ContainsKey(command);
	}

	public void ProcessCommand(List<string> pieces)
	{
		if (pieces.Count == 0) {
			return;
		}

		// An empty command name does nothing. Names that are not registered are also ignored, and
		// no error is reported.
		if (pieces[0].Length == 0) {
			return;
		}


		string command = pieces[0];

		if (commands.ContainsKey(command)) {
			System.Action<CommandParser, List<string>> action = commands[command];
			// Cleared before each run, so HasError reflects only this command.
			ResetErrorState();
			try {
				action(this, pieces);
			} catch (CommandParser.InvalidUserInput ) {
				// ignore this.  it's just an error we already reported, and are using as a shortcut to break and return from a command action.
			} catch (System.Exception err) {
				// Logged with the full command line and stack trace; the exception does not reach
				// the caller.
				ErrorTrackingIntegration.LogError("error executing slash command: " + (command == null  ? "<NULL>" : command)  , string.Join(" ", pieces.ToArray()) + "\n" + err.StackTrace);
			}
		}
	}

	private void ResetErrorState()
	{
		this.lastError = null;
	}

	public bool HasError()  
	{
		return ! string.IsNullOrEmpty(lastError);
	}

	public string[] ListCommands(string filter)
	{
		if (filter == null) {
			// A null filter lists every name, sorted; any other filter keeps only names that pass
			// MatchesFuzzy.
			return commands.Keys.OrderBy(it => it).ToArray();
		}
		return 
			commands.Keys.Where(it => it.MatchesFuzzy(filter))
			.OrderBy(it => it)
			.ToArray();
	}

	public string GetHelp(string commandName)
	{
		if ( ! this.commands.ContainsKey(commandName)) {
			// Unknown names get the localized no-help message formatted with the name, rather than
			// throwing.
			return string.Format(TextMachine.GetUI("command_help_no_help"), commandName);
		}
		return this.helps[commandName];
	}

	public string GetType(string commandName)
	{
		// Overloads object.GetType by taking a string, and returns null for unregistered names.
		if (types.ContainsKey(commandName)) {
			return types[commandName];
		}
		return null;
	}

	public List<string> TokenizeCommand(string text)
	{
		List<string> results = new List<string>();
		foreach (Match match in tokenRegex.Matches(text)) {
			// Drops the separating space that the regex includes. Quotes are stripped only when a
			// token of two or more characters both starts and ends with one, so an unbalanced
			// `"abc` keeps its quote.
			var piece = match.Value.TrimStart(' ');
			if (piece.Length >= 2 && piece[0] == '"' && piece[piece.Length - 1] == '"') {
				results.Add(piece.Substring(1, piece.Length-2));
			}  else {
				results.Add(piece);
			}
		}
		return results;
	}

	public static bool? ParseBool(string command)
	{
		// Comparisons are exact and case-sensitive; GetBool trims and lowercases first, so "YES "
		// parses as true.
		if (command == "yes") {
			return true;
		}
		if (command == "no") {
			return false;
		}
		if (command == "on") {
			return true;
		}
		if (command == "off") {
			return false;
		}
		if (command == "true") {
			return true;
		}
		if (command == "false") {
			return false;
		}
		return null;
	}
	public bool? GetBool(List<string> pieces, string argDescription, int index = 1) {
		// Index 1 needs at least two pieces. A missing argument reports an error and returns null
		// rather than throwing, unlike the other helpers, while an invalid word reports and then
		// throws.
		if (pieces.Count < index + 1) {
			this.ReportError(string.Empty + pieces[0] + " command takes " + index + " arguments: " + argDescription);
			return null;
		}
		string command = pieces[index].Trim().ToLower();
		var val = ParseBool(command);
		if (val != null) {
			return val.Value;
		}
		this.ReportError("Sorry, \"" + command + "\" is not a valid boolean, try yes, no, on, off, true, false.");
		throw new InvalidUserInput();
	}

	public GeneralID GetGeneralID(List<string> pieces, string argDescription, int index = 1, bool optional = false)
	{
		var streamerId = GetString(pieces, argDescription, index, optional);
		// When optional is true and the argument is missing, null is passed on to FromBase64.
		return GeneralID.FromBase64(streamerId);
	}

	public string GetString(List<string> pieces, string argDescription, int index = 1, bool optional = false) {
		if (pieces.Count < index + 1) {
			// A missing optional argument returns null without reporting; a missing required one
			// reports and throws.
			if (!optional) {
				this.ReportError(string.Format(TextMachine.GetUI("command_error_arg_count"), pieces[0], index, argDescription));
				throw new InvalidUserInput();
			}

			return null;
		}

		return pieces[index];
	}

	public Tup<string, string> GetTwoStrings(List<string> pieces, string argDescription1, string argDescription2) {
		// Always reads positions 1 and 2, so at least three pieces are needed.
		if (pieces.Count < 3) {
			this.ReportError(string.Format(TextMachine.GetUI("command_error_two_args"), pieces[0], argDescription1, argDescription2));
			throw new InvalidUserInput();
		}

		return new Tup<string, string>(pieces[1], pieces[2]);
	}

	public float? GetFloat(List<string> pieces, string argDescription, int index = 1) {
		if (pieces.Count < index + 1) {
			this.ReportError(string.Format(TextMachine.GetUI("command_error_arg_count"),pieces[0], index, argDescription));
			throw new InvalidUserInput();
		}
		float result;
		// float.TryParse without a format provider uses the current culture, so the accepted
		// decimal separator depends on it. The nullable result is never null: the helper returns a
		// number or throws.
		if (!float.TryParse(pieces[index], out result)) {
			this.ReportError(string.Format(TextMachine.GetUI("command_error_invalid_number"), pieces[index]));
			throw new InvalidUserInput();
		}
		return result;
	}
	public int? GetInt(List<string> pieces, string argDescription, int index = 1) {
		if (pieces.Count < index + 1) {
			this.ReportError(string.Format(TextMachine.GetUI("command_error_arg_count"),pieces[0], index, argDescription));
			throw new InvalidUserInput();
		}
		int result;
		// Same handling as GetFloat; the nullable result is never null here either.
		if (!int.TryParse(pieces[index], out result)) {
			this.ReportError(string.Format(TextMachine.GetUI("command_error_invalid_number"), pieces[index]));
			throw new InvalidUserInput();
		}
		return result;
	}

	public void ReportError(string error) {
		this.lastError = error;
		OnError(error);
	}

	public void Print(string text) {
		OnPrint(text);
	}

	public void RegisterHelpCommand(string command, string info, string extraInfo, string showOnlyThisType = null) {
		this.AddCommand(command, info, (cp, pieces) => {
			// With no argument, it lists every command of the allowed type (all types when
			// showOnlyThisType is null), followed by extraInfo.
			if (pieces.Count < 2) {
				Print(string.Format(TextMachine.GetUI("command_help_instructions"), command));
				var cmds = ListCommands(null);
				foreach (var cmd in cmds) {
					if (showOnlyThisType != null && GetType(cmd) != showOnlyThisType) {
						continue;
					}
					Print(cmd);
				}
				if (!string.IsNullOrEmpty(extraInfo)) {
					Print(extraInfo);
				}
				return;
			}

			// Surrounding slashes are trimmed and one is added back, so "kick", "/kick" and
			// "/kick/" all look up "/kick".
			string query = pieces[1].Trim('/');
			string maybeCommand = '/' + query;
			if (HasCommand(maybeCommand)) {
				// An exact match of a different type falls through to the fuzzy listing instead of
				// printing its help.
				if (showOnlyThisType == null || GetType(maybeCommand) == showOnlyThisType) {
					Print(GetHelp(maybeCommand));
					return;
				}
			}
			Print("Commands matching: " + query);
			var chelps = ListCommands(query);
			foreach (var cmd in chelps) {
				if (showOnlyThisType != null && GetType(cmd) != showOnlyThisType) {
					continue;
				}
				Print(cmd);
			}
		}
		);
	}


	/// <summary>
	/// Marker exception thrown after an error has already been reported, used to leave a handler
	/// early.
	/// </summary>
	[System.Serializable]
	public class InvalidUserInput : System.Exception
	{
		public InvalidUserInput() { }
		public InvalidUserInput(string message) : base(message) { }
		public InvalidUserInput(string message, System.Exception inner) : base(message, inner) { }
		protected InvalidUserInput(
			SerializationInfo info,
			StreamingContext context) { }
	}
}
