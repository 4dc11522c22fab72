/*
 * Converts points, planes, transforms, lengths and meshes between the Rhino document's display
 * unit and metres. The constructor rejects None and Unset, takes the document-to-metre factor from
 * Rhino, and wraps it in ProgramUnitScale, which supplies both directional factors and the length
 * conversions. Conversions of planes, points and transforms scale only positions: plane origins,
 * point coordinates and the translation column. Axes and rotations pass through untouched. Each of
 * these returns its input as it is when the factor is within 1e-12 of one. The mesh conversion
 * always returns a copy, and Meters is one shared instance for metre documents.
 */
using System;
using NorraZo.Core.Geometry;

namespace NorraZo.RhinoIntegration
{
    /// <summary>
    /// Stores the Rhino display unit beside the neutral solver scale.
    /// </summary>
    public sealed class ProgramUnitContext
    {
        public ProgramUnitContext(Rhino.UnitSystem displayUnitSystem)
        {
            if (displayUnitSystem == Rhino.UnitSystem.None || displayUnitSystem == Rhino.UnitSystem.Unset)
            {
                throw new ArgumentOutOfRangeException(nameof(displayUnitSystem), "A concrete display unit system is required.");
            }

            DisplayUnitSystem = displayUnitSystem;
            // RhinoMath.UnitScale(from, to) gives the multiplier that turns a length in the
            // display unit into metres. For millimetres it is 0.001, so a 250 document-unit length
            // becomes 0.25 m.
            Scale = new ProgramUnitScale(Rhino.RhinoMath.UnitScale(displayUnitSystem, Rhino.UnitSystem.Meters));
        }

        public Rhino.UnitSystem DisplayUnitSystem { get; }
        public ProgramUnitScale Scale { get; }
        public double DocumentToMetersScale => Scale.DocumentToMetersScale;
        public double MetersToDocumentScale => Scale.MetersToDocumentScale;
        public Rhino.Geometry.Plane DocumentPlaneToMeters(Rhino.Geometry.Plane plane) => ScalePlaneOrigin(plane, DocumentToMetersScale);
        public Rhino.Geometry.Plane MetersPlaneToDocument(Rhino.Geometry.Plane plane) => ScalePlaneOrigin(plane, MetersToDocumentScale);
        public Rhino.Geometry.Point3d DocumentPointToMeters(Rhino.Geometry.Point3d point) => ScalePoint(point, DocumentToMetersScale);
        public Rhino.Geometry.Point3d MetersPointToDocument(Rhino.Geometry.Point3d point) => ScalePoint(point, MetersToDocumentScale);
        public double DocumentLengthToMeters(double length) => Scale.DocumentLengthToMeters(length);
        public double MetersLengthToDocument(double length) => Scale.MetersLengthToDocument(length);
        public Rhino.Geometry.Transform DocumentTransformToMeters(Rhino.Geometry.Transform transform) => ScaleTransformTranslation(transform, DocumentToMetersScale);
        public Rhino.Geometry.Transform MetersTransformToDocument(Rhino.Geometry.Transform transform) => ScaleTransformTranslation(transform, MetersToDocumentScale);

        /// <summary>
        /// The duplicate is returned even when no scaling is needed, so callers may edit the result
        /// without touching the source mesh. Scaling is about the world origin, so vertex positions
        /// and the mesh's location change together.
        /// </summary>
        public Rhino.Geometry.Mesh MetersMeshToDocument(Rhino.Geometry.Mesh mesh)
        {
            if (mesh == null)
            {
                throw new ArgumentNullException(nameof(mesh));
            }

            Rhino.Geometry.Mesh copy = mesh.DuplicateMesh();
            if (Math.Abs(MetersToDocumentScale - 1.0) >= 1.0e-12)
            {
                copy.Transform(Rhino.Geometry.Transform.Scale(Rhino.Geometry.Point3d.Origin, MetersToDocumentScale));
            }

            return copy;
        }

        /// <summary>
        /// Only the origin carries length, so the X and Y axes are reused as they are. With a
        /// factor of 1000, origin (0.1, 0.2, 0.3) becomes (100, 200, 300).
        /// </summary>
        private static Rhino.Geometry.Plane ScalePlaneOrigin(Rhino.Geometry.Plane plane, double scale)
        {
            if (Math.Abs(scale - 1.0) < 1.0e-12)
            {
                return plane;
            }

            return new Rhino.Geometry.Plane(
                new Rhino.Geometry.Point3d(plane.OriginX * scale, plane.OriginY * scale, plane.OriginZ * scale),
                plane.XAxis,
                plane.YAxis);
        }

        /// <summary>
        /// Skipping near-unit factors returns the exact input, so metre documents do no
        /// floating-point multiplication.
        /// </summary>
        private static Rhino.Geometry.Point3d ScalePoint(Rhino.Geometry.Point3d point, double scale)
        {
            if (Math.Abs(scale - 1.0) < 1.0e-12)
            {
                return point;
            }

            return new Rhino.Geometry.Point3d(point.X * scale, point.Y * scale, point.Z * scale);
        }

        /// <summary>
        /// Transform is a value type, so the assignment below copies it and the caller's transform
        /// is left unchanged. Only M03, M13 and M23 (the translation) are scaled, because the
        /// upper-left 3x3 block holds dimensionless rotation.
        /// </summary>
        private static Rhino.Geometry.Transform ScaleTransformTranslation(Rhino.Geometry.Transform transform, double scale)
        {
            if (Math.Abs(scale - 1.0) < 1.0e-12)
            {
                return transform;
            }

            Rhino.Geometry.Transform scaled = transform;
            scaled.M03 *= scale;
            scaled.M13 *= scale;
            scaled.M23 *= scale;
            return scaled;
        }

        /// <summary>
        /// The factor from metres to metres is one, so every conversion on this instance returns
        /// its input unchanged, apart from the mesh copy.
        /// </summary>
        public static ProgramUnitContext Meters { get; } = new ProgramUnitContext(Rhino.UnitSystem.Meters);
    }
}
