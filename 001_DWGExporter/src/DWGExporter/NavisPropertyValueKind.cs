/*
 * Kinds of property value: text, flag, numbers, measures and date-time.
 */
namespace DWGExporter
{
    internal enum NavisPropertyValueKind
    {
        Text,
        Boolean,
        Integer,
        Real,
        Length,
        Area,
        Volume,
        DateTime,
    }
}
