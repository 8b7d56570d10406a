/*
 * Puts the mod's text into a Localization for one language. Index 1 of every pair is used for
 * Russian, and index 0 for any other language. Add sets the fixed message keys from Texts, then
 * each kind's name and its "_desc" text from the kind's own En/Ru fields, then a name and a
 * description for each deep copy. Refresh repeats this on the running Localization with its
 * selected language, and because AddWord sets a key again, a second call only rewrites the same
 * words.
 */
using System.Collections.Generic;

namespace DeepSlots
{
    // The mod's words in English and Russian: the pieces' names and descriptions, the messages and labels.
    static class Words
    {
        // Each key's English and Russian text.
        static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            { "deep_refused", new[] { "This chest does not take that item", "Этот сундук не принимает такой предмет" } },
            { "deep_noroom", new[] { "Not enough room", "Не хватает места" } },
            { "deep_total", new[] { "Total", "Всего" } },
            { "deep_cells", new[] { "Cells", "Ячейки" } },
            { "deep_collected", new[] { "Collected", "Собрано" } },
            { "deep_noremove", new[] { "Not empty: it cannot be removed", "Не пуст: разобрать нельзя" } },
            { "deep_show", new[] { "Show a trophy on the plaque", "Показать трофей на подставке" } },
        };

        // What the Copies setting says of a copy.
        static readonly string[] CopyName = { "Deep {0}", "Глубокая копия: {0}" };
        static readonly string[] CopyDesc =
        {
            "A deep copy: the same model and number of cells, but a cell has no stack limit (up to 1 billion), one kind of item per cell. Any item goes in.",
            "Глубокая копия: та же модель и столько же ячеек, но в ячейке нет предела стопки (до 1 млрд), один вид предмета в ячейке. Принимает любые предметы.",
        };

        internal static void Add(Localization localization, string language)
        {
            if (localization == null) return;
            var at = language == "Russian" ? 1 : 0;
            foreach (var word in Texts) localization.AddWord(word.Key, word.Value[at]);
            foreach (var kind in Kinds.All)
            {
                localization.AddWord(kind.Id, at == 1 ? kind.Ru : kind.En);
                localization.AddWord(kind.Id + "_desc", at == 1 ? kind.DescRu : kind.DescEn);
            }
            foreach (var copy in Kinds.Copies)
            {
                // {0} gets the source piece's m_name after Localize, so the copy's name depends on
                // the source's word already being in this localization when Add runs. For example,
                // in English, a source word "Chest" gives "Deep Chest".
                localization.AddWord(copy.Id, string.Format(CopyName[at], localization.Localize(copy.SourcePiece.m_name)));
                localization.AddWord(copy.Id + "_desc", CopyDesc[at]);
            }
        }

        // After the scene wakes, when the copies are known.
        internal static void Refresh()
        {
            var localization = Localization.instance;
            if (localization != null) Add(localization, localization.GetSelectedLanguage());
        }
    }
}
