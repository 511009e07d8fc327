namespace SollaDor
{
    using SharpShell.ServerRegistration;

    /// <summary>
    /// Registers the "Play Video Online..." menu with the shell, for the Options switch and the
    /// /registerShellEx and /unRegisterShellEx start switches.
    /// </summary>
    public static class RegisterExtension
    {
        public static bool IsRegistered()
        {
            return ServerRegistrationManager.IsServerInstalled(typeof(VideoContextMenu), RegistrationType.OS64Bit);
        }

        public static void InstallServer(string dllPath)
        {
            ServerRegistrationManager.InstallServer(typeof(VideoContextMenu), RegistrationType.OS64Bit, dllPath);
        }

        public static void UninstallServer(string dllPath)
        {
            ServerRegistrationManager.UninstallServer(typeof(VideoContextMenu), RegistrationType.OS64Bit);
        }
    }
}
