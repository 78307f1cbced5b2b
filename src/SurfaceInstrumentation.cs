using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace MovementStats
{
    public static class SurfaceInstrumentation
    {
        /// <summary>
        /// Brackets the terrain slowdowns of the walking code, between the status effects and the CanMove check,
        /// with calls that pass the speed local to begin and end. A missing member or anchor throws, so that the
        /// patch fails alone and is logged as unavailable.
        /// </summary>
        public static IEnumerable<CodeInstruction> Inject(IEnumerable<CodeInstruction> instructions, MethodInfo applyStatusEffectSpeedMods,
            MethodInfo canMove, FieldInfo lavaProximity, MethodInfo begin, MethodInfo end)
        {
            if (applyStatusEffectSpeedMods == null || canMove == null || lavaProximity == null || begin == null || end == null)
            {
                throw new ArgumentNullException(null, "A member that the surface instrumentation needs was not found");
            }
            var code = new List<CodeInstruction>(instructions);
            var statusCall = code.FindIndex(instruction => instruction.Calls(applyStatusEffectSpeedMods));
            if (statusCall < 0)
            {
                throw new InvalidOperationException("Call to " + applyStatusEffectSpeedMods.Name + " not found");
            }
            // The speed is passed by reference, so the last address of a local before the call is the speed.
            var address = code.FindLastIndex(statusCall, instruction => instruction.opcode == OpCodes.Ldloca || instruction.opcode == OpCodes.Ldloca_S);
            if (address < 0)
            {
                throw new InvalidOperationException("Speed local (ldloca before " + applyStatusEffectSpeedMods.Name + ") not found");
            }
            var speed = code[address].operand;
            code.InsertRange(statusCall + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldloc, speed),
                new CodeInstruction(OpCodes.Call, begin),
            });
            var lava = code.FindIndex(statusCall + 4, instruction => instruction.LoadsField(lavaProximity));
            if (lava < 0)
            {
                throw new InvalidOperationException("Load of " + lavaProximity.Name + " not found");
            }
            var canMoveCall = code.FindIndex(lava, instruction => instruction.Calls(canMove));
            if (canMoveCall < 0 || code[canMoveCall - 1].opcode != OpCodes.Ldarg_0)
            {
                throw new InvalidOperationException("Call to " + canMove.Name + " on this not found");
            }
            // Branches that skip a slowdown land on the ldarg.0 of the CanMove check; its labels move to the
            // inserted code so that they still pass through end.
            code.InsertRange(canMoveCall - 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[canMoveCall - 1]),
                new CodeInstruction(OpCodes.Ldloc, speed),
                new CodeInstruction(OpCodes.Call, end),
            });
            return code;
        }
    }
}
