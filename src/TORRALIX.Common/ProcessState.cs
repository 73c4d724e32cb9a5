/*
 * Whether a ProcessHost's process runs; Stopped is the default.
 */
namespace Application.TORRALIX.Common;

public enum ProcessState
{
    Stopped,
    Running,
}
