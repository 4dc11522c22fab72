/*
 * Holds three lists of exactly six values, D, A and Alpha, each copied into its own array. It can
 * be built from a UrKinematics instance's lists of the same names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraZo.Core.Kinematics;

namespace NorraZo.Core.RobotModel
{
    public sealed class RobotDhParameters
    {
        public RobotDhParameters(
            IEnumerable<double> d,
            IEnumerable<double> a,
            IEnumerable<double> alpha
        )
        {
            D = CopySixValues(d, nameof(d));
            A = CopySixValues(a, nameof(a));
            Alpha = CopySixValues(alpha, nameof(alpha));
        }

        /// <summary>
        /// The arrays are returned as stored, so writing to them changes this instance.
        /// </summary>
        public double[] D { get; }

        public double[] A { get; }

        public double[] Alpha { get; }

        public static RobotDhParameters FromUrKinematics(
            UrKinematics kinematics
        )
        {
            if (kinematics == null)
            {
                throw new ArgumentNullException(nameof(kinematics));
            }

            // The constructor copies the values, so the result does not share arrays with the
            // kinematics object.
            return new RobotDhParameters(
                kinematics.D,
                kinematics.A,
                kinematics.Alpha
            );
        }

        private static double[] CopySixValues(
            IEnumerable<double> values,
            string paramName
        )
        {
            if (values == null)
            {
                throw new ArgumentNullException(paramName);
            }

            // ToArray enumerates the input once and makes an owned copy. Any count other than six
            // throws.
            double[] copied = values.ToArray();
            if (copied.Length != 6)
            {
                throw new ArgumentException(
                    paramName
                        + " must contain exactly 6 values.",
                    paramName
                );
            }

            return copied;
        }
    }
}
