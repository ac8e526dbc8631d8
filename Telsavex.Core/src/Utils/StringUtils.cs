/*
 * Checks whether a pressed WPF key matches a key name stored as text. A blank value or "사용 안함"
 * never matches.
 */
using System;
using System.Windows.Input;

namespace Telsavex.Core.Utils
{
    public static class StringUtils
    {
        public static bool IsMatchKey(string keyString, Key pressedKey)
        {
            if (string.IsNullOrWhiteSpace(keyString) || keyString == "사용 안함")
                return false;

            // 숫자 문자만 입력된 경우 (예: "0", "1")
            if (keyString.Length == 1 && char.IsDigit(keyString[0]))
            {
                // A single digit matches both the top-row key and the numpad key, because D0 to D9
                // and NumPad0 to NumPad9 are consecutive in the Key enum. "5" matches D5 or
                // NumPad5.
                var num = keyString[0] - '0';
                return pressedKey == Key.D0 + num || pressedKey == Key.NumPad0 + num;
            }

            // 일반적인 키 이름 (예: "A", "F1", "Space", "Return")
            return Enum.TryParse(keyString, true, out Key parsedKey) && pressedKey == parsedKey;
        }
    }
}
