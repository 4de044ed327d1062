using CFBatchImporter.State;

namespace CFBatchImporter.Execution
{
    internal enum ExecutionRunState
    {
        Ready,
        Running,
        Completed,
        Stopped,
        Rejected,
        PersistenceFailed
    }

    internal enum ExecutionStopReason
    {
        None,
        User,
        LocalValidation,
        RemoteCheckRequired,
        PreCreateFailure,
        SessionFailure,
        PersistenceFailure,
        AccountMismatch,
        AccountBindingFailure
    }
}
