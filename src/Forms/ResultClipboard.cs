/*
 * Abstracts writing result text to the clipboard behind an interface.
 */
namespace CFBatchImporter.Forms
{
    internal interface IResultClipboard
    {
        void SetText(string text);
    }
}
