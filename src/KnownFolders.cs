using System;

namespace KnownFolderPaths
{
    public enum KnownFolder
    {
        Public
    }

    public static class KnownFolders
    {
        /// <summary>
        /// Windows sets the environment variable PUBLIC to the Public folder for every user.
        /// </summary>
        public static string GetPath(KnownFolder knownFolder)
        {
            return Environment.GetEnvironmentVariable(knownFolder.ToString().ToUpperInvariant());
        }
    }
}
