using System;
using System.Collections.Generic;

namespace Proxy.Mono.Utility
{
    /// <summary>
    /// Command-line switches: "-name value" pairs after argv[0]. A bare "-name" reads as "",
    /// an absent one as null; an argument that belongs to no switch throws ArgumentException.
    /// </summary>
    public class CommandLine
    {
        readonly Dictionary<string, string> switches = new Dictionary<string, string>();

        public CommandLine(string[] args)
        {
            string current = null;
            for (int i = 1; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg.Length > 1 && arg[0] == '-')
                {
                    current = arg.TrimStart('-');
                    switches[current] = "";
                }
                else if (current != null)
                {
                    switches[current] = arg;
                    current = null;
                }
                else
                {
                    throw new ArgumentException(string.Format("Argument '{0}' belongs to no switch", arg));
                }
            }
        }

        public string this[string key]
        {
            get { return switches.TryGetValue(key, out string value) ? value : null; }
        }
    }
}
