// Stand-in for Microsoft.Experimental.IO (LongPathDirectory, LongPathFile), which no registry here
// serves. The original reaches past MAX_PATH on Windows; here every call goes to System.IO.
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Experimental.IO
{
    public static class LongPathDirectory
    {
        public static void Create(string path, bool recursive = false)
        {
            var parent = Path.GetDirectoryName(path);
            if (!recursive && !string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
            {
                throw new DirectoryNotFoundException($"Could not find a part of the path '{path}'.");
            }
            Directory.CreateDirectory(path);
        }

        public static void Delete(string path, bool recursive = false) => Directory.Delete(path, recursive);

        public static bool Exists(string path) => Directory.Exists(path);

        public static IEnumerable<string> EnumerateDirectories(string path, SearchOption searchOption) =>
            Directory.EnumerateDirectories(path, "*", searchOption);

        public static IEnumerable<string> EnumerateDirectories(string path, string searchPattern, SearchOption searchOption) =>
            Directory.EnumerateDirectories(path, searchPattern, searchOption);

        public static IEnumerable<string> EnumerateFiles(string path) => Directory.EnumerateFiles(path);

        public static IEnumerable<string> EnumerateFiles(string path, SearchOption searchOption) =>
            Directory.EnumerateFiles(path, "*", searchOption);

        public static IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOption) =>
            Directory.EnumerateFiles(path, searchPattern, searchOption);
    }

    public static class LongPathFile
    {
        public static void Copy(string sourcePath, string destinationPath, bool overwrite) => File.Copy(sourcePath, destinationPath, overwrite);

        public static void Delete(string path) => File.Delete(path);

        public static bool Exists(string path) => File.Exists(path);

        public static void Move(string sourcePath, string destinationPath) => File.Move(sourcePath, destinationPath);

        public static FileStream Open(string path, FileMode mode, FileAccess access) => File.Open(path, mode, access);

        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share) => File.Open(path, mode, access, share);

        public static string ReadAllText(string path) => File.ReadAllText(path);

        public static void WriteAllText(string path, string contents) => File.WriteAllText(path, contents);
    }
}
