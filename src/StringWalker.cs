using System;
using System.Linq;
using System.Text;

/// <summary>
/// Class StringWalker.
/// </summary>
public class StringWalker {
    // The source string.
    private readonly string _s;

    /// <summary>
    /// Initializes a new instance of the <see cref="StringWalker"/> class.
    /// </summary>
    /// <param name="s">The s.</param>
    public StringWalker(string s) {
        // Starts before the first character, so the first MoveNext lands on index 0; CurrentChar
        // is '\0' until then.
        _s = s;
        Index = -1;
    }

    /// <summary>
    /// Gets the index.
    /// </summary>
    /// <value>The index.</value>
    public int Index { get; private set; }
    /// <summary>
    /// Gets a value indicating whether this instance is escaped.
    /// </summary>
    /// <value><c>true</c> if this instance is escaped; otherwise, <c>false</c>.</value>
    public bool IsEscaped { get; private set; }

    /// <summary>
    /// Gets the current char.
    /// </summary>
    /// <value>The current char.</value>
    public char CurrentChar {
        get;
        private set;
    }

    /// <summary>
    /// Moves the next.
    /// </summary>
    /// <returns>Boolean indicating whether we have moved to the next character.</returns>
    public bool MoveNext() {
        // At the last character, or at once for an empty string, returns false and leaves the
        // state unchanged.
        if (Index == (_s.Length - 1)) return false;
        if (!IsEscaped) {
            // IsEscaped reflects the previous character: it is true after a backslash that was not
            // itself escaped. For \\" the quote is not escaped, since the second backslash was.
            IsEscaped = CurrentChar == '\\';
        }
        else {
            IsEscaped = false;
        }
        Index += 1;
        CurrentChar = _s[Index];
        return true;
    }
}
/// <summary>
/// Class IndentWriter.
/// </summary>
public class IndentWriter {
    // Hold the result.
    private readonly StringBuilder _result = new StringBuilder();
    // Easy access to indent.
    private int _indentLevel;

    /// <summary>
    /// Indents this instance.
    /// </summary>
    public void Indent() {
        _indentLevel++;
    }

    /// <summary>
    /// Uns the indent.
    /// </summary>
    public void UnIndent() {
        // Never goes below zero, so extra calls are ignored.
        if (_indentLevel > 0) {
            _indentLevel--;
        }
    }

    /// <summary>
    /// Writes the line.
    /// </summary>
    /// <param name="line">The line.</param>
    public void WriteLine(string line) {
        _result.AppendLine(CreateIndent() + line);
    }

    /// <summary>
    /// Creates the indent.
    /// </summary>
    /// <returns>System.String.</returns>
    private string CreateIndent() {
        // One space per level.
        var builder = new StringBuilder();
        for (int i = 0; i < _indentLevel; i++) {
            builder.Append(" ");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Returns a <see cref="System.String" /> that represents this instance.
    /// </summary>
    /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
    public override string ToString() {
        return _result.ToString();
    }
}
