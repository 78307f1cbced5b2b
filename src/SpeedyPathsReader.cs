/*
 * Reads the speed multiplier that another plugin keeps in a static field, found by reflection on
 * the type passed in, and reports it as a percent change, or an error text when the field is
 * missing or not a finite number.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace MovementStats
{
    /// <summary>
    /// Reads the live speed multiplier that SpeedyPaths keeps in a private static field, 1 meaning no change.
    /// </summary>
    public sealed class SpeedyPathsReader
    {
        private const string FieldName = "_activeSpeedModifier";
        private readonly FieldInfo field;

        public SpeedyPathsReader(Type pluginType) => field = AccessTools.Field(pluginType, FieldName);

        public bool TryRead(out float value, out string source, out string error)
        {
            value = 0f;
            source = "none";
            if (field == null)
            {
                error = "field " + FieldName + " not found";
                return false;
            }
            var multiplier = Convert.ToSingle(field.GetValue(null));
            if (float.IsNaN(multiplier) || float.IsInfinity(multiplier))
            {
                error = FieldName + " is not a finite number: " + multiplier;
                return false;
            }
            // A multiplier of 1.4 gives (1.4 - 1) × 100 ≈ 40, and 1 gives 0.
            value = (multiplier - 1f) * 100f;
            source = FieldName;
            error = null;
            return true;
        }
    }
}
