/*
 * Turns JSON text into ksJSON values by recursive descent over one string and an index passed by
 * reference, which each parse step moves past what it consumed. The public Parse starts at index
 * zero and dispatches on the first non-whitespace character to object, array, string or bare-token
 * parsing. It then requires that only whitespace remains. Syntax errors surface as exceptions
 * whose messages carry a one-based line and column computed from the failing index. Besides the
 * standard literals, the bare tokens Infinity, NegInfinity and NaN are read as float values.
 */
using System;
using System.Text;
using System.Linq;
using System.Globalization;

namespace VALSANO.Reactor
{
/// <summary>
/// Its constructor is private, so callers go through the shared Instance; it holds no per-parse
/// state, only the static character tables.
/// </summary>
internal class JSONParser
{
    public static JSONParser Instance
    {
        get { return m_instance; }
    }

    /// <summary>
    /// Null input yields an empty ksJSON rather than an error. After the root value is read, any
    /// non-whitespace left over throws, so "1 2" fails at the '2', reported at column 3.
    /// </summary>
    public ksJSON Parse(string str)
    {
        if (str == null)
            return new ksJSON();

        int index = 0;
        ksJSON json = Parse(str, ref index);
        
        ConsumeWhiteSpace(str, ref index);
        if (index < str.Length)
            ThrowUnexpectedSymbol(str, index);
        
        return json;
    }
    
    // ======================================================================================

    private JSONParser()
    {}

    /// <summary>
    /// An empty or all-whitespace remainder gives an empty ksJSON, so "" and "   " parse to the
    /// same value as null input. Anything not starting with '{', '[' or '"' is handed to ParseValue
    /// as a bare token.
    /// </summary>
    private ksJSON Parse(string str, ref int index)
    {
        ConsumeWhiteSpace(str, ref index);
        if (index >= str.Length)
            return new ksJSON();

        switch (str[index])
        {
            case '{': return ParseObject(str, ref index);
            case '[': return ParseArray(str, ref index);
            case '"': return ParseString(str, ref index);
        }

        return ParseValue(str, ref index);
    }

    /// <summary>
    /// Two flags track what may come next. foundColon starts true, so the first member may appear
    /// without a leading comma; after each member both flags drop to false, so a further member
    /// needs a ',' first. A ',' is rejected right after '{' or after another ','. A '}' is rejected
    /// right after a ','. Example: {"a":1,} fails at the '}' because foundComma is still true.
    /// </summary>
    private ksJSON ParseObject(string str, ref int index)
    {
        // Step over the opening '{'.
        ++index;

        ksJSON json = new ksJSON(ksJSON.Types.OBJECT);

        bool foundComma = false;
        bool foundColon = true;

        while (true)
        {
            ConsumeWhiteSpace(str, ref index);

            if (index >= str.Length)
                throw new Exception("Unfinished object. Expected '}'.");

            switch (str[index])
            {
                case '"':
                {
                    if (!foundComma && !foundColon)
                        ThrowUnexpectedSymbol(str, index);

                    string name = ParseString(str, ref index);
                    // Consume skips whitespace before the colon; the value after it is parsed
                    // recursively and skips its own leading whitespace.
                    if (!Consume(':', str, ref index))
                    {
                        if (index >= str.Length)
                            throw new Exception("Unfinished object. Expected ':'.");
                        ThrowUnexpectedSymbol(str, index, ":");
                    }

                    json[name] = Parse(str, ref index);

                    foundComma = foundColon = false;
                }
                break;

                case ',':
                    if (foundComma || foundColon)
                        ThrowUnexpectedSymbol(str, index);
                    ++index;
                    foundComma = true;
                    break;

                case '}':
                    if (foundComma)
                        ThrowUnexpectedSymbol(str, index);
                    ++index;
                    return json;
                    
                // Any other character where a key, ',' or '}' is expected, such as an unquoted
                // key, is an error.
                default:
                    ThrowUnexpectedSymbol(str, index);
                    break;
            }
        }
    }

