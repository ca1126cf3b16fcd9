/*
 * Gathers run-time placeholders: package id, default directory, file arguments and an optional
 * root hive. Build turns them into one Variables expander. The package id and directory are fixed
 * when the object is created, and the root hive arrives as an already formatted string.
 */
namespace Fennetia.Container.Core.ContainerVariables
{
    public class RunContextVariables
    {
        const string FileArgsPlaceholder = "%FileArgs%", TrimChars = "\\";
        readonly string _defaultDir;
        readonly string _packageId;
        readonly string _fileArgs;
        string _rootHive;

        RunContextVariables(string defaultDir, string packageId, string fileArgs)
        {
            _defaultDir = defaultDir;
            _packageId = packageId;
            _fileArgs = fileArgs;
        }

        public static RunContextVariables Default(string defaultDir, string packageId, string fileArgs)
        {
            return new RunContextVariables(defaultDir, packageId, fileArgs);
        }

        public RunContextVariables WithRootHive(string rootHive)
        {
            _rootHive = rootHive;
            return this;
        }

        public IVariableExpander Build()
        {
            var variables = new Variables();
            variables.Add(Variables.PackageIdPlaceholder, _packageId);
            // Trailing backslashes are trimmed, so C:\App\ becomes C:\App.
            variables.Add(Variables.DefaultDirPlaceholder, _defaultDir.TrimEnd(TrimChars.ToCharArray()));
            // Null file arguments map %FileArgs% to an empty string, so the token is removed from
            // expanded text rather than left in place.
            variables.Add(FileArgsPlaceholder, _fileArgs ?? string.Empty);

            // A null or empty root hive leaves %RootHive% unregistered and unexpanded.
            if (!string.IsNullOrEmpty(_rootHive))
            {
                variables.Add(Variables.RootHivePlaceholder, _rootHive);
            }
            return variables;
        }
    }
}
