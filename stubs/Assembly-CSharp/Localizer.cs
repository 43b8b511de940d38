// Stand-in for the game's KSP.Localization.Localizer: "#LOC_..." tags looked up in the current
// language's table, with <<1>>, <<2>>, ... replaced by the arguments.
using System.Collections.Generic;

namespace KSP.Localization
{
    public class Localizer
    {
        public static Localizer Instance { get; } = new Localizer();
        public static string CurrentLanguage { get; set; } = "en-us";
        public readonly Dictionary<string, string> tagValues = new Dictionary<string, string>();

        /// <summary>For the host: takes the tags of a "Localization" node's child for the current language.</summary>
        public static void Load(ConfigNode localization)
        {
            foreach (var language in localization.GetNodes(CurrentLanguage))
                foreach (var v in language.values) Instance.tagValues[v.name] = v.value;
        }

        public static bool TryGetStringByTag(string tag, out string value)
        {
            return Instance.tagValues.TryGetValue(tag ?? "", out value);
        }

        /// <summary>An unknown tag, or plain text, comes back as it is; arguments that are tags are looked up too.</summary>
        public static string Format(string template, params object[] args)
        {
            string text;
            if (!TryGetStringByTag(template, out text)) text = template ?? "";
            for (int i = 0; args != null && i < args.Length; i++)
            {
                string arg = System.Convert.ToString(args[i], System.Globalization.CultureInfo.InvariantCulture);
                string found;
                if (TryGetStringByTag(arg, out found)) arg = found;
                text = text.Replace("<<" + (i + 1) + ">>", arg);
            }
            return text;
        }
    }
}