    /// <summary>
    /// Same state machine as ParseObject, with foundValue marking "nothing since the opening
    /// bracket". "[]" and "[1, 2]" pass, while "[,1]", "[1,,2]", "[1 2]" and "[1,]" each throw at
    /// the offending character.
    /// </summary>
    private ksJSON ParseArray(string str, ref int index)
    {
        ++index;

        ksJSON json = new ksJSON(ksJSON.Types.ARRAY);

        bool foundComma = false;
        bool foundValue = true;
        
        while (true)
        {
            ConsumeWhiteSpace(str, ref index);
            
            if (index >= str.Length)
                throw new Exception("Unfinished array. Expected ']'.");

            switch (str[index])
            {
                case ',':
                    if (foundComma || foundValue)
                        ThrowUnexpectedSymbol(str, index);
                    ++index;
                    foundComma = true;
                    break;
                    
                case ']':
                    if (foundComma)
                        ThrowUnexpectedSymbol(str, index);
                    ++index;
                    return json;

                default:
                    if (!foundComma && !foundValue)
                        ThrowUnexpectedSymbol(str, index);

                    // Elements can be any value, including nested objects and arrays, parsed
                    // recursively.
                    json.Add(Parse(str, ref index));

                    foundComma = foundValue = false;
                    break;
            }
        }
    }

