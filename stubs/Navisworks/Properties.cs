// Stand-in for the Navisworks host API: property categories, properties and their typed values
// (VariantData, NamedConstant).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Navisworks.Api
{
    /// <summary>
    /// The property categories (tabs) of one model item, in scene order.
    /// </summary>
    public class PropertyCategoryCollection : IEnumerable<PropertyCategory>
    {
        private readonly List<PropertyCategory> _categories;

        internal PropertyCategoryCollection(List<PropertyCategory> categories)
        {
            _categories = categories;
        }

        /// <summary>Enumerates the categories in order.</summary>
        public IEnumerator<PropertyCategory> GetEnumerator()
        {
            return _categories.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A named group of properties, such as "Item" or "Material".
    /// </summary>
    public class PropertyCategory
    {
        internal PropertyCategory(string displayName, DataPropertyCollection properties)
        {
            DisplayName = displayName;
            Properties = properties;
        }

        /// <summary>Category name.</summary>
        public string DisplayName { get; }

        /// <summary>The category's properties.</summary>
        public DataPropertyCollection Properties { get; }
    }

    /// <summary>
    /// The properties of one category, in scene order.
    /// </summary>
    public class DataPropertyCollection : IEnumerable<DataProperty>
    {
        private readonly List<DataProperty> _properties;

        internal DataPropertyCollection(List<DataProperty> properties)
        {
            _properties = properties;
        }

        /// <summary>Number of properties.</summary>
        public int Count => _properties.Count;

        /// <summary>Enumerates the properties in order.</summary>
        public IEnumerator<DataProperty> GetEnumerator()
        {
            return _properties.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// One named property value.
    /// </summary>
    public class DataProperty
    {
        internal DataProperty(string displayName, VariantData value)
        {
            DisplayName = displayName;
            Value = value;
        }

        /// <summary>Property name.</summary>
        public string DisplayName { get; }

        /// <summary>The typed value.</summary>
        public VariantData Value { get; }
    }

    /// <summary>
    /// A value of one of the host's property types. Each IsX tells the type; the matching ToX
    /// reads it and any other ToX throws, except <see cref="ToDisplayString"/>, which gives text for
    /// every type.
    /// </summary>
    public class VariantData
    {
        private readonly VariantKind _kind;
        private readonly object _value;

        internal VariantData(VariantKind kind, object value)
        {
            _kind = kind;
            _value = value;
        }

        /// <summary>True for an empty value.</summary>
        public bool IsNone => _kind == VariantKind.None;

        /// <summary>True for a yes/no value.</summary>
        public bool IsBoolean => _kind == VariantKind.Boolean;

        /// <summary>True for a 32-bit integer.</summary>
        public bool IsInt32 => _kind == VariantKind.Int32;

        /// <summary>True for a plain number.</summary>
        public bool IsDouble => _kind == VariantKind.Double;

        /// <summary>True for a length in document units.</summary>
        public bool IsDoubleLength => _kind == VariantKind.DoubleLength;

        /// <summary>True for an area.</summary>
        public bool IsDoubleArea => _kind == VariantKind.DoubleArea;

        /// <summary>True for a volume.</summary>
        public bool IsDoubleVolume => _kind == VariantKind.DoubleVolume;

        /// <summary>True for an angle.</summary>
        public bool IsDoubleAngle => _kind == VariantKind.DoubleAngle;

        /// <summary>True for a date and time.</summary>
        public bool IsDateTime => _kind == VariantKind.DateTime;

        /// <summary>True for text meant for display.</summary>
        public bool IsDisplayString => _kind == VariantKind.DisplayString;

        /// <summary>True for an identifier text.</summary>
        public bool IsIdentifierString => _kind == VariantKind.IdentifierString;

        /// <summary>True for a named constant.</summary>
        public bool IsNamedConstant => _kind == VariantKind.NamedConstant;

        /// <summary>True for a 2D point.</summary>
        public bool IsPoint2D => _kind == VariantKind.Point2D;

        /// <summary>True for a 3D point.</summary>
        public bool IsPoint3D => _kind == VariantKind.Point3D;

        /// <summary>Reads a yes/no value.</summary>
        public bool ToBoolean()
        {
            return (bool)Expect(VariantKind.Boolean);
        }

        /// <summary>Reads an integer.</summary>
        public int ToInt32()
        {
            return (int)Expect(VariantKind.Int32);
        }

        /// <summary>Reads a plain number.</summary>
        public double ToDouble()
        {
            return (double)Expect(VariantKind.Double);
        }

        /// <summary>Reads a length.</summary>
        public double ToDoubleLength()
        {
            return (double)Expect(VariantKind.DoubleLength);
        }

        /// <summary>Reads an area.</summary>
        public double ToDoubleArea()
        {
            return (double)Expect(VariantKind.DoubleArea);
        }

        /// <summary>Reads a volume.</summary>
        public double ToDoubleVolume()
        {
            return (double)Expect(VariantKind.DoubleVolume);
        }

        /// <summary>Reads an angle.</summary>
        public double ToDoubleAngle()
        {
            return (double)Expect(VariantKind.DoubleAngle);
        }

        /// <summary>Reads a date and time.</summary>
        public DateTime ToDateTime()
        {
            return (DateTime)Expect(VariantKind.DateTime);
        }

        /// <summary>Reads an identifier text.</summary>
        public string ToIdentifierString()
        {
            return (string)Expect(VariantKind.IdentifierString);
        }

        /// <summary>Reads a named constant.</summary>
        public NamedConstant ToNamedConstant()
        {
            return (NamedConstant)Expect(VariantKind.NamedConstant);
        }

        /// <summary>Reads a 2D point.</summary>
        public Point2D ToPoint2D()
        {
            return (Point2D)Expect(VariantKind.Point2D);
        }

        /// <summary>Reads a 3D point.</summary>
        public Point3D ToPoint3D()
        {
            return (Point3D)Expect(VariantKind.Point3D);
        }

        /// <summary>
        /// The value as display text: the text itself for strings, the constant's name, numbers
        /// in invariant form, points as "x, y[, z]", and "" for an empty value.
        /// </summary>
        public string ToDisplayString()
        {
            switch (_value)
            {
                case null:
                    return string.Empty;
                case NamedConstant constant:
                    return constant.DisplayName;
                case Point2D p2:
                    return string.Format(CultureInfo.InvariantCulture, "{0}, {1}", p2.X, p2.Y);
                case Point3D p3:
                    return string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}", p3.X, p3.Y, p3.Z);
                case DateTime time:
                    return time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                default:
                    return Convert.ToString(_value, CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }

        /// <summary>
        /// "Type:Value", for example "DoubleLength:2500" or "DisplayString:Steel".
        /// </summary>
        public override string ToString()
        {
            return _kind + ":" + ToDisplayString();
        }

        private object Expect(VariantKind kind)
        {
            if (_kind != kind)
            {
                throw new InvalidOperationException("The value is " + _kind + ", not " + kind + ".");
            }

            return _value;
        }
    }

    /// <summary>
    /// The property types a <see cref="VariantData"/> can hold.
    /// </summary>
    internal enum VariantKind
    {
        None,
        Boolean,
        Int32,
        Double,
        DoubleLength,
        DoubleArea,
        DoubleVolume,
        DoubleAngle,
        DateTime,
        DisplayString,
        IdentifierString,
        NamedConstant,
        Point2D,
        Point3D
    }

    /// <summary>
    /// A constant known by name, such as an option value "RoamerGUI_PickResolution:4".
    /// </summary>
    public class NamedConstant
    {
        /// <summary>
        /// Creates a constant with the given name.
        /// </summary>
        public NamedConstant(string name)
        {
            DisplayName = name ?? throw new ArgumentNullException(nameof(name));
        }

        /// <summary>The constant's name.</summary>
        public string DisplayName { get; }

        /// <summary>The constant's name.</summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }
}
