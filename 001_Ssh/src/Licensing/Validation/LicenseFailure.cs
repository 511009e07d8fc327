/*
 * Holds the text that explains a failed licence check. GetMessage and SetMessage read and write
 * the same Message property.
 */
using Diagnostics;

namespace ejILFETxGsM10T82jO
{
    /// <summary>
    /// A failed licence validation.
    /// </summary>
    internal class LicenseFailure : LicenseItem
    {
        public LicenseFailure(string message)
        {
            Message = message;
        }

        public string Message { get; set; }

        public string GetMessage()
        {
            return Message;
        }

        public void SetMessage(string message)
        {
            Message = message;
        }
    }
}
