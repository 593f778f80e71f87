// Replaces part of the Xbim toolkit (IFC4 defined types): written from this project's callers.
namespace Xbim.Ifc4.MeasureResource
{
    /// <summary>The select of values a property may hold.</summary>
    public interface IfcValue { }

    /// <summary>
    /// Models IFC4 measure and label values as record structs that each wrap one string, double,
    /// long or bool, built implicitly from the raw value; some numeric types also convert back to
    /// double. IfcGloballyUniqueId turns a Guid into 22 characters by prefixing its 32 hex digits
    /// with a zero, then writing each group of three hex digits as two characters of its
    /// 64-character alphabet. Reading a GlobalId reverses these steps.
    /// </summary>
    public readonly record struct IfcLabel(string Value) : IfcValue
    {
        public static implicit operator IfcLabel(string value) => new(value);
        public override string ToString() => Value;
    }

    public readonly record struct IfcText(string Value) : IfcValue
    {
        public static implicit operator IfcText(string value) => new(value);
        public override string ToString() => Value;
    }

    public readonly record struct IfcIdentifier(string Value) : IfcValue
    {
        public static implicit operator IfcIdentifier(string value) => new(value);
        public override string ToString() => Value;
    }

    public readonly record struct IfcReal(double Value) : IfcValue
    {
        public static implicit operator IfcReal(double value) => new(value);
        public static implicit operator double(IfcReal value) => value.Value;
    }

    public readonly record struct IfcInteger(long Value) : IfcValue
    {
        public static implicit operator IfcInteger(long value) => new(value);
    }

    public readonly record struct IfcPositiveInteger(long Value)
    {
        public static implicit operator IfcPositiveInteger(long value) => new(value);
    }

    public readonly record struct IfcLengthMeasure(double Value) : IfcValue
    {
        public static implicit operator IfcLengthMeasure(double value) => new(value);
        public static implicit operator double(IfcLengthMeasure value) => value.Value;
    }

    public readonly record struct IfcPositiveLengthMeasure(double Value)
    {
        public static implicit operator IfcPositiveLengthMeasure(double value) => new(value);
        public static implicit operator double(IfcPositiveLengthMeasure value) => value.Value;
    }

    public readonly record struct IfcNonNegativeLengthMeasure(double Value)
    {
        public static implicit operator IfcNonNegativeLengthMeasure(double value) => new(value);
        public static implicit operator double(IfcNonNegativeLengthMeasure value) => value.Value;
    }

    public readonly record struct IfcNormalisedRatioMeasure(double Value)
    {
        public static implicit operator IfcNormalisedRatioMeasure(double value) => new(value);
    }

    public readonly record struct IfcBoolean(bool Value)
    {
        public static implicit operator IfcBoolean(bool value) => new(value);
    }

    public readonly record struct IfcLogical(bool? Value)
    {
        public static implicit operator IfcLogical(bool? value) => new(value);
    }
}

namespace Xbim.Ifc4.UtilityResource
{
    /// <summary>IFC's 22-character GlobalId: a GUID's 128 bits in base 64 over 0-9A-Za-z_$.</summary>
    public readonly record struct IfcGloballyUniqueId(string Value)
    {
        private const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        public static implicit operator IfcGloballyUniqueId(string value) => new(value);

        public override string ToString() => Value;

        public static string ConvertToBase64(Guid guid)
        {
            // 4 zero bits and the 32 hex digits make 132 bits: each 3 hex digits give 2 characters.
            var hex = "0" + guid.ToString("N");
            var text = new char[22];
            for (var index = 0; index < 11; index++)
            {
                var bits = Convert.ToInt32(hex.Substring(index * 3, 3), 16);
                text[index * 2] = Digits[bits >> 6];
                text[index * 2 + 1] = Digits[bits & 63];
            }
            return new string(text);
        }

        public static Guid ConvertFromBase64(IfcGloballyUniqueId id)
        {
            var text = id.Value;
            if (text is null || text.Length != 22 || text.Any(c => Digits.IndexOf(c) < 0) || text[0] > '3')
                throw new ArgumentOutOfRangeException(nameof(id), "An IFC GlobalId has 22 characters of 0-9A-Za-z_$, the first 0-3.");
            var hex = string.Concat(Enumerable.Range(0, 11).Select(index => (Digits.IndexOf(text[index * 2]) * 64 + Digits.IndexOf(text[index * 2 + 1])).ToString("x3")));
            return Guid.ParseExact(hex.Substring(1), "N");
        }
    }
}
