/*
 * Gathers the counters of an opening-marking run, which callers fill in, and turns them into a
 * multi-line summary through ToDisplayText. The totals always appear. Failure counts and the
 * free-text Warnings are split into a critical group and a warnings group, and each group is shown
 * only when it has entries.
 */
using System.Collections.Generic;
using System.Linq;

namespace RalteVio.Services.Openings
{
    // Итог маркировки отверстий; чистый формирователь текста.
    internal sealed class OpeningMarkingReport
    {
        public int ViewsProcessed { get; set; }
        public int OpeningsFound { get; set; }

        public int TagsCreated { get; set; }
        public int DimensionsCreated { get; set; }
        public int ChainsMerged { get; set; }

        public int TagFailed { get; set; }        // критичная — марка не размещена
        public int NoAxis { get; set; }           // некритичная — ось не найдена
        /// <summary>
        /// ToDisplayText lists this under the critical section, like TagFailed.
        /// </summary>
        public int DimFailed { get; set; }
        public int NoFloor { get; set; }          // некритичная — нет плиты

        /// <summary>
        /// Free-text messages go after the counter lines in the warnings section, and null, empty
        /// or whitespace-only entries are skipped.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();

        public string ToDisplayText()
        {
            var lines = new List<string>
            {
                "МАРКИРОВКА ОТВЕРСТИЙ",
                "",
                "Обработано видов: " + ViewsProcessed,
                "",
                "Найдено отверстий: " + OpeningsFound,
                "Создано марок: " + TagsCreated,
                "Создано размеров: " + DimensionsCreated,
                "Объединено в цепочки: " + ChainsMerged
            };

            var critical = new List<string>();
            var info = new List<string>();

            // A counter line is added only when its count is above zero: TagFailed = 3 gives "3 —
            // не удалось разместить марку" under critical, while 0 adds nothing.
            if (TagFailed > 0) critical.Add(TagFailed + " — не удалось разместить марку");
            if (NoAxis > 0)    info.Add(NoAxis + " — не найдена ближайшая ось");
            if (DimFailed > 0) critical.Add(DimFailed + " — не удалось создать размер");
            if (NoFloor > 0)   info.Add(NoFloor + " — не найдено подходящее перекрытие/фундамент");

            foreach (string w in Warnings.Where(w => !string.IsNullOrWhiteSpace(w)))
                info.Add(w);

            // A header is written only for a non-empty group, so a run without problems ends at
            // the chains line.
            if (critical.Count > 0)
            {
                lines.Add("");
                lines.Add("Критичные:");
                lines.AddRange(critical);
            }
            if (info.Count > 0)
            {
                lines.Add("");
                lines.Add("Предупреждения:");
                lines.AddRange(info);
            }

            // Lines are joined with "\n" alone, with no trailing newline.
            return string.Join("\n", lines);
        }
    }
}
