// Stand-in for the LocalizationManager helper library normally compiled into such plugins: loads the calling plugin's
// embedded translations/English.yml ("key: text" lines) into the game's Localization.
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace LocalizationManager
{
    public static class Localizer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load()
        {
            Assembly plugin = Assembly.GetCallingAssembly();
            string resource = plugin.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("translations.English.yml"));
            if (resource == null) return;
            using var reader = new StreamReader(plugin.GetManifestResourceStream(resource)!);
            while (reader.ReadLine() is { } line)
            {
                string[] kv = line.Split(':', 2);
                if (kv.Length == 2 && !line.TrimStart().StartsWith('#'))
                    Localization.instance.AddWord(kv[0].Trim(), kv[1].Trim().Trim('"'));
            }
        }
    }
}
