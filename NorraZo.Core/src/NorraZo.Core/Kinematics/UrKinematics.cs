namespace NorraZo.Core.Kinematics
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text.RegularExpressions;

    public sealed class UrKinematics
    {
        private const double HalfPi = Math.PI / 2.0;

        public UrKinematics(double[] d, double[] a, double[] alpha)
        {
            this.D = ValidateSixValues(d, nameof(d));
            this.A = ValidateSixValues(a, nameof(a));
            this.Alpha = ValidateSixValues(alpha, nameof(alpha));
            this.CosAlpha = new[]
            {
                Math.Cos(this.Alpha[0]),
                Math.Cos(this.Alpha[1]),
                Math.Cos(this.Alpha[2]),
                Math.Cos(this.Alpha[3]),
                Math.Cos(this.Alpha[4]),
                Math.Cos(this.Alpha[5])
            };
            this.SinAlpha = new[]
            {
                Math.Sin(this.Alpha[0]),
                Math.Sin(this.Alpha[1]),
                Math.Sin(this.Alpha[2]),
                Math.Sin(this.Alpha[3]),
                Math.Sin(this.Alpha[4]),
                Math.Sin(this.Alpha[5])
            };
        }

        public double[] D { get; }

        public double[] A { get; }

        public double[] Alpha { get; }

        public double[] CosAlpha { get; }

        public double[] SinAlpha { get; }

        public double D1 => this.D[0];

        public double A2 => this.A[1];

        public double A3 => this.A[2];

        public double D4 => this.D[3];

        public double D5 => this.D[4];

        public double D6 => this.D[5];

        public static UrKinematics FromYaml(string yaml)
        {
            if (string.IsNullOrWhiteSpace(yaml))
            {
                throw new ArgumentException("YAML content is required.", nameof(yaml));
            }

            Dictionary<string, double> shoulder = ParseScalarMap(yaml, "shoulder");
            ParseScalarMap(yaml, "upper_arm");
            Dictionary<string, double> forearm = ParseScalarMap(yaml, "forearm");
            Dictionary<string, double> wrist1 = ParseScalarMap(yaml, "wrist_1");
            Dictionary<string, double> wrist2 = ParseScalarMap(yaml, "wrist_2");
            Dictionary<string, double> wrist3 = ParseScalarMap(yaml, "wrist_3");

            double[] d = new[]
            {
                shoulder["z"],
                0.0,
                0.0,
                wrist1["z"],
                Math.Abs(wrist2["y"]),
                Math.Abs(wrist3["y"])
            };
            double[] a = new[]
            {
                0.0,
                forearm["x"],
                wrist1["x"],
                0.0,
                0.0,
                0.0
            };
            double[] alpha = new[]
            {
                HalfPi,
                0.0,
                0.0,
                HalfPi,
                -HalfPi,
                0.0
            };

            return new UrKinematics(d, a, alpha);
        }

        private static Dictionary<string, double> ParseScalarMap(string yaml, string sectionName)
        {
            string pattern = Regex.Escape(sectionName)
                + @":\s*([\s\S]*?)(?:\n\s{2}[A-Za-z_][^:\n]*:|$)";

            Match sectionMatch = new Regex(pattern, RegexOptions.CultureInvariant).Match(yaml);
            if (!sectionMatch.Success)
            {
                throw new InvalidOperationException($"Missing \"{sectionName}\" section in kinematics YAML.");
            }

            Dictionary<string, double> values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            string[] lines = sectionMatch.Groups[1].Value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                Match pair = Regex.Match(line, @"^\s*([a-z_]+):\s*([^\s#]+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                if (pair.Success
                    && double.TryParse(
                        pair.Groups[2].Value,
                        NumberStyles.Float | NumberStyles.AllowThousands,
                        CultureInfo.InvariantCulture,
                        out double value))
                {
                    values[pair.Groups[1].Value] = value;
                }
            }

            return values;
        }

        private static double[] ValidateSixValues(double[] values, string paramName)
        {
            if (values == null)
            {
                throw new ArgumentNullException(paramName);
            }

            if (values.Length != 6)
            {
                throw new ArgumentException(paramName + " must contain exactly 6 values.", paramName);
            }

            double[] copy = (double[])values.Clone();
            for (int index = 0; index < copy.Length; index++)
            {
                if (double.IsNaN(copy[index]) || double.IsInfinity(copy[index]))
                {
                    throw new ArgumentException(paramName + " must contain only finite values.", paramName);
                }
            }

            return copy;
        }
    }
}
