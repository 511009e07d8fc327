using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using DiskMounting;
using Accounts;
using Helpers;
using Logging2;
using Application;
using System.Xml.Serialization;
using System.Xml;
using Model;
using Storage.Common;

namespace DiskManager {
  class DiskRegistry {

    #region Properties
    private readonly ObservableCollection<MountedDisk> disks;
    public ReadOnlyObservableCollection<MountedDisk> List { get; private set; }
    protected string DataFolder; // The base directory of the program data
    protected string DataFileName; // The file name of the program data
    protected string SchemaVersion = "1.0";
    protected string FileVersion = "1.0"; // The current file version of the loaded or saved .xml file
    protected string RootElementName; 
    #endregion

    public DiskRegistry() {
      // The folder path ends with a separator.
      DataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + AppInfo.ProductName() + Path.DirectorySeparatorChar;
      DataFileName = "Disks.xml";
      SchemaVersion = "1.0";
      FileVersion = "1.0";
      RootElementName = "CloudDisks";
      disks = new ObservableCollection<MountedDisk>();
      List = new ReadOnlyObservableCollection<MountedDisk>(disks);
      Load();
    }
    internal void AutoConnectAll() {
      lock (this) {
        foreach (var disk in List) {
          if (disk.Autoconnect) {
            // Each connect runs on its own pool thread, so startup does not wait on slow drives.
            // The lock covers only the queuing.
            ThreadPool.QueueUserWorkItem(delegate(object state) { disk.Connect(); });
          }
        }
      }
    }
    private void Load() {

      if (this.DataFolder.Length > 0 && !System.IO.Directory.Exists(this.DataFolder)) {
        System.IO.Directory.CreateDirectory(this.DataFolder);
      }
      List<MountedDisk> loaded = ReadDisks(Path.Combine(DataFolder, DataFileName));

      foreach (var account in loaded) {
        // Passing false keeps loading from rewriting the file once per disk.
        this.Add(account, false);
      }
    }

    #region XML-Conversions

    /// <summary>
    /// Returns whatever disks were read before any error. A missing file, a missing version
    /// attribute or a missing disks element all end with the backup copy's disks, or else a
    /// partial or empty list, instead of an exception.
    /// </summary>
    protected List<MountedDisk> ReadDisks(string path) {
      List<MountedDisk> disks = new List<MountedDisk>();

      try {
        // Create and load the XML document
        XmlDocument doc = new XmlDocument();
        // With no resolver, loading fetches no external DTDs or entities referenced by the file.
        doc.XmlResolver = null;
        doc.Load(path);
        this.FileVersion = doc.DocumentElement.Attributes["version"].InnerText;

        // Get the data XMLElement and iterate through its childNodes
        foreach (XmlElement serverRoot in doc.DocumentElement["disks"].ChildNodes) {
          if (serverRoot.Name == "disk") {
            // A disk element that cannot be parsed is dropped, and the rest of the file still
            // loads.
            try {
              MountedDisk account = new MountedDisk(serverRoot);
              disks.Add(account);
            } catch (Exception) {
            }
          }
        }
      } catch {
        // An unreadable file falls back to the backup copy that Save writes first, so the next
        // save does not replace the saved disks with an empty list.
        if (File.Exists(path + ".backup")) return ReadDisks(path + ".backup");
        return disks;
      }
      return disks;
    }
    public void Save() {
      if (this.DataFolder.Length > 0 && !System.IO.Directory.Exists(this.DataFolder)) {
        System.IO.Directory.CreateDirectory(this.DataFolder);
      }

      lock (this) {
        try {
          XmlDocument doc = new XmlDocument();
          doc.LoadXml("<?xml version=\"1.0\"?>\n" + "<" + RootElementName + " version = \"" + SchemaVersion + "\" />");

          XmlElement accountsnode = doc.CreateElement("disks");
          foreach (MountedDisk account in this.List) {
            XmlElement accountNode = account.ToXml(accountsnode);
            if (accountNode != null) {
              accountsnode.AppendChild(accountNode);
            }
          }
          doc.DocumentElement.AppendChild(accountsnode);
          // The file is written to a backup copy first and then copied over the real file, so an
          // exception while writing leaves the last saved list in place.
          doc.Save(Path.Combine(DataFolder, DataFileName + ".backup"));
          File.Copy(Path.Combine(DataFolder, DataFileName + ".backup"), Path.Combine(DataFolder, DataFileName), true);
        } catch (Exception ex) {
          AppLog.GetInstance().Write(AppLog.LogLevel.Error, "Could not save accounts.xml: " + ex.Message);
        }
      }
    }

    #endregion
    internal void Remove(MountedDisk account) {
      account.Disconnect();
      disks.Remove(account);
      this.Save();
    }
    public void Add(MountedDisk account, bool save = true) {
      if (account.Id == null)
        account.Id = GenerateId();
      disks.Add(account);
      if (save)
        Save();
    }
    /// <summary>
    /// Draws values from 100 to int.MaxValue - 1 and retries until no listed disk has the same Id.
    /// </summary>
    private uint GenerateId() {
      uint id;
      Random rnd = new Random();
      lock (this) {
        do
          id = (uint)rnd.Next(100, int.MaxValue);
        while (disks.Any(account => account.Id == id));
      }
      return id;
    }
    public void DisconnectAll() {
      foreach (var account in disks) {
        account.Disconnect();
      }
    }
    public List<string> GetMountPoints() {
      List<string> mountPoints = new List<string>();

      foreach (var account in disks) {
        mountPoints.Add(account.MountPoint);
      }

      return mountPoints;
    }
    public MountedDisk Create(CloudAccount cloudAccount) {
      MountedDisk account = new MountedDisk(cloudAccount);
      Add(account);
      return account;
    }
    public bool CanMoveDown(MountedDisk disk) {
      if (disks.IndexOf(disk) == disks.Count - 1)
        return false;
      return true;
    }
    public void MoveDown(MountedDisk disk) {
      if (!CanMoveDown(disk))
        return;
      AppInfo.MoveItem(disks, disk, AppInfo.MoveDirection.Right);
      Save();
    }
    public bool CanMoveUp(MountedDisk disk) {
      if (disks.IndexOf(disk) == 0)
        return false;
      return true;
    }
    public void MoveUp(MountedDisk disk) {
      if (!CanMoveUp(disk))
        return;
      AppInfo.MoveItem(disks, disk, AppInfo.MoveDirection.Left);
      Save();
    }
    public void OpenFile(string location) {
      foreach (var disk in disks) {
        // The mount point is matched as a case-insensitive prefix, and the first disk in list
        // order wins. Reordering therefore changes which disk a path resolves to. A path with no
        // file URL is not opened.
        if (location.ToLower().StartsWith(disk.MountPoint.ToLower())) {
          string url = disk.GetFileUrl(location);
          if (!String.IsNullOrEmpty(url)) {
            ShellHelper.OpenInDefaultPlayer(url, Path.GetFileName(location));
          }
          break;
        }
      }
    }
    public FsItem GetRemoteItem(string path) {
      foreach (var disk in disks) {
        if (path.ToLower().StartsWith(disk.MountPoint.ToLower())) {
          return disk.GetFileMetadata(path);
        }
      }
      // No mount point matched the path.
      return null;
    }
    public FileSystemItem GetNode(string path) {
      foreach (MountedDisk account in this.disks) {
        if (path.ToLower().StartsWith(account.MountPoint.ToLower())) {
          return account.GetNodeByPath(path);
        }
      }
      return null;
    }

  }
}
