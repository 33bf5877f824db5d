/*
 * Splits the command line into a command name, named option tokens and positional tokens, then
 * lets a command take what it accepts and reject the rest. Parse runs first: the first argument
 * not starting with "--" becomes the lowercased command, later ones become positionals, and known
 * value-taking options swallow the following argument. A command's Bind then calls TakeOption,
 * TakeFlag and TakePositional, each marking tokens consumed. It ends with EnsureFullyConsumed,
 * which throws for whichever leftover token came earliest on the command line.
 */
using System;
using System.Collections.Generic;

namespace BrataDex.Cli
{
    internal sealed class RawArguments
    {
        private readonly string commandName;
        private readonly List<NamedToken> named;
        private readonly List<PositionalToken> positionals;
        /// <summary>
        /// Counts positionals already taken; leftover positionals then get "too many" instead of
        /// "not accepted".
        /// </summary>
        private int consumedPositionalCount;

        private RawArguments(string commandName, List<NamedToken> named, List<PositionalToken> positionals)
        {
            this.commandName = commandName;
            this.named = named;
            this.positionals = positionals;
            consumedPositionalCount = 0;
        }

        public string CommandName { get { return commandName; } }

        public static RawArguments Parse(string[] args)
        {
            List<NamedToken> named = new List<NamedToken>();
            List<PositionalToken> positionals = new List<PositionalToken>();
            string command = null;

            if (args == null || args.Length == 0)
            {
                throw new ArgumentException("A command is required.");
            }

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // A token is an option only if it starts with "--"; a single dash such as "-5" is
                // treated as a command or positional.
                if (arg != null && arg.StartsWith("--", StringComparison.Ordinal))
                {
                    OptionSpec spec = OptionCatalog.Find(arg);
                    if (spec == null)
                    {
                        // An unknown option is recorded without reading a value, so its intended
                        // value becomes the command or a positional. For example, "--foo bar list"
                        // makes "bar" the command and "list" a positional.
                        named.Add(new NamedToken(arg, null, false, i));
                    }
                    else if (spec.TakesValue)
                    {
                        // ReadOptionValue advances i past the value, so the recorded index is the
                        // value's position; ordering against positionals still holds.
                        string value = ReadOptionValue(arg, args, ref i);
                        named.Add(new NamedToken(arg, value, true, i));
                    }
                    else
                    {
                        named.Add(new NamedToken(arg, null, true, i));
                    }
                }
                else if (command == null)
                {
                    command = arg;
                }
                else
                {
                    positionals.Add(new PositionalToken(arg, i));
                }
            }

            // Reached when only options were given, or when the command token is null or empty.
            if (string.IsNullOrEmpty(command))
            {
                throw new ArgumentException("A command is required.");
            }

            // Lowercased here; CommandRegistry lookup also ignores case.
            return new RawArguments(command.ToLowerInvariant(), named, positionals);
        }

