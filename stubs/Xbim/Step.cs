// Stand-in for Xbim (IFC4 toolkit): the ISO 10303-21 (STEP physical file) writer and reader behind
// IfcStore.SaveAs and IfcStore.Open. Both are driven by the explicit attribute names each entity class
// declares, in IFC4 schema order, with [Express(...)].
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace Xbim.Common
{
    /// <summary>
    /// The explicit attributes an entity class adds to its supertype, in schema order. A name with
    /// no matching property is written unset. <see cref="Derived"/> names an inherited attribute the
    /// class redeclares as derived, written as <c>*</c>. <see cref="Optional"/> names an optional list
    /// attribute of the class, written unset rather than as an empty list.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    internal sealed class ExpressAttribute : Attribute
    {
        public ExpressAttribute(params string[] names)
        {
            Names = names;
        }

        public string[] Names { get; }

        public string Derived { get; set; }

        public string Optional { get; set; }
    }

    /// <summary>
    /// One attribute position of an entity class.
    /// </summary>
    internal sealed class Slot
    {
        public string Name;
        public PropertyInfo Property;
        public bool Derived;
        public bool Optional;
    }

    /// <summary>
    /// The STEP name and the full attribute list (inherited first) of an entity class, and the
    /// lookups by STEP name the reader needs.
    /// </summary>
    internal sealed class EntityMeta
    {
        private static readonly ConcurrentDictionary<Type, EntityMeta> Cache = new ConcurrentDictionary<Type, EntityMeta>();
        private static readonly ConcurrentDictionary<Type, Type> ItemTypes = new ConcurrentDictionary<Type, Type>();
        private static Dictionary<string, Type> _entityTypes;
        private static Dictionary<string, Type> _valueTypes;

        private EntityMeta(Type type)
        {
            StepName = type.Name.ToUpperInvariant();
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(PersistEntity); t = t.BaseType)
            {
                chain.Insert(0, t);
            }

            var derived = new HashSet<string>(chain
                .Select(t => t.GetCustomAttribute<ExpressAttribute>()?.Derived)
                .Where(name => name != null));
            var optional = new HashSet<string>(chain
                .Select(t => t.GetCustomAttribute<ExpressAttribute>()?.Optional)
                .Where(name => name != null));
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            Slots = chain
                .SelectMany(t => t.GetCustomAttribute<ExpressAttribute>()?.Names ?? new string[0])
                .Select(name => new Slot
                {
                    Name = name,
                    Property = type.GetProperty(name, flags),
                    Derived = derived.Contains(name),
                    Optional = optional.Contains(name)
                })
                .ToArray();
        }

        public string StepName { get; }

        public Slot[] Slots { get; }

        public static EntityMeta Get(Type type) => Cache.GetOrAdd(type, t => new EntityMeta(t));

        /// <summary>Instantiable entity classes by STEP name, e.g. IFCPROJECT.</summary>
        public static Type FindEntityType(string stepName)
        {
            _entityTypes ??= typeof(PersistEntity).Assembly.GetTypes()
                .Where(t => typeof(PersistEntity).IsAssignableFrom(t) && !t.IsAbstract && t != typeof(RawEntity))
                .ToDictionary(t => t.Name.ToUpperInvariant());
            return _entityTypes.TryGetValue(stepName, out var type) ? type : null;
        }

        /// <summary>Defined types by STEP name, e.g. IFCLENGTHMEASURE.</summary>
        public static Type FindValueType(string stepName)
        {
            _valueTypes ??= typeof(PersistEntity).Assembly.GetTypes()
                .Where(t => t.IsValueType && typeof(IStepValue).IsAssignableFrom(t))
                .ToDictionary(t => t.Name.ToUpperInvariant());
            return _valueTypes.TryGetValue(stepName, out var type) ? type : null;
        }

        /// <summary>The item type of a list type, or null when it is not a list.</summary>
        public static Type ItemTypeOf(Type listType) => ItemTypes.GetOrAdd(listType, type => type == typeof(string)
            ? null
            : new[] { type }.Concat(type.GetInterfaces())
                .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                .Select(i => i.GetGenericArguments()[0])
                .FirstOrDefault());
    }

    /// <summary>
    /// An entity read from a file whose type this toolkit does not model. Its STEP text is kept
    /// and written back unchanged under the same label.
    /// </summary>
    internal sealed class RawEntity : PersistEntity
    {
        public string Text { get; set; }
    }

    /// <summary>
    /// Writes a model as an IFC4 STEP physical file.
    /// </summary>
    internal static class StepWriter
    {
        public static void Write(TextWriter writer, IEnumerable<PersistEntity> entities, string fileName)
        {
            var timeStamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            writer.WriteLine("ISO-10303-21;");
            writer.WriteLine("HEADER;");
            writer.WriteLine("FILE_DESCRIPTION((''),'2;1');");
            writer.WriteLine("FILE_NAME(" + EncodeString(fileName) + ",'" + timeStamp + "',(''),(''),'','','');");
            // The schema is always written as IFC4 here, whereas Xbim's SaveAs writes the schema
            // of the model being saved, which can also be IFC2X3.
            writer.WriteLine("FILE_SCHEMA(('IFC4'));");
            writer.WriteLine("ENDSEC;");
            writer.WriteLine("DATA;");
            var line = new StringBuilder();
            foreach (var entity in entities)
            {
                line.Clear();
                line.Append('#').Append(entity.EntityLabel).Append('=');
                if (entity is RawEntity raw)
                {
                    line.Append(raw.Text);
                }
                else
                {
                    WriteEntity(line, entity);
                }

                writer.Write(line.Append(';').AppendLine().ToString());
            }

            writer.WriteLine("ENDSEC;");
            writer.WriteLine("END-ISO-10303-21;");
        }

        private static void WriteEntity(StringBuilder line, PersistEntity entity)
        {
            var meta = EntityMeta.Get(entity.GetType());
            line.Append(meta.StepName).Append('(');
            for (int i = 0; i < meta.Slots.Length; i++)
            {
                if (i > 0)
                {
                    line.Append(',');
                }

                var slot = meta.Slots[i];
                var value = slot.Derived ? null : slot.Property?.GetValue(entity);
                bool empty = value == null || (value is IItemList && !((IEnumerable)value).Cast<object>().Any());
                if (slot.Derived)
                {
                    line.Append('*');
                }
                else if (empty && entity.Unmapped != null && entity.Unmapped.TryGetValue(i, out var text))
                {
                    line.Append(text);
                }
                else
                {
                    WriteValue(line, empty && slot.Optional ? null : value, slot.Property?.PropertyType ?? typeof(object));
                }
            }

            line.Append(')');
        }

        /// <summary>
        /// Writes one value. A defined-type value whose declared type is a select (an interface) is
        /// written typed, e.g. IFCLABEL('x'); where the attribute or list is of that very type it is
        /// written bare.
        /// </summary>
        private static void WriteValue(StringBuilder line, object value, Type declared)
        {
            switch (value)
            {
                case null:
                    line.Append('$');
                    break;
                case PersistEntity entity:
                    line.Append('#').Append(entity.EntityLabel);
                    break;
                case string text:
                    line.Append(EncodeString(text));
                    break;
                case bool flag:
                    line.Append(flag ? ".T." : ".F.");
                    break;
                case Enum enumValue:
                    line.Append('.').Append(enumValue.ToString()).Append('.');
                    break;
                case double real:
                    line.Append(FormatReal(real));
                    break;
                case int _:
                case long _:
                    line.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
                    break;
                case IStepValue defined:
                    var plain = Nullable.GetUnderlyingType(declared) ?? declared;
                    if (plain == value.GetType())
                    {
                        WriteValue(line, defined.Value, typeof(object));
                    }
                    else
                    {
                        line.Append(value.GetType().Name.ToUpperInvariant()).Append('(');
                        WriteValue(line, defined.Value, typeof(object));
                        line.Append(')');
                    }

                    break;
                case IEnumerable list:
                    var itemType = EntityMeta.ItemTypeOf(declared) ?? typeof(object);
                    line.Append('(');
                    bool first = true;
                    foreach (var item in list)
                    {
                        if (!first)
                        {
                            line.Append(',');
                        }

                        WriteValue(line, item, itemType);
                        first = false;
                    }

                    line.Append(')');
                    break;
                default:
                    throw new InvalidOperationException($"A value of type {value.GetType().Name} cannot be written to STEP.");
            }
        }

        /// <summary>
        /// A STEP real always has a decimal point: 1 → "1.", 1E-05 → "1.E-05".
        /// </summary>
        private static string FormatReal(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new InvalidOperationException("A real that is not finite cannot be written to STEP.");
            }

            var text = value.ToString("R", CultureInfo.InvariantCulture);
            if (text.IndexOf('.') >= 0)
            {
                return text;
            }

            int exponent = text.IndexOf('E');
            return exponent < 0 ? text + "." : text.Insert(exponent, ".");
        }

        /// <summary>
        /// Quotes a string per ISO 10303-21: quotes and backslashes are doubled, and characters outside
        /// printable ASCII go in \X2\ (UTF-16 units of the basic plane) or \X4\ (other planes) groups
        /// ended by \X0\.
        /// </summary>
        public static string EncodeString(string text)
        {
            var sb = new StringBuilder(text.Length + 2).Append('\'');
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c >= 0x20 && c <= 0x7E)
                {
                    sb.Append(c == '\'' ? "''" : c == '\\' ? "\\\\" : c.ToString());
                }
                else if (char.IsSurrogatePair(text, i))
                {
                    sb.Append("\\X4\\").Append(char.ConvertToUtf32(text, i).ToString("X8")).Append("\\X0\\");
                    i++;
                }
                else
                {
                    sb.Append("\\X2\\");
                    while (i < text.Length && (text[i] < 0x20 || text[i] > 0x7E) && !char.IsSurrogatePair(text, i))
                    {
                        sb.Append(((int)text[i]).ToString("X4"));
                        i++;
                    }

                    sb.Append("\\X0\\");
                    i--;
                }
            }

            return sb.Append('\'').ToString();
        }
    }

    /// <summary>
    /// Reads the DATA section of a STEP physical file into entity objects, keeping every label.
    /// </summary>
    internal sealed class StepReader
    {
        private sealed class Ref
        {
            public int Label;
        }

        private sealed class EnumValue
        {
            public string Name;
        }

        private sealed class Typed
        {
            public string Name;
            public object Value;
        }

        private sealed class Record
        {
            public PersistEntity Entity;
            public List<object> Values;
            public List<string> Texts;
        }

        private static readonly object DerivedValue = new object();
        private static readonly ConcurrentDictionary<Type, Func<IItemList>> ListFactories = new ConcurrentDictionary<Type, Func<IItemList>>();
        private static readonly ConcurrentDictionary<Type, Tuple<Type, Func<object, object>>> ValueFactories = new ConcurrentDictionary<Type, Tuple<Type, Func<object, object>>>();

        private string _s;
        private int _p;

        /// <summary>
        /// Reads all entities of the file, in file order. Throws when the file is not an IFC4 STEP file.
        /// </summary>
        public static List<PersistEntity> Read(TextReader reader)
        {
            var reading = new StepReader();
            var records = new List<Record>();
            var byLabel = new Dictionary<int, PersistEntity>();
            string schema = null;
            bool inData = false;
            foreach (var text in SplitRecords(reader))
            {
                if (!inData)
                {
                    if (text.StartsWith("FILE_SCHEMA", StringComparison.OrdinalIgnoreCase))
                    {
                        schema = text;
                    }

                    inData = text == "DATA" || text.StartsWith("DATA(", StringComparison.Ordinal);
                    // A file is refused here unless its FILE_SCHEMA holds a name starting with
                    // 'IFC4, unlike Xbim's IfcStore.Open, which also opens IFC2X3 files.
                    if (inData && (schema == null || schema.IndexOf("'IFC4", StringComparison.OrdinalIgnoreCase) < 0))
                    {
                        throw new InvalidDataException("The file is not an IFC4 STEP file (" + (schema ?? "no FILE_SCHEMA") + ").");
                    }

                    continue;
                }

                if (text == "ENDSEC")
                {
                    break;
                }

                var record = reading.ParseRecord(text);
                if (byLabel.ContainsKey(record.Entity.EntityLabel))
                {
                    throw new InvalidDataException($"Entity #{record.Entity.EntityLabel} is defined twice.");
                }

                byLabel.Add(record.Entity.EntityLabel, record.Entity);
                records.Add(record);
            }

            if (!inData)
            {
                throw new InvalidDataException("The file has no DATA section.");
            }

            foreach (var record in records.Where(r => r.Values != null))
            {
                Assign(record, byLabel);
            }

            return records.Select(r => r.Entity).ToList();
        }

        /// <summary>
        /// Splits the file into records at semicolons outside strings, dropping comments and line breaks.
        /// </summary>
        private static IEnumerable<string> SplitRecords(TextReader reader)
        {
            var sb = new StringBuilder();
            bool inString = false;
            int c;
            while ((c = reader.Read()) >= 0)
            {
                char ch = (char)c;
                if (ch == '\r' || ch == '\n')
                {
                    continue;
                }

                if (inString)
                {
                    sb.Append(ch);
                    inString = ch != '\'';
                }
                else if (ch == '/' && reader.Peek() == '*')
                {
                    reader.Read();
                    int previous = 0;
                    while ((c = reader.Read()) >= 0 && !(previous == '*' && c == '/'))
                    {
                        previous = c;
                    }
                }
                else if (ch == ';')
                {
                    yield return sb.ToString().Trim();
                    sb.Clear();
                }
                else
                {
                    inString = ch == '\'';
                    sb.Append(ch);
                }
            }
        }

        private Record ParseRecord(string text)
        {
            _s = text;
            _p = 0;
            Expect('#');
            int label = int.Parse(ReadWhile(char.IsDigit), CultureInfo.InvariantCulture);
            SkipSpace();
            Expect('=');
            SkipSpace();
            var body = _s.Substring(_p);
            var name = ReadWhile(ch => char.IsLetterOrDigit(ch) || ch == '_').ToUpperInvariant();
            var type = name.Length > 0 ? EntityMeta.FindEntityType(name) : null;
            if (type == null)
            {
                return new Record { Entity = new RawEntity { EntityLabel = label, Text = body } };
            }

            var entity = (PersistEntity)Activator.CreateInstance(type, true);
            entity.EntityLabel = label;
            var record = new Record { Entity = entity, Values = new List<object>(), Texts = new List<string>() };
            SkipSpace();
            Expect('(');
            SkipSpace();
            while (_s[_p] != ')')
            {
                int start = _p;
                record.Values.Add(ParseValue());
                record.Texts.Add(_s.Substring(start, _p - start).Trim());
                SkipSpace();
                if (_s[_p] == ',')
                {
                    _p++;
                }
            }

            return record;
        }

        private object ParseValue()
        {
            SkipSpace();
            char c = _s[_p];
            switch (c)
            {
                case '$':
                    _p++;
                    return null;
                case '*':
                    _p++;
                    return DerivedValue;
                case '#':
                    _p++;
                    return new Ref { Label = int.Parse(ReadWhile(char.IsDigit), CultureInfo.InvariantCulture) };
                case '\'':
                    return ParseString();
                case '"':
                    _p++;
                    var binary = ReadWhile(ch => ch != '"');
                    _p++;
                    return binary;
                case '.':
                    _p++;
                    var name = ReadWhile(ch => ch != '.');
                    _p++;
                    return new EnumValue { Name = name.Trim() };
                case '(':
                    _p++;
                    var list = new List<object>();
                    SkipSpace();
                    while (_s[_p] != ')')
                    {
                        list.Add(ParseValue());
                        SkipSpace();
                        if (_s[_p] == ',')
                        {
                            _p++;
                        }
                    }

                    _p++;
                    return list;
            }

            if (char.IsDigit(c) || c == '-' || c == '+')
            {
                var number = ReadWhile(ch => char.IsDigit(ch) || ch == '.' || ch == 'E' || ch == 'e' || ch == '-' || ch == '+');
                if (number.IndexOfAny(new[] { '.', 'E', 'e' }) < 0)
                {
                    return long.Parse(number, CultureInfo.InvariantCulture);
                }

                return double.Parse(number, NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            var typeName = ReadWhile(ch => char.IsLetterOrDigit(ch) || ch == '_');
            if (typeName.Length == 0)
            {
                throw new InvalidDataException($"Unexpected '{c}' at {_p} in STEP record: {Excerpt}");
            }

            SkipSpace();
            Expect('(');
            var typed = new Typed { Name = typeName.ToUpperInvariant(), Value = ParseValue() };
            SkipSpace();
            Expect(')');
            return typed;
        }

        /// <summary>
        /// Decodes a quoted string: '' and \\ and the \X\, \X2\, \X4\ and \S\ escapes.
        /// </summary>
        private string ParseString()
        {
            var sb = new StringBuilder();
            _p++;
            while (true)
            {
                char c = _s[_p++];
                if (c == '\'')
                {
                    if (_p < _s.Length && _s[_p] == '\'')
                    {
                        sb.Append('\'');
                        _p++;
                        continue;
                    }

                    return sb.ToString();
                }

                if (c != '\\')
                {
                    sb.Append(c);
                }
                else if (_s[_p] == '\\')
                {
                    sb.Append('\\');
                    _p++;
                }
                else if (string.CompareOrdinal(_s, _p, "X2\\", 0, 3) == 0 || string.CompareOrdinal(_s, _p, "X4\\", 0, 3) == 0)
                {
                    int width = _s[_p + 1] == '2' ? 4 : 8;
                    _p += 3;
                    while (_s[_p] != '\\')
                    {
                        int code = int.Parse(_s.Substring(_p, width), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                        sb.Append(width == 4 ? ((char)code).ToString() : char.ConvertFromUtf32(code));
                        _p += width;
                    }

                    _p += 4; // \X0\
                }
                else if (string.CompareOrdinal(_s, _p, "X\\", 0, 2) == 0)
                {
                    sb.Append((char)int.Parse(_s.Substring(_p + 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    _p += 4;
                }
                else if (string.CompareOrdinal(_s, _p, "S\\", 0, 2) == 0)
                {
                    sb.Append((char)(_s[_p + 2] + 128));
                    _p += 3;
                }
                else if (_s[_p] == 'P' && _s[_p + 2] == '\\')
                {
                    _p += 3; // code page switch \P?\, not needed for the escapes above
                }
                else
                {
                    sb.Append('\\');
                }
            }
        }

        private string Excerpt => _s.Length <= 80 ? _s : _s.Substring(0, 80) + "...";

        private string ReadWhile(Func<char, bool> accept)
        {
            int start = _p;
            while (_p < _s.Length && accept(_s[_p]))
            {
                _p++;
            }

            return _s.Substring(start, _p - start);
        }

        private void SkipSpace()
        {
            while (_p < _s.Length && char.IsWhiteSpace(_s[_p]))
            {
                _p++;
            }
        }

        private void Expect(char c)
        {
            if (_p >= _s.Length || _s[_p] != c)
            {
                throw new InvalidDataException($"Expected '{c}' at {_p} in STEP record: {Excerpt}");
            }

            _p++;
        }

        /// <summary>
        /// Sets each attribute of a read entity. Values that do not fit the property (or have no
        /// property) are kept as text and written back as read.
        /// </summary>
        private static void Assign(Record record, Dictionary<int, PersistEntity> byLabel)
        {
            var entity = record.Entity;
            var slots = EntityMeta.Get(entity.GetType()).Slots;
            for (int i = 0; i < record.Values.Count && i < slots.Length; i++)
            {
                var slot = slots[i];
                var node = record.Values[i];
                if (slot.Derived || node == null || node == DerivedValue)
                {
                    continue;
                }

                var property = slot.Property;
                bool done = false;
                if (property != null && TryConvert(node, property.PropertyType, byLabel, out var value))
                {
                    if (property.CanWrite)
                    {
                        property.SetValue(entity, value);
                        done = true;
                    }
                    else if (property.GetValue(entity) is IItemList target && value is IEnumerable items)
                    {
                        foreach (var item in items)
                        {
                            target.AddItem(item);
                        }

                        done = true;
                    }
                }

                if (!done)
                {
                    (entity.Unmapped ??= new Dictionary<int, string>())[i] = record.Texts[i];
                }
            }
        }

        private static bool TryConvert(object node, Type target, Dictionary<int, PersistEntity> byLabel, out object result)
        {
            result = null;
            var type = Nullable.GetUnderlyingType(target) ?? target;
            switch (node)
            {
                case null:
                    return !type.IsValueType || type != target;
                case Ref reference:
                    return byLabel.TryGetValue(reference.Label, out var entity) && type.IsInstanceOfType(result = entity);
                case EnumValue enumValue:
                    if (type == typeof(bool) && (enumValue.Name == "T" || enumValue.Name == "F"))
                    {
                        result = enumValue.Name == "T";
                        return true;
                    }

                    if (type.IsEnum && Enum.IsDefined(type, enumValue.Name))
                    {
                        result = Enum.Parse(type, enumValue.Name);
                        return true;
                    }

                    return ConvertToDefinedType(node, type, byLabel, out result);
                case Typed typed:
                    var valueType = EntityMeta.FindValueType(typed.Name);
                    return valueType != null && type.IsAssignableFrom(valueType)
                        && ConvertToDefinedType(typed.Value, valueType, byLabel, out result);
                case List<object> list:
                    var itemType = EntityMeta.ItemTypeOf(type);
                    if (itemType == null)
                    {
                        return false;
                    }

                    var items = ListFactories.GetOrAdd(itemType, t => Expression.Lambda<Func<IItemList>>(Expression.New(
                        typeof(ItemSet<>).MakeGenericType(t).GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic)[0],
                        Expression.Constant(null, typeof(IPersistEntity)))).Compile())();
                    foreach (var itemNode in list)
                    {
                        if (!TryConvert(itemNode, itemType, byLabel, out var item))
                        {
                            return false;
                        }

                        items.AddItem(item);
                    }

                    result = items;
                    return type.IsInstanceOfType(items);
            }

            if (type.IsInstanceOfType(node))
            {
                result = node;
                return true;
            }

            if ((type == typeof(double) || type == typeof(int) || type == typeof(long)) && (node is long || (node is double && type == typeof(double))))
            {
                result = Convert.ChangeType(node, type, CultureInfo.InvariantCulture);
                return true;
            }

            return ConvertToDefinedType(node, type, byLabel, out result);
        }

        /// <summary>
        /// Builds a defined-type value (e.g. IfcLengthMeasure) from its plain STEP value.
        /// </summary>
        private static bool ConvertToDefinedType(object node, Type type, Dictionary<int, PersistEntity> byLabel, out object result)
        {
            result = null;
            if (!type.IsValueType || !typeof(IStepValue).IsAssignableFrom(type))
            {
                return false;
            }

            var factory = ValueFactories.GetOrAdd(type, t =>
            {
                var constructor = t.GetConstructors().First(c => c.GetParameters().Length == 1);
                var parameter = Expression.Parameter(typeof(object));
                var plainType = constructor.GetParameters()[0].ParameterType;
                var create = Expression.Lambda<Func<object, object>>(
                    Expression.Convert(Expression.New(constructor, Expression.Convert(parameter, plainType)), typeof(object)),
                    parameter).Compile();
                return Tuple.Create(plainType, create);
            });
            if (!TryConvert(node, factory.Item1, byLabel, out var plain) || plain == null)
            {
                return false;
            }

            result = factory.Item2(plain);
            return true;
        }
    }
}
