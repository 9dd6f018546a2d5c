/*
 * Reports which command finished and whether it succeeded.
 */
namespace SolnoLor.Common.Interfaces
{
    public delegate void CommandProcessingCompletedDelegate(CommandType command, bool success);
}
