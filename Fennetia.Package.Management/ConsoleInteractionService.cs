/*
 * Reads and writes user text through the system console: plain lines, masked secrets and
 * prefix-completed choices. ReadLineWithHiddenFeedback intercepts each key so typed characters
 * never reach the screen, and draws one asterisk per kept character instead.
 * ReadLineWithSuggestions lets the console echo each key, then wipes and redraws the current row
 * from its own buffer with ClearCurrentConsoleLine. The read methods keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Fennetia.Container.Core;

namespace Fennetia.Package.Management
{
    public class ConsoleInteractionService : IUserInteractionService
    {
        public string ReadLine()
        {
            return Console.ReadLine();
        }

        public string ReadLineWithHiddenFeedback()
        {
            StringBuilder input = new StringBuilder();
            ConsoleKeyInfo key;
            do
            {
                // Passing true intercepts the key so it is not echoed; the loop draws its own
                // feedback.
                key = Console.ReadKey(true);

                if (key.Key == ConsoleKey.Backspace && input.Length > 0)
                {
                    input.Remove(input.Length - 1, 1);

                    // move the cursor to the left by one char
                    Console.Write("\b \b");
                    continue;
                }
                // Backspace on empty input also reaches this test and is skipped, so nothing is
                // appended or erased, as are keys that type no character, such as arrows.
                if (key.Key != ConsoleKey.Enter && key.Key != ConsoleKey.Backspace && !char.IsControl(key.KeyChar))
                {
                    input.Append(key.KeyChar);
                    Console.Write('*');
                }
            } while (key.Key != ConsoleKey.Enter);

            // Enter was intercepted too, so the line break has to be written here.
            Console.WriteLine();
            return input.ToString();
        }

        public string ReadLineWithSuggestions<T>(List<T> hintSource)
        {
            string userInput = string.Empty;
            ConsoleKeyInfo key;
            int targetIndex = 0;
            var suggestions = new string[] { };

            while (true)
            {
                key = Console.ReadKey();
                switch (key.Key)
                {
                    case ConsoleKey.Enter:
                        ClearCurrentConsoleLine();
                        Console.WriteLine(userInput);
                        return userInput;
                    case ConsoleKey.Backspace:
                        userInput = userInput.Any() ? userInput.Remove(userInput.Length - 1, 1) : userInput;
                        // Keeps hints, by their ToString form, that are strictly longer than the
                        // input and start with it ignoring case: with hints alpha and alps, input
                        // AL keeps both, while input alpha drops alpha itself.
                        suggestions = hintSource.Select(hint => hint.ToString()).Where(hint => hint.Length > userInput.Length && hint.Substring(0, userInput.Length).Equals(userInput, StringComparison.CurrentCultureIgnoreCase)).ToArray();
                        targetIndex = 0;                        
                        break;
                    case ConsoleKey.Tab:
                        // Tab cycles the current list without recomputing it: with two
                        // suggestions, the first Tab takes index 0, the next index 1, then the
                        // index wraps to 0.
                        userInput = suggestions.Any() ? suggestions[targetIndex++] : userInput;
                        if (targetIndex > suggestions.Length - 1)
                            targetIndex = 0;
                        break;
                    default:
                        // Keys that type no character, such as arrows or Escape, are skipped.
                        if (!char.IsControl(key.KeyChar))
                        {
                            userInput = userInput + key.KeyChar.ToString();
                            suggestions = hintSource.Select(hint => hint.ToString()).Where(hint => hint.Length > userInput.Length && hint.Substring(0, userInput.Length).Equals(userInput, StringComparison.CurrentCultureIgnoreCase)).ToArray();
                        }
                        break;
                }

                // The key was already echoed, so the row is wiped and rewritten from userInput.
                ClearCurrentConsoleLine();
                Console.Write(userInput);
            }

        }

        private static void ClearCurrentConsoleLine()
        {
            int currentLineCursor = Console.CursorTop;
            Console.SetCursorPosition(0, Console.CursorTop);
            // A full window width of spaces can push the cursor onto the next row, so the saved
            // row is restored afterwards at column 0.
            Console.Write(new string(' ', Console.WindowWidth));
            Console.SetCursorPosition(0, currentLineCursor);
        }

        public void Write(string message)
        {
            Console.Write(message);
        }

        public void WriteLine(string message)
        {
            Console.WriteLine(message);
        }
    }
}
