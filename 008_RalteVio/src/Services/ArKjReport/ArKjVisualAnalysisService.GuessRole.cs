using RalteVio.Model;

namespace RalteVio.Services
{
    // GuessRole of Services/ArKjVisualAnalysisService.cs, copied as it stands there: that file comes
    // into the build with the «Визуальный анализ» job. Until then this copy serves
    // ArKjModelRoleService; delete this file when that one is built.
    public sealed class ArKjVisualAnalysisService
    {
        /// <summary>
        /// Определяет роль по имени модели (грубо для ручного назначения в UI).
        /// </summary>
        public static ArKjDisciplineRole GuessRole(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return ArKjDisciplineRole.Unknown;

            var n = name.ToUpperInvariant();
            // Structure is tested first, so a name holding both markers (for example "AR_KJ")
            // counts as structural. The checks are plain substring matches, so "AR" also matches
            // inside words like "BOARD" or "PARK".
            if (n.Contains("КЖ") || n.Contains("KJ") || n.Contains("_STR") || n.Contains("-STR") ||
                n.Contains("CONSTRUCT") || n.Contains("КАРКАС"))
                return ArKjDisciplineRole.Structure;
            // Reached only when no structural marker matched. "ARC" and "ARCH" are already covered
            // by the bare "AR" test.
            if (n.Contains("АР") || n.Contains("AR") || n.Contains("_ARC") || n.Contains("-ARC") ||
                n.Contains("ARCH"))
                return ArKjDisciplineRole.Architecture;
            return ArKjDisciplineRole.Unknown;
        }
    }
}