    /// <summary>
    /// The token ends at whitespace, ',', '}' or ']', so "12]" yields "12". Named literals are
    /// checked first. Otherwise a token containing '.', 'e' or 'E' is parsed as an
    /// invariant-culture float, and any other token as a long, so "3" becomes an integer value and
    /// "3.0" a float.
    /// </summary>
    private ksJSON ParseValue(string str, ref int index)
    {
        int start = index;
        string token = GetToken(str, ref index);

        switch (token)
        {
            case "Infinity":    return float.PositiveInfinity;
            case "NegInfinity": return float.NegativeInfinity;
            case "NaN":         return float.NaN;
            case "true":        return true;
            case "false":       return false;
            case "null":        return new ksJSON();
        }

        if (token.Contains(".") || token.Contains("E") || token.Contains("e"))
        {
            float f;
            if (float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                return f;
        }
        else
        {
            long l;
            if (long.TryParse(token, out l))
                return l;
        }
        
        // Anything that is neither a literal nor a number, such as "tru" or "1.2.3", fails here
        // with the token and its starting line and column.
        throw new Exception("Invalid token (" + token + ") " + PrintLineAndColumn(str, start) + ".");
    }

    /// <summary>
    /// Entered on the opening quote. Plain runs are copied with one Substring, from start up to the
    /// next backslash or closing quote. After an escape, start moves past it so the next run begins
    /// after the escape. Example: for a\"b, "a" is appended at the backslash, the escape appends
    /// '"', start moves to 'b', and the closing quote appends "b".
    /// </summary>
    private string ParseString(string str, ref int index)
    {
        ++index;
        int start = index;

        bool escaping = false;
        var builder = new StringBuilder();

        while (index < str.Length)
        {
            if (escaping)
            {
                start = index + 1;
                escaping = false;

                switch (str[index])
                {
                    case '"' : builder.Append('"' ); break;
                    case '\\': builder.Append('\\'); break;
                    case '/' : builder.Append('/' ); break;
                    case 'b' : builder.Append('\b'); break;
                    case 'f' : builder.Append('\f'); break;
                    case 'n' : builder.Append('\n'); break;
                    case 'r' : builder.Append('\r'); break;
                    case 't' : builder.Append('\t'); break;
                    case 'u':
                    case 'U':
                        int unicodeCharacter;
                        if (index + 4 < str.Length && Int32.TryParse(str.Substring(index + 1, 4), 
                                                     NumberStyles.HexNumber, CultureInfo.InvariantCulture, out unicodeCharacter))
                        {
                            builder.Append((char)unicodeCharacter);
                            index += 4;
                            start += 4;
                        }
                        else
                        {
                            throw new Exception("Invalid escape character " + PrintLineAndColumn(str, index) + 
                                                ". Expected 4-digit hexidecimal number after \\" + str[index] + ".");
                        }
                        break;
                    
                    default:
                        throw new Exception("Invalid escape character (\\" + str[index] + ") " + PrintLineAndColumn(str, index) + ".");
                }
            }
            else
            {
                switch (str[index])
                {
                    case '"':
                        builder.Append(str.Substring(start, index - start));
                        ++index;
                        return builder.ToString();

                    case '\\':
                        escaping = true;
                        builder.Append(str.Substring(start, index - start));
                        break;
                }
            }

            ++index;
        }

        // Reached when input ends before a closing quote, including when it ends on a lone
        // backslash.
        throw new Exception("Unfinished string. Expected '\"'.");
    }

    /// <summary>
    /// Returns the characters from index up to, but not including, the first whitespace or
    /// delimiter, and leaves index on that character; at the end of input it returns the rest. The
    /// token is empty when index already sits on a delimiter, which ParseValue then rejects.
    /// </summary>
    private string GetToken(string str, ref int index)
    {
        int start = index;
        while (index < str.Length)
        {
            if (IsWhiteSpace(str[index]) || IsDelimiter(str[index]))
                return str.Substring(start, index - start);

            ++index;
        }

        return str.Substring(start);
    }

    /// <summary>
    /// Skips whitespace looking for character, and on finding it steps past it and returns true. On
    /// any other non-whitespace character it returns false with index left on that character, so
    /// the caller can report it.
    /// </summary>
    private bool Consume(char character, string str, ref int index)
    {
        while (index < str.Length)
        {
            if (str[index] == character)
            {
                ++index;
                return true;
            }

            if (!IsWhiteSpace(str[index]))
                break;
            
            ++index;
        }

        return false;
    }

    /// <summary>
    /// Leaves index on the first non-whitespace character, or at str.Length.
    /// </summary>
    private void ConsumeWhiteSpace(string str, ref int index)
    {
        while (index < str.Length)
        {
            if (!IsWhiteSpace(str[index]))
                break;
            
            ++index;
        }
    }

    private bool IsWhiteSpace(char character) { return WHITE_SPACE.Contains(character); }
    private bool IsDelimiter (char character) { return DELIMITERS.Contains(character); }

    /// <summary>
    /// Reads str[index], so callers pass an index inside the string; the optional expected text is
    /// appended as a hint.
    /// </summary>
    private void ThrowUnexpectedSymbol(string str, int index, string expected = null)
    {
        string error = "Unexpected symbol '" + str[index] + "' " + PrintLineAndColumn(str, index) + ".";

        if (expected != null)
            error += " Expected '" + expected + "'.";

        throw new Exception(error);
    }

    private string PrintLineAndColumn(string str, int index)
    {
        int lineNumber, column;
        GetLineNumber(str, index, out lineNumber, out column);

        return "on line " + lineNumber + " at column " + column;
    }

    private void GetLineNumber(string str, int index, out int lineNumber, out int column)
    {
        index = Math.Min(index, str.Length);
        lineNumber = 1;
        column = 1;
        
        for (int i = 0; i < index; ++i)
        {
            ++column;
            if (str[i] == '\n')
            {
                ++lineNumber;
                column = 1;
            }
        }
    }

    /// <summary>
    /// '\r' counts as whitespace but not as a line break; only '\n' advances the line count.
    /// </summary>
    static readonly char[] WHITE_SPACE = new char[] { ' ', '\n', '\t', '\r' };
    /// <summary>
    /// Only separating and closing characters end a bare token; ':' and opening brackets do not.
    /// </summary>
    static readonly char[] DELIMITERS  = new char[] { ',', '}', ']' };
    
    static JSONParser m_instance = new JSONParser();
}

}//end namespace
