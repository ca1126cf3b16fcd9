// Stand-in for the FluentCommandLineParser package (namespace Fclp), which no registry here serves.
// Written from the calls the tool and the container library make: options with a short and a long
// name, "-x" and "--name" forms, bool flags and string values, defaults, callbacks, extra
// arguments handed to CaptureAdditionalArguments, unknown options reported, and help text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Fclp
{
    public interface IFluentCommandLineParser
    {
        ICommandLineOptionFluent<T> Setup<T>(char shortOption, string longOption);
    }

    public interface ICommandLineOptionFluent<T>
    {
        ICommandLineOptionFluent<T> Callback(Action<T> callback);
        ICommandLineOptionFluent<T> CaptureAdditionalArguments(Action<IEnumerable<string>> callback);
        ICommandLineOptionFluent<T> SetDefault(T value);
        ICommandLineOptionFluent<T> WithDescription(string description);
    }

    public interface ICommandLineOption
    {
        string ShortName { get; }
        string LongName { get; }
        string Description { get; }
    }

    /// <summary>
    /// Only the unknown options are reported here, whereas the package's result also tells whether
    /// parsing had errors and whether help was asked for.
    /// </summary>
    public interface ICommandLineParserResult
    {
        /// <summary>
        /// Options given on the command line that no setup knows, with the values that followed them.
        /// </summary>
        IEnumerable<KeyValuePair<string, string>> AdditionalOptionsFound { get; }
    }

    public interface IHelpCommandLineOptionFluent
    {
        IHelpCommandLineOptionFluent Callback(Action<string> callback);
    }

    public interface IHelpCommandLineOption
    {
        void ShowHelp(IEnumerable<ICommandLineOption> options);
    }

    public class FluentCommandLineParser : IFluentCommandLineParser
    {
        private readonly List<OptionBase> _options = new List<OptionBase>();
        private HelpCommandLineOption _help = new HelpCommandLineOption(new string[0]);

        public bool IsCaseSensitive { get; set; } = true;

        public IEnumerable<ICommandLineOption> Options => _options;

        public IHelpCommandLineOption HelpOption => _help;

        public ICommandLineOptionFluent<T> Setup<T>(char shortOption, string longOption)
        {
            var option = new Option<T>(shortOption.ToString(), longOption);
            _options.Add(option);
            return option;
        }

        public IHelpCommandLineOptionFluent SetupHelp(params string[] helpArgs)
        {
            return _help = new HelpCommandLineOption(helpArgs);
        }

        public ICommandLineParserResult Parse(string[] args)
        {
            var comparison = IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var given = Tokenise(args);
            var unknown = new List<KeyValuePair<string, string>>();

            if (given.Any(g => _help.Names.Any(n => string.Equals(n, g.Key, comparison))))
            {
                _help.ShowHelp(_options);
                return new ParserResult(unknown);
            }

            foreach (var entry in given.Where(g => !_options.Any(o => o.Matches(g.Key, comparison))))
            {
                unknown.Add(new KeyValuePair<string, string>(entry.Key, string.Join(" ", entry.Value)));
            }

            // Callbacks run in the order the options were set up; an option not given gets its
            // default, when it has one.
            foreach (var option in _options)
            {
                var match = given.Where(g => option.Matches(g.Key, comparison)).ToList();
                if (match.Any())
                {
                    option.Bind(match.Last().Value);
                }
                else
                {
                    option.BindDefault();
                }
            }

            return new ParserResult(unknown);
        }

        /// <summary>
        /// "-x a b --name c" gives x with [a, b] and name with [c]. Words before the first option
        /// are ignored.
        /// </summary>
        private static List<KeyValuePair<string, List<string>>> Tokenise(IEnumerable<string> args)
        {
            var result = new List<KeyValuePair<string, List<string>>>();
            foreach (var arg in args)
            {
                if (IsOption(arg))
                {
                    var name = arg.TrimStart('-');
                    var separator = name.IndexOfAny(new[] { '=', ':' });
                    var values = new List<string>();
                    if (separator > 0)
                    {
                        values.Add(name.Substring(separator + 1));
                        name = name.Substring(0, separator);
                    }
                    result.Add(new KeyValuePair<string, List<string>>(name, values));
                }
                else if (result.Any())
                {
                    result.Last().Value.Add(arg);
                }
            }
            return result;
        }

        private static bool IsOption(string arg)
        {
            return arg.Length > 1 && arg[0] == '-' && arg.TrimStart('-').Length > 0;
        }

        private class ParserResult : ICommandLineParserResult
        {
            public ParserResult(IEnumerable<KeyValuePair<string, string>> additionalOptionsFound)
            {
                AdditionalOptionsFound = additionalOptionsFound;
            }

            public IEnumerable<KeyValuePair<string, string>> AdditionalOptionsFound { get; }
        }

        private abstract class OptionBase : ICommandLineOption
        {
            protected OptionBase(string shortName, string longName)
            {
                ShortName = shortName;
                LongName = longName;
            }

            public string ShortName { get; }
            public string LongName { get; }
            public string Description { get; protected set; }

            public bool Matches(string name, StringComparison comparison)
            {
                return string.Equals(name, ShortName, comparison) || string.Equals(name, LongName, comparison);
            }

            public abstract void Bind(List<string> values);
            public abstract void BindDefault();
        }

        private class Option<T> : OptionBase, ICommandLineOptionFluent<T>
        {
            private Action<T> _callback = v => { };
            private Action<IEnumerable<string>> _additionalArguments;
            private bool _hasDefault;
            private T _default;

            public Option(string shortName, string longName) : base(shortName, longName)
            {
            }

            public ICommandLineOptionFluent<T> Callback(Action<T> callback)
            {
                _callback = callback;
                return this;
            }

            public ICommandLineOptionFluent<T> CaptureAdditionalArguments(Action<IEnumerable<string>> callback)
            {
                _additionalArguments = callback;
                return this;
            }

            public ICommandLineOptionFluent<T> SetDefault(T value)
            {
                _hasDefault = true;
                _default = value;
                return this;
            }

            public ICommandLineOptionFluent<T> WithDescription(string description)
            {
                Description = description;
                return this;
            }

            public override void Bind(List<string> values)
            {
                var rest = values;
                T value;
                if (typeof(T) == typeof(bool))
                {
                    // A flag alone means true; a following "true" or "false" is its value.
                    bool flag = true;
                    if (values.Any() && bool.TryParse(values[0], out flag))
                    {
                        rest = values.Skip(1).ToList();
                    }
                    else
                    {
                        flag = true;
                    }
                    value = (T)(object)flag;
                }
                else
                {
                    if (!values.Any())
                    {
                        return;
                    }
                    value = (T)Convert.ChangeType(values[0], typeof(T));
                    rest = values.Skip(1).ToList();
                }

                if (rest.Any() && _additionalArguments != null)
                {
                    _additionalArguments(rest);
                }
                _callback(value);
            }

            public override void BindDefault()
            {
                if (_hasDefault)
                {
                    _callback(_default);
                }
            }
        }

        private class HelpCommandLineOption : IHelpCommandLineOption, IHelpCommandLineOptionFluent
        {
            private Action<string> _callback = text => { };

            public HelpCommandLineOption(IEnumerable<string> names)
            {
                Names = names.ToList();
            }

            public List<string> Names { get; }

            public IHelpCommandLineOptionFluent Callback(Action<string> callback)
            {
                _callback = callback;
                return this;
            }

            public void ShowHelp(IEnumerable<ICommandLineOption> options)
            {
                var text = new StringBuilder();
                foreach (var option in options)
                {
                    text.AppendLine($"\t-{option.ShortName}, --{option.LongName}\t{option.Description}");
                }
                _callback(text.ToString());
            }
        }
    }
}

namespace Fclp.Internals.Extensions
{
    public static class UsefulExtension
    {
        public static void ForEach<T>(this IEnumerable<T> enumerable, Action<T> action)
        {
            foreach (var item in enumerable)
            {
                action(item);
            }
        }
    }
}
