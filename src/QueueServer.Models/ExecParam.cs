namespace QueueServer.Models
{
    /// <summary>ExecPar of a request: how many of its parameters a statement takes.</summary>
    public enum ExecParam : byte
    {
        /// <summary>All of them.</summary>
        ExecAll = 255
    }
}
