using System;

namespace DralaVik
{
    /// <summary>
    /// --prepare-uninstall: undoes what the tray app set up on this PC for the saved config: the
    /// on-demand sync root, the drive letter and the autostart entry.
    /// </summary>
    static class CloudUninstall
    {
        public static void Run()
        {
            var config = AppConfig.Load();
            Log.Write("prepare uninstall: " + config.SyncFolder);
            try
            {
                // CloudFiles unregisters only a root it registered itself.
                var cloud = new CloudFiles(config.SyncFolder);
                string error;
                if (!cloud.RegisterAndConnect(out error)) Log.Write("prepare uninstall: " + error);
                cloud.Unregister();
            }
            catch (Exception ex) { Log.Error("unregister sync root", ex); }
            DriveMapper.Unmap(config.DriveLetter, config.SyncFolder);
            try { AppConfig.SetAutostart(false); }
            catch (Exception ex) { Log.Error("remove autostart", ex); }
        }
    }
}
