/*
 * Keeps a most-recent-first list of up to twelve typed values for each field in Prefs, stored
 * under "recent." plus the field name.
 */
namespace Fenroria;

using System.Collections.Generic;
using System.Linq;

/// Every value the sender or receiver types, remembered for the autocomplete dropdowns.
public static class Recents
{
    public enum Field { name, company, project, email, details }

    public static List<string> List(Field f) => Prefs.GetList("recent." + f);

    public static void Add(string value, Field f)
    {
        string v = value.Trim();
        if (v.Length == 0) return;
        // Any case-insensitive match is dropped first, so typing a value again moves it to the
        // front with its newest casing.
        var next = List(f).Where(x => !string.Equals(x, v, System.StringComparison.OrdinalIgnoreCase))
                          .ToList();
        next.Insert(0, v);
        Prefs.SetList("recent." + f, next.Take(12));
    }
}
