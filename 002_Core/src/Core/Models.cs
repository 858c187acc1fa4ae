using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;
using GardaTra.Setup;
namespace Core {
    /// <summary>
    /// ErrorText holds the same text as Message.
    /// </summary>
    sealed class SetupException:Exception {
        internal readonly string ErrorText;
        internal SetupException(string m):base(m) {ErrorText=m;}
    }
    /// <summary>
    /// A null Startup or Desktop choice keeps what the install already owns. Cancelled is
    /// volatile so other threads see it without a lock.
    /// </summary>
    sealed class InstallOptions {
        internal bool? Startup;
        internal bool? Desktop;
        internal volatile bool Cancelled;
    }
    /// <summary>
    /// All paths are fixed at construction. IsPerUserInstall is readonly and set to false, so the
    /// per-user branches that read it never run for this class.
    /// DeveloperBuild (skip signature checks and the sync proof) and SkipLaunch (no launch after
    /// install) stay false the same way.
    /// </summary>
    sealed class InstallPlan {
        internal readonly string InstallDirectory,ParentDirectory,ProgramsFolderPath,DesktopMainLink,StartMenuFolder,MutexPrefix,ProductFolderName,ProductKeyName,ExtraDataPath,LocalDataDirectory,RegistryRootKey,RegistrySubPath,UnrootedValueKey;
        internal readonly bool IsPerUserInstall,DeveloperBuild,SkipLaunch;
        internal InstallPlan(Payload d) {
            IsPerUserInstall=false;
            // A payload with a test root is refused outright.
            if(!string.IsNullOrEmpty(d.testRoot)) throw new SetupException(Messages.aQ());
            InstallDirectory=InstallConstants.DirectoryPath;
            ParentDirectory=Path.GetDirectoryName(InstallDirectory);
            ProgramsFolderPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),Messages.l());
            DesktopMainLink=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),Messages.cF());
            StartMenuFolder=Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            MutexPrefix=InstallConstants.MutexPrefix;
            ProductFolderName=Messages.cf();
            ProductKeyName=Messages.cG();
            ExtraDataPath=Messages.cg();
            RegistryRootKey=Messages.cH();
            RegistrySubPath=Messages.cH();
            UnrootedValueKey=Messages.ch();
            LocalDataDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Messages.l(),Messages.cI(),Messages.ci());
        }
        /// <summary>
        /// Recomputed from InstallDirectory on every read.
        /// </summary>
        internal string ExecutablePath { get {return Path.Combine(InstallDirectory,Messages.aR());} }
        internal string Uninstaller { get {return Path.Combine(InstallDirectory,Messages.ar());} }
        internal string MainLink { get {return Path.Combine(ProgramsFolderPath,Messages.cF());} }
        internal string SendLink { get {return Path.Combine(ProgramsFolderPath,Messages.cJ());} }
        internal string SyncExe { get {return Path.Combine(InstallDirectory,Messages.at());} }
        internal string SyncLink { get {return Path.Combine(ProgramsFolderPath,Messages.cj());} }
        internal string RemoveLink { get {return Path.Combine(ProgramsFolderPath,Messages.cK());} }
        /// <summary>
        /// A per-user install would use a folder beside the install directory instead of the SendTo
        /// folder.
        /// </summary>
        internal string SendToLink { get {return Path.Combine(IsPerUserInstall? Path.Combine(ParentDirectory,Messages.ck()) : Environment.GetFolderPath(Environment.SpecialFolder.SendTo),Messages.cL());} }
        internal string LegacyMain { get {return Path.Combine(StartMenuFolder,Messages.cl());} }
        internal string LegacySend { get {return Path.Combine(StartMenuFolder,Messages.cJ());} }
        /// <summary>
        /// Every shortcut the install may create or back up, including the desktop and legacy Start
        /// Menu ones.
        /// </summary>
        internal string[] Links {get {return new[]{MainLink,SendLink,SyncLink,RemoveLink,SendToLink,DesktopMainLink,LegacyMain,LegacySend};}}
    }
}
