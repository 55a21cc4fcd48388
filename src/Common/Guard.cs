/*
 * Throws an argument exception naming the checked parameter when a value is null, zero or
 * negative, empty, or not usable as a file path, and otherwise returns with no effect.
 * ValidatePath runs the emptiness check first, so a null or empty path gets that message rather
 * than the path message.
 */
using System;
using System.IO;

namespace BraroTec.ProcessingService.Common
{
    /// <summary>
    /// Argument checks made at the top of public members; each throws the matching argument
    /// exception with the name of the checked parameter.
    /// </summary>
    public static class Guard
    {
        public static void CheckForNull(object value, string name)
        {
            if (value == null)
                throw new ArgumentNullException(name);
        }

        public static void CheckGreaterThanZero(int value, string name)
        {
            if (value <= 0)
                throw new ArgumentOutOfRangeException(name, value, "The value must be greater than zero.");
        }

        public static void CheckGreaterThanZero(TimeSpan value, string name)
        {
            if (value <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(name, value, "The value must be greater than zero.");
        }

        public static void CheckNotEmtpy(string value, string name)
        {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentException("The value must not be null or empty.", name);
        }

        public static void ValidatePath(string path, string name)
        {
            CheckNotEmtpy(path, name);
            // A path ending in a directory separator, such as "logs/", is not empty but has an
            // empty file name, so it is rejected just like one holding an invalid path character.
            if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || string.IsNullOrEmpty(Path.GetFileName(path)))
                throw new ArgumentException($"'{path}' is not a valid file path.", name);
        }
    }
}
