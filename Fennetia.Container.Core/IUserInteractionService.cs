/*
 * Line-based user input and output: plain reads, reads with hidden feedback or with suggestions
 * from a list, and writes.
 */
using System.Collections.Generic;

namespace Fennetia.Container.Core
{
    public interface IUserInteractionService
    {
        string ReadLine();
        string ReadLineWithHiddenFeedback();
        string ReadLineWithSuggestions<T>(List<T> hintSource);
        void Write(string message);
        void WriteLine(string message);
    }
}
