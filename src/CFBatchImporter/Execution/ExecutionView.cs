/*
 * Lists the stages a single zone passes through during batch execution.
 */
namespace CFBatchImporter.Execution
{
    internal enum ZoneExecutionStage
    {
        Waiting,
        Checking,
        SkippedPresent,
        Creating,
        WaitingForImportSlot,
        Importing,
        Persisting,
        Success,
        Failed
    }
}
