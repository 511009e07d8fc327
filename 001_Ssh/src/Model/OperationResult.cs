namespace Model
{
    /// <summary>
    /// Result of an operation on a remote item; converts to and from bool.
    /// </summary>
    public class OperationResult
    {
        private readonly bool success;

        public OperationResult(bool success)
        {
            this.success = success;
        }

        public static implicit operator bool(OperationResult result)
        {
            return result != null && result.success;
        }

        public static implicit operator OperationResult(bool success)
        {
            return new OperationResult(success);
        }
    }
}
