/*
 * A class may carry several of these attributes, each naming a type, a member, optional parameter
 * types and a patch kind. The shorter constructors pass null for the types and Method for the
 * kind.
 */
using System;

namespace RenriMex.NativeKit
{
    /// <summary>Marks a class as a patch for a member of a game type.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    internal sealed class GamePatchAttribute : Attribute
    {
        public Type Type { get; }
        public string Member { get; }
        public Type[] Args { get; }
        public GamePatchKind Kind { get; }

        /// <summary>
        /// The parameterless form leaves every property at its default: null, or the enum's zero
        /// value.
        /// </summary>
        public GamePatchAttribute() { }

        public GamePatchAttribute(Type type, string member) : this(type, member, null, GamePatchKind.Method) { }

        public GamePatchAttribute(Type type, string member, Type[] args) : this(type, member, args, GamePatchKind.Method) { }

        public GamePatchAttribute(Type type, string member, GamePatchKind kind) : this(type, member, null, kind) { }

        public GamePatchAttribute(Type type, string member, Type[] args, GamePatchKind kind)
        {
            Type = type;
            Member = member;
            Args = args;
            Kind = kind;
        }
    }

    internal sealed class GamePatchException : Exception
    {
        public GamePatchException(string message, Exception inner) : base(message, inner) { }
    }
}
