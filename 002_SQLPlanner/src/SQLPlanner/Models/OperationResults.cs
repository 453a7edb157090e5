namespace SQLPlanner.Models;

/// <summary>The outcome of a change: whether it worked and a message for the user.</summary>
public class OperationResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    /// <summary>How many rows the change touched, where the caller counts them.</summary>
    public int Updated { get; set; }
}

/// <summary>The outcome of a change that creates a row, with the new row's id.</summary>
public class IdResult : OperationResult
{
    public int Id { get; set; }
}
