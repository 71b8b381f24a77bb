// Stand-in for the game's own English words (the ones its messages use), loaded by Localization.SetupLanguage.
using System.Collections.Generic;

static class GameWords
{
    public static readonly Dictionary<string, string> English = new Dictionary<string, string>
    {
        { "msg_repaired", "$1 repaired" },
        { "msg_doesnotneedrepair", "does not need repair" },
        { "msg_missingstation", "Required crafting station not in range" },
    };
}
