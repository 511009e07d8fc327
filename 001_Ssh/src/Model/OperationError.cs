namespace Model
{
    /// <summary>
    /// A failed operation; the callers pass the error text, which nothing reads.
    /// </summary>
    public class OperationError : OperationResult
    {
        public OperationError(string message) : base(false)
        {
        }
    }
}
