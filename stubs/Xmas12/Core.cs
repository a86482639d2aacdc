// Stand-in for the Xmas12 company library (not served by any registry): the core types,
// string helpers and diagnosis items that MPC.BLL calls, and nothing more.
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Xmas12.Core
{
    public enum PressureType
    {
        Gauge,
        Absolute
    }

    public enum XResult
    {
        Success,
        Abort,
        Failed_By_Execute
    }

    public abstract class Unit
    {
        protected Unit(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class PressureUnit : Unit
    {
        public static readonly PressureUnit kPa = new PressureUnit("kPa", 1);
        public static readonly PressureUnit MPa = new PressureUnit("MPa", 1000);
        public static readonly PressureUnit Pa = new PressureUnit("Pa", 0.001);

        private PressureUnit(string name, double factorTokPa) : base(name)
        {
            FactorTokPa = factorTokPa;
        }

        public double FactorTokPa { get; }

        public static double ConverttoKPa(double value, PressureUnit unit)
        {
            return value * unit.FactorTokPa;
        }

        public static double ConvertFromKPa(double value_kPa, PressureUnit unit)
        {
            return value_kPa / unit.FactorTokPa;
        }
    }

    public static class Units
    {
        private static readonly Unit[] _AllUnits = { PressureUnit.kPa, PressureUnit.MPa, PressureUnit.Pa };

        /// <summary>
        /// The unit with the given name (case sensitive, "MPa" is not "mPa"), or null.
        /// </summary>
        public static Unit? GetUnitByName(string name)
        {
            foreach (var unit in _AllUnits)
            {
                if (unit.Name == name)
                    return unit;
            }
            return null;
        }
    }

    public class XVersion : IComparable<XVersion>
    {
        public XVersion(int major, int minor, int build)
        {
            Major = major;
            Minor = minor;
            Build = build;
        }

        public int Major { get; }
        public int Minor { get; }
        public int Build { get; }

        /// <summary>
        /// Parses "1.2.3"; missing parts are 0.
        /// </summary>
        public static XVersion Parse(string text)
        {
            var parts = text.Trim().Split('.');
            int[] numbers = new int[3];
            for (int i = 0; i < parts.Length && i < numbers.Length; ++i)
            {
                numbers[i] = int.Parse(parts[i], CultureInfo.InvariantCulture);
            }
            return new XVersion(numbers[0], numbers[1], numbers[2]);
        }

        public int CompareTo(XVersion? other)
        {
            if (other == null)
                return 1;
            if (Major != other.Major)
                return Major.CompareTo(other.Major);
            if (Minor != other.Minor)
                return Minor.CompareTo(other.Minor);
            return Build.CompareTo(other.Build);
        }

        public override string ToString()
        {
            return $"{Major}.{Minor}.{Build}";
        }
    }
}

namespace Xmas12.DotNetEx
{
    public static class XString
    {
        private static readonly Regex _ValueWithUnit = new Regex(@"^\s*([-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?)\s*(\S*)");

        /// <summary>
        /// Splits "0.35MPa gauge" into 0.35 and "MPa": the unit is the first word after the number.
        /// False when the text does not start with a number.
        /// </summary>
        public static bool ParseValueWithUnitText(string text, out double value, out string unitText)
        {
            value = 0;
            unitText = string.Empty;
            var match = _ValueWithUnit.Match(text);
            if (!match.Success)
                return false;
            value = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            unitText = match.Groups[2].Value;
            return true;
        }
    }
}

namespace Xmas12.Diagnosis
{
    public class DiagnosisItem
    {
        public DiagnosisItem(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString()
        {
            return Name;
        }
    }
}
