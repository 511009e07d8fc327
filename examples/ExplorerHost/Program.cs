// Does Explorer's part for SollaDor's context menu: hands the selected file to the extension,
// shows the menu only when the extension allows it, and clicks its first item.
using System;
using SollaDor;

class Program
{
    static int Main(string[] args)
    {
        var menu = new VideoContextMenu().ShowMenu(args);
        if (menu == null)
        {
            Console.WriteLine("No menu for this selection.");
            return 1;
        }
        Console.WriteLine("Clicking \"" + menu.Items[0].Text + "\"");
        menu.Items[0].PerformClick();
        return 0;
    }
}
