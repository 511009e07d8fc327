namespace Model
{
    /// <summary>
    /// A failed operation with its error text.
    /// </summary>
    public class OperationError : OperationResult
    {
        public OperationError(string message) : base(false)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
