/*
 * Serializes a ksJSON tree to text, either compact or with newlines and tab indentation, by
 * dispatching on each node's type and recursing into objects and arrays. A set of the objects and
 * arrays currently being printed travels down the recursion. A node that contains itself is
 * therefore printed as an error string instead of recursing endlessly. Floats always carry a
 * decimal point or exponent, so JSONParser reads them back as floats. NaN and the infinities
 * become either the parser's bare tokens or null, depending on allowNaN.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Globalization;

namespace VALSANO.Reactor
{

/// <summary>
/// Used only through the shared Instance; it keeps no state between calls.
/// </summary>
internal class JSONPrinter
{
    public static JSONPrinter Instance
    {
        get { return m_instance; }
    }

    /// <summary>
    /// A fresh parents set is made for each call, so nothing carries over between prints.
    /// </summary>
    public string Print(ksJSON json, bool pretty, bool allowNaN)
    {
        StringBuilder   builder = new StringBuilder();
        HashSet<ksJSON> parents = new HashSet<ksJSON>();

        Print(json, builder, parents, 0, pretty, allowNaN);
        return builder.ToString();
    }

    // ======================================================================================

    private JSONPrinter()
    {}

    /// <summary>
    /// A null reference and a NULL node both print as null, as does any type not listed.
    /// </summary>
    private void Print(ksJSON json, StringBuilder builder, HashSet<ksJSON> parents, int depth, bool pretty, bool allowNaN)
    {
        if (json == null)
        {
            builder.Append("null");
            return;
        }

        switch (json.Type)
        {
            case ksJSON.Types.NULL:   builder.Append("null"); break;
            case ksJSON.Types.STRING: PrintString((string)json, builder); break;
            case ksJSON.Types.FLOAT:  PrintFloat((float)json, builder, allowNaN); break;
            case ksJSON.Types.INT:    builder.Append(json.Long.ToString(CultureInfo.InvariantCulture)); break;
            case ksJSON.Types.BOOL:   builder.Append(json.Bool ? "true" : "false"); break;
            case ksJSON.Types.OBJECT: PrintObject(json, builder, parents, depth, pretty, allowNaN); break;
            case ksJSON.Types.ARRAY:  PrintArray(json, builder, parents, depth, pretty, allowNaN); break;
            default:                  builder.Append("null"); break;
        }
    }

    /// <summary>
    /// Tracks ancestors only: the node is added on entry and removed on exit. The same object
    /// appearing twice as siblings prints twice, while one nested inside itself stops at the
    /// repeat. Pretty output puts each member on its own line indented by depth+1 tabs and the
    /// closing brace at depth tabs; an empty object prints {} with no line break.
    /// </summary>
    private void PrintObject(ksJSON json, StringBuilder builder, HashSet<ksJSON> parents, int depth, bool pretty, bool allowNaN)
    {
        if (CheckCircularReference(json, builder, parents))
            return;
        
        builder.Append("{");
        
        if (json.Count > 0)
        {
            bool first = true;
            foreach (var each in json.Fields)
            {
                if (first)
                    first = false;
                else
                    builder.Append(",");

                PrintLine(builder, depth, pretty);

                PrintString(each.Key, builder);

                builder.Append(":");
                if (pretty)
                    builder.Append(" ");

                Print(each.Value, builder, parents, depth + 1, pretty, allowNaN);
            }

            PrintLine(builder, depth - 1, pretty);
        }

        builder.Append("}");

        // Removing the node after its closing brace lets it be printed again elsewhere in the
        // tree.
        parents.Remove(json);
    }

    /// <summary>
    /// Mirrors PrintObject for elements, with the same ancestor tracking and indentation.
    /// </summary>
    private void PrintArray(ksJSON json, StringBuilder builder, HashSet<ksJSON> parents, int depth, bool pretty, bool allowNaN)
    {
        if (CheckCircularReference(json, builder, parents))
            return;

        builder.Append("[");

        if (json.Count > 0)
        {
            for (int i = 0; i < json.Count; ++i)
            {
                if (i != 0)
                    builder.Append(",");

                PrintLine(builder, depth, pretty);

                Print(json.Array[i], builder, parents, depth + 1, pretty, allowNaN);
            }

            PrintLine(builder, depth - 1, pretty);
        }

        builder.Append("]");

        parents.Remove(json);
    }

    /// <summary>
    /// allowNaN chooses the bare tokens that JSONParser accepts; otherwise non-finite values become
    /// null, which reads back as an empty node rather than a float.
    /// </summary>
    private void PrintFloat(float value, StringBuilder builder, bool allowNaN)
    {
        if (Single.IsNaN(value))
        {
            builder.Append(allowNaN ? "NaN" : "null");
            return;
        }

        if (Single.IsPositiveInfinity(value))
        {
            builder.Append(allowNaN ? "Infinity" : "null");
            return;
        }
        
        if (Single.IsNegativeInfinity(value))
        {
            builder.Append(allowNaN ? "NegInfinity" : "null");
            return;
        }

        // Invariant culture keeps '.' as the separator whatever the machine locale. For example,
        // 2f prints "2" and gains ".0" below, while a value printed with an exponent such as
        // "1E+10" is left as is.
        string floatStr = value.ToString(CultureInfo.InvariantCulture);

        //Ensure that floating point values are not printed as int
        if (!floatStr.Contains(".") && !floatStr.Contains("E"))
            floatStr += ".0";
            
        builder.Append(floatStr);
    }

    private void PrintString(string str, StringBuilder builder)
    {
        builder.Append('"');

        int start = 0;
        for (int i = 0; i < str.Length; ++i)
        {
            string replacement = "";
            switch (str[i])
            {
                case '"':  replacement = "\\\""; break;
                case '\n': replacement = "\\n";  break;
                case '\t': replacement = "\\t";  break;
                case '\\': replacement = "\\\\"; break;
                case '\r': replacement = "\\r";  break;
                case '\b': replacement = "\\b";  break;
                case '\f': replacement = "\\f";  break;
                default:
                    // continue skips the append, so ordinary characters stay in the pending run
                    // that begins at start.
                    if ((int)str[i] < (int)' ')
                        replacement = "\\u" + ((int)str[i]).ToString("X4");
                    else
                        continue;
                    break;
            }
            
            builder.Append(str, start, i - start);
            builder.Append(replacement);
            start = i + 1;
        }

        builder.Append(str, start, str.Length - start);

        builder.Append('"');
    }

    /// <summary>
    /// Compact mode adds nothing; pretty mode starts a new line indented by depth+1 tabs.
    /// </summary>
    private void PrintLine(StringBuilder builder, int depth, bool pretty)
    {
        if (!pretty)
            return;
        
        builder.Append("\n");
        for (int i = 0; i < depth + 1; ++i)
            builder.Append("\t");
    }

    /// <summary>
    /// When the node is already among its ancestors, writes a quoted error string in its place,
    /// logs a warning and returns true. Otherwise records the node as an ancestor and returns
    /// false.
    /// </summary>
    private bool CheckCircularReference(ksJSON json, StringBuilder builder, HashSet<ksJSON> parents)
    {
        if (!parents.Add(json))
        {
            builder.Append("\"Error: circular reference\"");
            ksLog.Warning(this, "Detected circular reference while printing JSON");
            return true;
        }
        
        return false;
    }

    static JSONPrinter m_instance = new JSONPrinter();
}

}//end namespace
