/*
 * Contract for pulling text from file streams it can handle, limited by maxChars.
 */
namespace AiWorker.Core.Abstractions;

public interface ITextExtractor
{
    bool CanHandle(string fileName);
    string Extract(Stream content, string fileName, int maxChars);
}
