/*
 * Tells whether a single UTF-16 code unit is allowed as XML text: tab, LF, CR, 0x20–0xD7FF and
 * 0xE000–0xFFFD.
 */
namespace Fennetia.Container.Core.Utilities.Xml
{
    static class XmlCompatibility
    {
        public static bool IsCompatible(char character)
        {
            var isTabCharacter = character == 0x9;
            var isNewLineCharacter = character == 0xA;
            var isCarriageReturnCharacter = character == 0xD;

            // Surrogate halves fall in neither range, so any character outside the Basic
            // Multilingual Plane counts as incompatible.
            var isFirstCharRange = character >= 0x20 && character <= 0xD7FF;
            var isSecondCharRange = character >= 0xE000 && character <= 0xFFFD;

            return isTabCharacter || isNewLineCharacter || isCarriageReturnCharacter || isFirstCharRange || isSecondCharRange;
        }
    }
}
