/*
 * Turns a robot model name into a parsed UrKinematics. It looks up a relative YAML path, reads the
 * file from under the application's base directory and parses it on the first request. Each parsed
 * result is cached per model and returned to all later callers, so they share one instance. Names
 * match case-insensitively in both the path table and the cache, so "UR5e" and "ur5e" use one
 * entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NorraZo.Core.Kinematics
{
    public static class UrKinematicsModelLibrary
    {
        /// <summary>
        /// Paths are relative and are joined to AppContext.BaseDirectory only when a model is first
        /// loaded.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> RelativeYamlPathByModel =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "ur3", Path.Combine("robot_models", "UniversalRobots", "ur3", "default_kinematics.yaml") },
                { "ur3e", Path.Combine("robot_models", "UniversalRobots", "ur3e", "default_kinematics.yaml") },
                { "ur5", Path.Combine("robot_models", "UniversalRobots", "ur5", "default_kinematics.yaml") },
                { "ur5e", Path.Combine("robot_models", "UniversalRobots", "ur5e", "default_kinematics.yaml") },
                { "ur7e", Path.Combine("robot_models", "UniversalRobots", "ur7e", "default_kinematics.yaml") },
                { "ur8long", Path.Combine("robot_models", "UniversalRobots", "ur8long", "default_kinematics.yaml") },
                { "ur10", Path.Combine("robot_models", "UniversalRobots", "ur10", "default_kinematics.yaml") },
                { "ur10e", Path.Combine("robot_models", "UniversalRobots", "ur10e", "default_kinematics.yaml") },
                { "ur12e", Path.Combine("robot_models", "UniversalRobots", "ur12e", "default_kinematics.yaml") },
                { "ur15", Path.Combine("robot_models", "UniversalRobots", "ur15", "default_kinematics.yaml") },
                { "ur16e", Path.Combine("robot_models", "UniversalRobots", "ur16e", "default_kinematics.yaml") },
                { "ur18", Path.Combine("robot_models", "UniversalRobots", "ur18", "default_kinematics.yaml") },
                { "ur20", Path.Combine("robot_models", "UniversalRobots", "ur20", "default_kinematics.yaml") },
                { "ur30", Path.Combine("robot_models", "UniversalRobots", "ur30", "default_kinematics.yaml") }
            };

        private static readonly Dictionary<string, UrKinematics> Cache =
            new Dictionary<string, UrKinematics>(StringComparer.OrdinalIgnoreCase);

        private static readonly object CacheLock = new object();

        /// <summary>
        /// Builds a new array of the keys on every read.
        /// </summary>
        public static IReadOnlyCollection<string> SupportedModels => RelativeYamlPathByModel.Keys.ToArray();

        public static UrKinematics GetRobotKinematics(string model)
        {
            if (string.IsNullOrWhiteSpace(model))
                throw new ArgumentException("Robot model is required.", nameof(model));

            // Unknown models fail before the lock is taken.
            if (!RelativeYamlPathByModel.TryGetValue(model, out var relativePath))
                throw new InvalidOperationException($"Unsupported robot kinematics model: {model}");

            // The lock covers the cache check, the file read and the parse, so concurrent first
            // requests read a model once; requests for other models wait meanwhile.
            lock (CacheLock)
            {
                if (Cache.TryGetValue(model, out var cached))
                    return cached;

                var absolutePath = Path.Combine(AppContext.BaseDirectory, relativePath);
                // Nothing is cached on a missing file or a parse exception, so a later call tries
                // again.
                if (!File.Exists(absolutePath))
                    throw new FileNotFoundException($"Kinematics YAML file not found for model '{model}'. Expected path: {absolutePath}", absolutePath);

                var kinematics = UrKinematics.FromYaml(File.ReadAllText(absolutePath));
                Cache[model] = kinematics;
                return kinematics;
            }
        }
    }
}
