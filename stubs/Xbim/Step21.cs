// Replaces part of the Xbim toolkit (STEP physical file, ISO 10303-21): written from this project's callers.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Xbim.Common.Step21
{
    /// <summary>Names an entity's own explicit attributes in schema order; '*' marks a derived one.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    internal sealed class StepAttribute(string names) : Attribute
    {
        internal string[] Names { get; } = names.Split([' '], StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>Writes and reads the entities through their attribute lists, so no entity needs its own code.</summary>
    internal static class Part21
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private static readonly Dictionary<string, Type> Types = typeof(Part21).Assembly.GetTypes()
            .Where(t => t.Name.StartsWith("Ifc") && !t.IsAbstract && !t.IsInterface && !t.IsEnum).ToDictionary(t => t.Name.ToUpperInvariant());

        private static IEnumerable<string> Attributes(Type type) =>
            (type.BaseType is { } parent ? Attributes(parent) : []).Concat(type.GetCustomAttribute<StepAttribute>()?.Names ?? []);

        internal static string Write(IEnumerable<IPersistEntity> entities, string name)
        {
            var text = new StringBuilder("ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('ViewDefinition [DesignTransferView]'),'2;1');\n")
                .Append($"FILE_NAME({Format(name, typeof(string))},'{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss}',(''),(''),'BrasaVan','BrasaVan','');\n")
                .Append("FILE_SCHEMA(('IFC4'));\nENDSEC;\nDATA;\n");
            foreach (var entity in entities)
            {
                var type = entity.GetType();
                var values = Attributes(type).Select(attribute => attribute[0] == '*' ? "*"
                    : type.GetProperty(attribute) is { } property ? Format(property.GetValue(entity), property.PropertyType) : "$");
                text.Append('#').Append(entity.EntityLabel).Append('=').Append(type.Name.ToUpperInvariant()).Append('(').Append(string.Join(",", values)).Append(");\n");
            }
            return text.Append("ENDSEC;\nEND-ISO-10303-21;\n").ToString();
        }

        private static string Format(object? value, Type declared)
        {
            switch (value)
            {
                case null: return "$";
                case IPersistEntity entity: return "#" + entity.EntityLabel.ToString(Invariant);
                case string text:
                    var quoted = new StringBuilder("'");
                    // Quotes and backslashes are doubled; anything outside printable ASCII goes as UTF-16 hex.
                    foreach (var c in text)
                        quoted.Append(c == '\'' ? "''" : c == '\\' ? "\\\\" : c is < ' ' or > '~' ? $"\\X2\\{(int)c:X4}\\X0\\" : c.ToString());
                    return quoted.Append('\'').ToString();
                case bool flag: return flag ? ".T." : ".F.";
                case Enum: return "." + value + ".";
                case double real:
                    var digits = real.ToString("R", Invariant);
                    if (double.Parse(digits, Invariant) != real) digits = real.ToString("G17", Invariant);
                    var exponent = digits.IndexOf('E');
                    return digits.Contains('.') ? digits : exponent < 0 ? digits + "." : digits.Insert(exponent, ".");
                case long or int: return Convert.ToString(value, Invariant);
                case IEnumerable items:
                    var item = declared.GetGenericArguments()[0];
                    return "(" + string.Join(",", items.Cast<object>().Select(v => Format(v, item))) + ")";
                default:
                    // A defined type (IfcLabel, IfcLengthMeasure...): typed only where the attribute is a select.
                    var type = value.GetType();
                    var inner = Format(type.GetProperty("Value")!.GetValue(value), typeof(object));
                    return (Nullable.GetUnderlyingType(declared) ?? declared) == type ? inner : type.Name.ToUpperInvariant() + "(" + inner + ")";
            }
        }

        private sealed record Reference(int Label);
        private sealed record Symbol(string Name);
        private sealed record Typed(string Name, object? Value);

        internal static void Read(string text, EntityCollection target)
        {
            var position = text.IndexOf("DATA;", StringComparison.Ordinal) + 5;
            var labels = new Dictionary<int, PersistEntity>();
            var rows = new List<(PersistEntity Entity, List<object?> Values)>();
            while (true)
            {
                Skip(text, ref position);
                if (text[position] != '#') break;
                position++;
                var label = int.Parse(Word(text, ref position), Invariant);
                Skip(text, ref position);
                position++; // '='
                Skip(text, ref position);
                var type = Types[Word(text, ref position)];
                var values = (List<object?>)Value(text, ref position)!;
                Skip(text, ref position);
                position++; // ';'
                var entity = target.Add((PersistEntity)Activator.CreateInstance(type), label);
                labels.Add(label, entity);
                rows.Add((entity, values));
            }
            foreach (var (entity, values) in rows)
            {
                var names = Attributes(entity.GetType()).ToArray();
                for (var index = 0; index < names.Length; index++)
                {
                    if (values[index] is null || entity.GetType().GetProperty(names[index]) is not { } property) continue;
                    if (property.CanWrite) property.SetValue(entity, ToValue(values[index], property.PropertyType, labels));
                    else Fill((IList)property.GetValue(entity), (List<object?>)values[index]!, property.PropertyType, labels);
                }
            }
        }

        private static void Fill(IList target, List<object?> items, Type declared, Dictionary<int, PersistEntity> labels)
        {
            var item = declared.GetGenericArguments()[0];
            foreach (var value in items) target.Add(ToValue(value, item, labels));
        }

        private static object? ToValue(object? value, Type type, Dictionary<int, PersistEntity> labels)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            switch (value)
            {
                case null: return null;
                case Reference reference: return labels[reference.Label];
                case Typed typed: return ToValue(typed.Value, Types[typed.Name], labels);
                case Symbol symbol when type.IsEnum: return Enum.Parse(type, symbol.Name);
                case Symbol symbol when type == typeof(bool): return symbol.Name == "T";
                case List<object?> items:
                    var set = (IList)Activator.CreateInstance(typeof(ItemSet<>).MakeGenericType(type.GetGenericArguments()[0]));
                    Fill(set, items, type, labels);
                    return set;
            }
            if (type.IsPrimitive || type == typeof(string)) return System.Convert.ChangeType(value, type, Invariant);
            var constructor = type.GetConstructors().Single(c => c.GetParameters().Length == 1);
            return constructor.Invoke([ToValue(value, constructor.GetParameters()[0].ParameterType, labels)]);
        }

        private static object? Value(string text, ref int position)
        {
            Skip(text, ref position);
            var c = text[position];
            switch (c)
            {
                case '$' or '*':
                    position++;
                    return null;
                case '#':
                    position++;
                    return new Reference(int.Parse(Word(text, ref position), Invariant));
                case '.':
                    var end = text.IndexOf('.', position + 1);
                    var symbol = new Symbol(text.Substring(position + 1, end - position - 1));
                    position = end + 1;
                    return symbol;
                case '(':
                    position++;
                    var items = new List<object?>();
                    Skip(text, ref position);
                    if (text[position] == ')') { position++; return items; }
                    do items.Add(Value(text, ref position));
                    while (Next(text, ref position) == ',');
                    return items;
                // Only the doubled quote, the doubled backslash and \X2\ runs are decoded here.
                // Xbim's parser also decodes the \S\, \X\ and \P\ directives of ISO 10303-21,
                // which this loop copies through as plain characters.
                case '\'':
                    var result = new StringBuilder();
                    for (position++; ; position++)
                    {
                        if (text[position] == '\'' && text[++position] != '\'') return result.ToString();
                        if (text[position] == '\\' && text[position + 1] == '\\') position++;
                        else if (string.CompareOrdinal(text, position, "\\X2\\", 0, 4) == 0)
                        {
                            for (position += 4; text[position] != '\\'; position += 4) result.Append((char)System.Convert.ToInt32(text.Substring(position, 4), 16));
                            position += 3; // the rest of "\X0\"
                            continue;
                        }
                        result.Append(text[position]);
                    }
                default:
                    var word = Word(text, ref position);
                    if (char.IsLetter(c))
                    {
                        Skip(text, ref position);
                        return new Typed(word, ((List<object?>)Value(text, ref position)!)[0]);
                    }
                    return word.IndexOfAny(['.', 'E']) < 0 ? long.Parse(word, Invariant) : double.Parse(word, Invariant);
            }
        }

        private static char Next(string text, ref int position)
        {
            Skip(text, ref position);
            return text[position++];
        }

        private static void Skip(string text, ref int position)
        {
            while (char.IsWhiteSpace(text[position])) position++;
        }

        private static string Word(string text, ref int position)
        {
            var start = position;
            while (char.IsLetterOrDigit(text[position]) || text[position] is '_' or '.' or '+' or '-') position++;
            return text.Substring(start, position - start);
        }
    }
}