        /// <summary>
        /// Positionals are handed out in command-line order; null means none are left.
        /// </summary>
        public string TakePositional()
        {
            for (int i = 0; i < positionals.Count; i++)
            {
                if (!positionals[i].Consumed)
                {
                    positionals[i].Consumed = true;
                    consumedPositionalCount++;
                    return positionals[i].Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Only known tokens match. A second occurrence throws even when both values are equal. For
        /// a flag that takes no value this returns null whether or not it is present, so such flags
        /// are read with TakeFlag.
        /// </summary>
        public string TakeOption(string flag)
        {
            NamedToken found = null;
            for (int i = 0; i < named.Count; i++)
            {
                if (named[i].IsKnown && string.Equals(named[i].Flag, flag, StringComparison.OrdinalIgnoreCase))
                {
                    if (found != null)
                    {
                        throw new ArgumentException("The " + flag + " option may only be specified once.");
                    }

                    found = named[i];
                }
            }

            if (found == null)
            {
                return null;
            }

            found.Consumed = true;
            return found.Value;
        }

        /// <summary>
        /// Unlike TakeOption, repeats are allowed, and every occurrence is marked consumed.
        /// </summary>
        public bool TakeFlag(string flag)
        {
            bool present = false;
            for (int i = 0; i < named.Count; i++)
            {
                if (named[i].IsKnown && string.Equals(named[i].Flag, flag, StringComparison.OrdinalIgnoreCase))
                {
                    named[i].Consumed = true;
                    present = true;
                }
            }

            return present;
        }

        public void EnsureFullyConsumed(string commandNameForMessage, string positionalRejectionOverride = null)
        {
            NamedToken firstNamed = null;
            PositionalToken firstPositional = null;

            for (int i = 0; i < named.Count; i++)
            {
                if (!named[i].Consumed)
                {
                    firstNamed = named[i];
                    break;
                }
            }

            for (int i = 0; i < positionals.Count; i++)
            {
                if (!positionals[i].Consumed)
                {
                    firstPositional = positionals[i];
                    break;
                }
            }

            // The earliest leftover token decides the error. For example, "list extra --bogus"
            // reports the positional "extra", not the unknown option.
            if (firstNamed != null && (firstPositional == null || firstNamed.ArgvIndex < firstPositional.ArgvIndex))
            {
                if (firstNamed.IsKnown)
                {
                    // Find cannot return null here, because IsKnown was set only when Find matched
                    // during Parse.
                    throw new ArgumentException(OptionCatalog.Find(firstNamed.Flag).RejectionMessage);
                }

                throw new ArgumentException("Unknown option: " + firstNamed.Flag);
            }

            if (firstPositional != null)
            {
                if (consumedPositionalCount > 0)
                {
                    throw new ArgumentException("Too many command arguments were provided.");
                }

                // The ?? applies to the whole concatenation, so the override, when given, replaces
                // the default sentence entirely.
                throw new ArgumentException(positionalRejectionOverride ?? "The " + commandNameForMessage + " command does not accept a positional argument.");
            }
        }

        /// <summary>
        /// A missing value gives the default. For example, "30" gives 30, while "0", "-3" or "abc"
        /// throw, so the result is always at least 1.
        /// </summary>
        public static int ParsePositiveIntOption(string optionValue, string optionName, int defaultValue)
        {
            if (string.IsNullOrEmpty(optionValue))
            {
                return defaultValue;
            }

            int value;
            if (!int.TryParse(optionValue, out value) || value <= 0)
            {
                throw new ArgumentException("The " + optionName + " option requires a positive integer value.");
            }

            return value;
        }

        private static string ReadOptionValue(string optionName, string[] args, ref int index)
        {
            if (index + 1 >= args.Length)
            {
                throw new ArgumentException("The " + optionName + " option requires a value.");
            }

            index++;
            string value = args[index];
            // An empty next argument, or one starting with "--", counts as a missing value. Option
            // values therefore cannot begin with "--", and a following option is not swallowed by
            // mistake.
            if (string.IsNullOrEmpty(value) || value.StartsWith("--", StringComparison.Ordinal))
            {
                throw new ArgumentException("The " + optionName + " option requires a value.");
            }

            return value;
        }

        /// <summary>
        /// ArgvIndex orders named tokens against positionals when choosing which error to report.
        /// </summary>
        private sealed class NamedToken
        {
            public NamedToken(string flag, string value, bool isKnown, int argvIndex)
            {
                Flag = flag;
                Value = value;
                IsKnown = isKnown;
                ArgvIndex = argvIndex;
                Consumed = false;
            }

            public string Flag { get; private set; }

            public string Value { get; private set; }

            public bool IsKnown { get; private set; }

            public int ArgvIndex { get; private set; }

            public bool Consumed { get; set; }
        }

        private sealed class PositionalToken
        {
            public PositionalToken(string value, int argvIndex)
            {
                Value = value;
                ArgvIndex = argvIndex;
                Consumed = false;
            }

            public string Value { get; private set; }

            public int ArgvIndex { get; private set; }

            public bool Consumed { get; set; }
        }
    }
}
