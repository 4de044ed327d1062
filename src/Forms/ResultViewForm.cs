using System.Windows.Forms;
using CFBatchImporter.Execution;
using CFBatchImporter.Reporting;

namespace CFBatchImporter.Forms
{
    internal sealed class WindowsResultClipboard : IResultClipboard
    {
        public void SetText(string text) { Clipboard.SetText(text); }
    }
}
