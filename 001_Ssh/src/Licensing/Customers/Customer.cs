namespace Licensing.Customers
{
    /// <summary>
    /// The licensee a licence file names.
    /// </summary>
    internal class Customer
    {
        public string Name { get; set; }

        public string Email { get; set; }
    }
}
