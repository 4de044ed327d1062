/*
 * Lists the stages of batch preparation, from empty through analysis to prepared.
 */
namespace CFBatchImporter.Preparation
{
    internal enum PreparationStage
    {
        Empty,
        Analyzing,
        NewInvalid,
        NewReady,
        ExistingInvalid,
        ExistingReady,
        Preparing,
        Invalidated,
        Prepared
    }
}
