/*
 * Converts lengths between a document's unit and metres using two reciprocal factors fixed at
 * construction; Meters is the one-to-one scale.
 */
using System;

namespace NorraZo.Core.Geometry
{
    /// <summary>
    /// default(ProgramUnitScale) bypasses the constructor and leaves both factors at zero.
    /// </summary>
    public readonly struct ProgramUnitScale
    {
        public static ProgramUnitScale Meters { get; } = new ProgramUnitScale(1.0);

        public ProgramUnitScale(double documentToMetersScale)
        {
            if (double.IsNaN(documentToMetersScale) || double.IsInfinity(documentToMetersScale) || documentToMetersScale <= 0.0)
                throw new ArgumentOutOfRangeException(
                    nameof(documentToMetersScale),
                    "The document-to-metre scale must be finite and positive.");

            DocumentToMetersScale = documentToMetersScale;
            // The reciprocal is stored once, so a millimetre document built with 0.001 converts
            // metres back with 1000.
            MetersToDocumentScale = 1.0 / documentToMetersScale;
        }

        public double DocumentToMetersScale { get; }

        public double MetersToDocumentScale { get; }

        public double DocumentLengthToMeters(double length) => length * DocumentToMetersScale;

        public double MetersLengthToDocument(double length) => length * MetersToDocumentScale;
    }
}
