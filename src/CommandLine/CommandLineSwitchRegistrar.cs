/*
 * Registers command-line switches under their names and aliases, then turns an argument array into
 * one stored value per registered switch. Registration fills a case-insensitive map from every
 * name and alias to its switch, plus a list kept in registration order. Parse runs three passes:
 * it matches each argument to a switch, creates a value for every switch by parsing or defaulting,
 * then validates all stored values. Results are exposed through Values, and the switches through
 * read-only wrappers made in the constructor.
 */
namespace Common.CommandLine
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Text.RegularExpressions;
    using Common.Collections.Generic;
    using Common.Patterns.Describable;

    public class CommandLineSwitchRegistrar : IDescribable
    {
        /// <summary>
        /// An argument must look like /name:value, so "/out:a.txt" gives switch "out" and value
        /// "a.txt". The value may be empty and may contain colons, because \w+ stops at the first
        /// colon and .* takes the rest.
        /// </summary>
        private string _pattern = "^/(?<switch>\\w+):(?<value>.*)$";

        /// <summary>
        /// Names and aliases share one key space, so no alias may equal any switch's name or
        /// another alias, whatever the case.
        /// </summary>
        private Dictionary<string, ISwitch> mSwitchMap =
            new Dictionary<string, ISwitch>(StringComparer.InvariantCultureIgnoreCase);

        private List<ISwitch> mSwitchList = new List<ISwitch>();

        // Parallel to mSwitchList, keyed by switch name
        private Dictionary<string, ISwitchValue> mSwitchValues = new Dictionary<string, ISwitchValue>(StringComparer.InvariantCultureIgnoreCase);

        private ReadOnlyCollection<ISwitch> mReadOnlySwitchList;
        private Common.Collections.Generic.ReadOnlyDictionary<string, ISwitchValue> mReadOnlySwitchValues;

        public CommandLineSwitchRegistrar()
        {
            // The read-only collection wraps the list itself, so switches registered later still
            // show through GetRegisteredSwitches.
            mReadOnlySwitchList = new ReadOnlyCollection<ISwitch>(mSwitchList);
            mReadOnlySwitchValues = new Common.Collections.Generic.ReadOnlyDictionary<string, ISwitchValue>(mSwitchValues);
        }

        public void RegisterSwitch(ISwitch pSwitch)
        {
            if (pSwitch == null)
            {
                throw new ArgumentNullException("pSwitch");
            }
            // validate the name and each alias

            MapAlias(pSwitch, pSwitch.Name);

            foreach (var alias in pSwitch.Aliases)
            {
                MapAlias(pSwitch, alias);
            }

            // The switch joins the ordered list only after its name and every alias were mapped
            // without a clash.
            mSwitchList.Add(pSwitch);
        }

        public ISwitchValue<T> Register<T>(ISwitch<T> pSwitch)
        {
            RegisterSwitch(pSwitch);
            // The switch is registered before the proxy is built from this registrar and the
            // switch, so a clash throws before any proxy exists.
            return new SwitchValueProxy<T>(this, pSwitch);
        }

        private void MapAlias(ISwitch pSwitch, string pAlias)
        {
            // validate the name isn't a used alias
            if (mSwitchMap.ContainsKey(pAlias))
            {
                ISwitch reservedSwitch = mSwitchMap[pAlias];
                throw new ApplicationException(string.Format(
                    "The Alias {0} has already been defined against the Switch[{1}]",
                    pAlias,
                    reservedSwitch.Name));
            }

            mSwitchMap.Add(pAlias, pSwitch);
        }

        public IList<ISwitch> GetRegisteredSwitches()
        {
            return mReadOnlySwitchList;
        }

        public IDictionary<string, ISwitchValue> Values
        {
            get
            {
                return mReadOnlySwitchValues;
            }
        }

        public void Parse(string[] args)
        {
            // This is a snapshot of every name and alias, used for prefix matching of abbreviated
            // switches.
            var switches = new List<string>(mSwitchMap.Keys);
            var argumentMap = new Dictionary<string, string>();
      
            // decompose the string into a switchList of switches and values
            var regex = new Regex(_pattern);
            Match matchResults;
            string value;
            ISwitch switchObject;
            foreach (var commandLineSwitch in args)
            {
                matchResults = regex.Match(commandLineSwitch);

                // validate
                if (!matchResults.Success)
                {
                    throw new ApplicationException(
                        string.Format("Poorly Formated Switch:{0}", commandLineSwitch));
                }
                
                var switchName = matchResults.Groups["switch"].Value;
                value = matchResults.Groups["value"].Value;

                // lookup a switchObject, validate it's valid
                switchObject = null;
                // An exact, case-insensitive name or alias wins over any prefix match.
                if (!mSwitchMap.TryGetValue(switchName, out switchObject))
                {
                    // Possibly a shortened form of the switch
                    var aliasMatches = switches.FindAll(pItem => pItem.StartsWith(switchName, StringComparison.InvariantCultureIgnoreCase));
                    // Take switches output and overwrite. "/ov:1" resolves to overwrite, while
                    // "/o:1" matches both and is rejected as ambiguous unless some switch is named
                    // or aliased exactly o.
                    if (aliasMatches.Count < 1)
                    {
                        throw new ApplicationException(
                            string.Format("Unknown Switch:{0}", switchName));
                    }
                    // A name and an alias of the same switch that both match are not ambiguous.
                    if (aliasMatches.Exists(pItem => mSwitchMap[pItem] != mSwitchMap[aliasMatches[0]]))
                    {
                        throw new ApplicationException(
                            string.Format("Ambigious Switch:{0}, Matching Aliases: {1}",
                            switchName,
                            string.Join(",", aliasMatches.ToArray())));
                    }
                    switchObject = mSwitchMap[aliasMatches[0]];
                }

                // The map is keyed by the switch's own name, so an abbreviation, an alias and the
                // full name all land on one entry. A repeated switch keeps its last value.
                argumentMap[switchObject.Name] = value;
            }

            // Call Parse/ Default (based on presence in the argumentMap)
            // and store SwitchValues parallel to the switches
            ISwitchValue switchValue;
            string switchValueString;

            // Every registered switch gets a value, in registration order, even if it never
            // appeared on the command line.
            foreach (var switchObj in mSwitchList)
            {
                switchValue = null;
                switchValueString = null;
                if (argumentMap.TryGetValue(switchObj.Name, out switchValueString))
                {
                    switchValue = switchObj.Parse(switchValueString);
                }
                else
                {
                    if (switchObj.Usage == SwitchUsage.Required)
                    {
                        throw new ApplicationException(
                            string.Format("Required Switch:{0} was not specified",
                            switchObj.Name));
                    }
                    // A switch that is not Required falls back to its own default value.
                    switchValue = switchObj.CreateDefault();
                }
                // This overwrites any value a previous Parse call stored under the same name.
                mSwitchValues[switchObj.Name] = switchValue;
            }

            // Call Validate
            ISwitchValue storedValue = null;
            // Validation starts only after every value is stored, so a parse failure or a missing
            // required switch throws before any Validate call.
            foreach (var switchObj in mSwitchList)
            {
                storedValue = mSwitchValues[switchObj.Name];
                switchObj.Validate(storedValue);
            }
        }

        public void Describe(IDescriptionWriter pWriter)
        {
            // Add each switchObject
            foreach (var switchObject in mSwitchList)
            {
                // Each switch describes itself under the Switch topic, in registration order.
                pWriter.Write<IDescribable>(
                    SwitchDescriptionTopic.Switch.ToString(),
                    switchObject);
            }
        }
    }
}
