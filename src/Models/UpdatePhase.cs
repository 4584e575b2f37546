/*
 * Stages of an update run; a run ends in Finished or Failed.
 */
namespace IxmeRix.Models
{
    public enum UpdatePhase
    {
        Waiting,
        Preparing,
        Checking,
        Downloading,
        Finished,
        Failed
    }
}
