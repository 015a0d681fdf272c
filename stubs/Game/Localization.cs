// Stand-in for the game's Localization namespace (host program, not rebuilt here): a text table the host fills,
// and localized text objects that keep their id and fallback text.
namespace Localization
{
    public class LocalizedText : Il2CppSystem.Object
    {
        public uint Id { get; set; }
        public string UntranslatedText { get; set; } = "";

        public LocalizedText() { }

        public LocalizedText(uint id, string untranslatedText = "")
        {
            Id = id;
            UntranslatedText = untranslatedText;
        }

        // The table's text for Id when it has one, else the untranslated text.
        public override string ToString() => Text.TryGet(Id, out var text) ? text : UntranslatedText ?? "";
    }

    // The game's text table: id -> text in the current language.
    public static class Text
    {
        public static readonly Dictionary<uint, string> Table = new();

        public static void Set(uint id, string text) => Table[id] = text;

        public static bool TryGet(uint id, out string text) => Table.TryGetValue(id, out text!);

        // An id the table does not have reads as empty text.
        public static string Get(uint id) => TryGet(id, out var text) ? text : "";
    }
}
