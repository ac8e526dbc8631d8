/*
 * Builds the ordered hotkey list: NotUsed, digits 0–9, letters A–Z and F1–F12, 49 entries in all.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanleVex.App.Utils
{
    /// <summary>
    ///     설정 화면의 단축키 선택지: StringUtils.IsMatchKey 가 읽는 이름
    /// </summary>
    public static class HotKeys
    {
        public const string NotUsed = "사용 안함";

        public static IReadOnlyList<string> Choices { get; } = new[] { NotUsed }
            .Concat(Enumerable.Range(0, 10).Select(n => n.ToString()))
            .Concat(Enumerable.Range('A', 26).Select(c => ((char)c).ToString()))
            .Concat(Enumerable.Range(1, 12).Select(n => "F" + n))
            .ToList();
    }
}
