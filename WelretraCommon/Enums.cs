/*
 * Shared enumerations: request methods with mixed-case aliases, combinable blend flags, and path
 * kinds.
 */
using System;

namespace WelretraCommon
{
    public enum ApiMethod
    {
        GET, POST, PUT, DELETE, PATCH, UPDATE, NONE, Append,
        /// <summary>
        /// Each alias shares the value of its upper-case member, so Get equals GET and
        /// case-insensitive parsing gives the same value; Append has no alias.
        /// </summary>
        Get = GET, Post = POST, Put = PUT, Delete = DELETE, Patch = PATCH, Update = UPDATE, None = NONE
    }

    /// <summary>
    /// Every member other than Default is its own bit, so members combine with | and are tested
    /// with HasFlag; Default is zero, so HasFlag(Default) is always true.
    /// </summary>
    [Flags]
    public enum BlendMode
    {
        Default = 0,
        Add = 1,
        AddNew = 1 << 1,
        Complement = 1 << 2,
        ComplementEmpty = 1 << 3,
        CopyByNotNull = 1 << 4,
        ExcludeNull = 1 << 5,
        FirstKeyValue = 1 << 6,
        Join_RightFirst = 1 << 7,
        KeepExisting = 1 << 8,
        M2 = 1 << 9,
        New = 1 << 10,
        NotExists = 1 << 11,
        NotNull = 1 << 12,
        NullFill = 1 << 13,
        Overwrite = 1 << 14,
        OverwriteExisting = 1 << 15,
        OverwriteNotEmpty = 1 << 16,
        Replace = 1 << 17,
        ReplaceEmpty = 1 << 18,
        Right = 1 << 19,
        SetOrAdd = 1 << 20,
        Combine = 1 << 21,
        Left = 1 << 22,
    }

    public enum PathType { Image, Error, Pictures }

}
