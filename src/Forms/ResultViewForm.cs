using System.Windows.Forms;
using CFBatchImporter.Execution;
using CFBatchImporter.Results;

namespace CFBatchImporter.Forms
{
    internal sealed class WindowsResultClipboard : IResultClipboard
    {
        public void SetText(string text) { Clipboard.SetText(text); }
    }
}
