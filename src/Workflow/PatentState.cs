/*
 * The patent log's state as written to the net state by PatentLogController.WriteNet and read by
 * the remote view; the codes must stay equal to the controller's.
 */
namespace KnotLog.Workflow
{
    public enum PatentState { None = 0, Streaming = 1, Deployed = 2, Recovering = 3 }
}
