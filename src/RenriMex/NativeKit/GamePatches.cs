using System;
using System.Reflection;
using HarmonyLib;

namespace RenriMex.NativeKit
{
    /// <summary>Applies every [GamePatch] class of an assembly with Harmony.</summary>
    internal static class GamePatches
    {
        /// <summary>
        /// Each patch class lends its Prefix, Postfix, Transpiler and Finalizer, whichever it has.
        /// A target that can't be found or patched throws a GamePatchException naming the patch.
        /// </summary>
        public static void Apply(Harmony harmony, Assembly assembly)
        {
            foreach (Type patch in assembly.GetTypes())
            {
                foreach (GamePatchAttribute at in patch.GetCustomAttributes<GamePatchAttribute>())
                {
                    MethodBase target;
                    try { target = Target(at); }
                    catch (Exception e) { throw new GamePatchException(patch.Name + ": " + Describe(at) + " can't be resolved: " + e.Message, e); }
                    if (target == null) throw new GamePatchException(patch.Name + ": " + Describe(at) + " not found", null);
                    try { harmony.Patch(target, Hook(patch, "Prefix"), Hook(patch, "Postfix"), Hook(patch, "Transpiler"), Hook(patch, "Finalizer")); }
                    catch (Exception e) { throw new GamePatchException(patch.Name + ": patching " + Describe(at) + " failed: " + e.Message, e); }
                }
            }
        }

        /// <summary>Null when the attribute leaves the type, or the member a kind needs, unset.</summary>
        private static MethodBase Target(GamePatchAttribute at)
        {
            if (at.Type == null) return null;
            if (at.Kind == GamePatchKind.Constructor) return AccessTools.Constructor(at.Type, at.Args);
            if (at.Member == null) return null;
            switch (at.Kind)
            {
                case GamePatchKind.Getter: return AccessTools.PropertyGetter(at.Type, at.Member);
                case GamePatchKind.Setter: return AccessTools.PropertySetter(at.Type, at.Member);
                default: return AccessTools.Method(at.Type, at.Member, at.Args);
            }
        }

        private static HarmonyMethod Hook(Type patch, string name)
        {
            MethodInfo m = AccessTools.Method(patch, name);
            return m == null ? null : new HarmonyMethod(m);
        }

        private static string Describe(GamePatchAttribute at)
            => at.Kind + " " + (at.Type?.FullName ?? "(no type)") + "." + (at.Member ?? "(no member)");
    }
}
