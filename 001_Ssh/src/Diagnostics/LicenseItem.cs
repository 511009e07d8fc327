/*
 * Declares an item whose text message is exposed through a property and through get and set
 * methods.
 */
namespace Diagnostics
{
    interface LicenseItem
    {
        string Message { get; set; }

        string GetMessage();

        void SetMessage(string message);
    }
}
