// Stand-in for SharpShell (not served here): the context-menu base class, its association attribute
// and server registration, as SollaDor uses them. Explorer's part (hand over the selected paths, ask
// for the menu, click an item) is done by a host through SharpContextMenu.ShowMenu.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SharpShell.Attributes
{
    public enum AssociationType
    {
        FileExtension,
        ClassOfExtension,
        Class,
        AllFiles,
        Directory,
        Drive
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class COMServerAssociationAttribute : Attribute
    {
        public COMServerAssociationAttribute(AssociationType associationType, params string[] associations)
        {
            AssociationType = associationType;
            Associations = associations;
        }

        public AssociationType AssociationType { get; private set; }

        public IEnumerable<string> Associations { get; private set; }
    }
}

namespace SharpShell.SharpContextMenu
{
    public abstract class SharpContextMenu
    {
        protected SharpContextMenu()
        {
            SelectedItemPaths = Enumerable.Empty<string>();
        }

        public IEnumerable<string> SelectedItemPaths { get; private set; }

        protected abstract bool CanShowMenu();

        protected abstract ContextMenuStrip CreateMenu();

        /// <summary>
        /// Explorer's part: takes the selected paths and returns the menu, or null when the
        /// extension does not show one for them. A host clicks an item with PerformClick.
        /// </summary>
        public ContextMenuStrip ShowMenu(IEnumerable<string> selectedItemPaths)
        {
            SelectedItemPaths = selectedItemPaths.ToList();
            return CanShowMenu() ? CreateMenu() : null;
        }
    }
}

namespace SharpShell.ServerRegistration
{
    using SharpShell.Attributes;

    public enum RegistrationType
    {
        OS32Bit,
        OS64Bit
    }

    /// <summary>
    /// Registers a server's class and its context-menu handlers for the extensions its
    /// COMServerAssociation names, under the current user's classes.
    /// </summary>
    public static class ServerRegistrationManager
    {
        private const string Classes = @"Software\Classes\";

        public static void InstallServer(Type serverType, RegistrationType registrationType, string codeBase)
        {
            string clsid = ClassId(serverType);
            using (var key = Registry.CurrentUser.CreateSubKey(Classes + @"CLSID\" + clsid + @"\InprocServer32"))
            {
                key.SetValue("", "mscoree.dll");
                key.SetValue("Class", serverType.FullName);
                key.SetValue("CodeBase", codeBase);
            }
            foreach (string extension in Extensions(serverType))
            {
                using (var key = Registry.CurrentUser.CreateSubKey(Classes + extension + @"\shellex\ContextMenuHandlers\" + serverType.Name))
                {
                    key.SetValue("", clsid);
                }
            }
        }

        public static void UninstallServer(Type serverType, RegistrationType registrationType)
        {
            Registry.CurrentUser.DeleteSubKeyTree(Classes + @"CLSID\" + ClassId(serverType), false);
            foreach (string extension in Extensions(serverType))
            {
                Registry.CurrentUser.DeleteSubKeyTree(Classes + extension + @"\shellex\ContextMenuHandlers\" + serverType.Name, false);
            }
        }

        public static bool IsServerInstalled(Type serverType, RegistrationType registrationType)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(Classes + @"CLSID\" + ClassId(serverType) + @"\InprocServer32"))
            {
                return key != null;
            }
        }

        private static string ClassId(Type serverType)
        {
            return "{" + Marshal.GenerateGuidForType(serverType).ToString().ToUpper() + "}";
        }

        private static IEnumerable<string> Extensions(Type serverType)
        {
            return serverType.GetCustomAttributes(typeof(COMServerAssociationAttribute), true)
                .Cast<COMServerAssociationAttribute>()
                .SelectMany(a => a.Associations);
        }
    }
}
