/*
 * Windows Installer custom actions that prepare the TE application and remove a legacy predecessor
 * during setup. Each public action takes the installer Session, reads its inputs from session
 * properties or the registry, and reports through properties, the log and its ActionResult.
 * ParseTerraExplorerVersion sets MUST_INSTALL_TE, TE_DOWNGRADED and TE_65_OR_OLDER, and
 * CopyTerraExplorerBinariesAfterDowngrade reads TE_DOWNGRADED, so the parse must run before it.
 * The file actions find the TE directory through the ProDir registry value and overwrite targets
 * with payload from temporary folders named by session properties.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DorveTo.Installer.Actions
{
	public class CustomActions
	{
		/// <summary>
		/// Capacity of the buffer handed to SHGetFolderPath, which writes the folder path into it.
		/// </summary>
		private const int MAX_PATH = 260;
		private const int CSIDL_COMMON_DESKTOPDIRECTORY = 0x0019;
		[DllImport("shfolder.dll", CharSet = CharSet.Auto)]
		static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, int dwFlags, StringBuilder lpszPath);

		[CustomAction]
		public static ActionResult ParseTerraExplorerVersion(Session session)
		{
			session.Log("Begin " + nameof(ParseTerraExplorerVersion));

			// Defaults are set first, so the Failure returns further down leave MUST_INSTALL_TE=1
			// and both other flags at 0.
			session["MUST_INSTALL_TE"] = "1";
			session["TE_DOWNGRADED"] = "0";
			session["TE_65_OR_OLDER"] = "0";

			var terraExplorerIsInstalled = session["TE_INSTALLED_VERSION_EXISTS"];
			var foundInstalledTE = terraExplorerIsInstalled == "1";
			if (!foundInstalledTE)
			{
				session["MUST_INSTALL_TE"] = "1";
				session["TE_DOWNGRADED"] = "0";
				return ActionResult.Success;
			}

			var terraExplorerInstalledVersion = session["TE_INSTALLED_VERSION"];
			var terraExplorerNewVersion = session["TE_NEW_VERSION"];

			// The first three groups take exactly one digit each and the fourth takes the
			// remaining digits. For example, "7.0.21234" gives major 7, minor 0, build 2 and
			// revision 1234. The pattern is not anchored, so the match may start anywhere in the
			// property value.
			var installedVersionMatch = Regex.Match(terraExplorerInstalledVersion, @"([0-9])\.([0-9])\.([0-9]){1}([0-9]+)");
			if (!installedVersionMatch.Success)
			{
				return ActionResult.Failure;
			}

			var installedVersion = new Version(int.Parse(installedVersionMatch.Groups[1].Value), int.Parse(installedVersionMatch.Groups[2].Value), int.Parse(installedVersionMatch.Groups[3].Value), int.Parse(installedVersionMatch.Groups[4].Value));
			// Major below 6, or major 6 with minor up to 5, counts as old. For example, 6.5.x.y
			// sets the flag and 6.6.x.y does not.
			if (installedVersion.Major < 6 || installedVersion.Major == 6 && installedVersion.Minor <= 5)
			{
				session["TE_65_OR_OLDER"] = "1";
			}

			var newVersionMatch = Regex.Match(terraExplorerNewVersion, @"([0-9])\.([0-9])\.([0-9]){1}([0-9]+)");
			if (!newVersionMatch.Success)
			{
				return ActionResult.Failure;
			}

			var newVersion = new Version(int.Parse(newVersionMatch.Groups[1].Value), int.Parse(newVersionMatch.Groups[2].Value), int.Parse(newVersionMatch.Groups[3].Value), int.Parse(newVersionMatch.Groups[4].Value));

			// A strictly newer package version, including a higher revision alone, always requires
			// installing TE.
			if (installedVersion < newVersion)
			{
				session["MUST_INSTALL_TE"] = "1";
				session["TE_DOWNGRADED"] = "0";
				return ActionResult.Success;
			}

			// From here the installed version is equal to or newer than the new one. Only
			// major.minor.build decides whether that is the same release or a downgrade.
			var installedMajorMinorBuild = new Version(installedVersion.Major, installedVersion.Minor, installedVersion.Build);
			var newMajorMinorBuild = new Version(newVersion.Major, newVersion.Minor,newVersion.Build);

			// Same build but an equal or higher installed revision: for example, installed
			// 7.0.2.1500 against new 7.0.2.1234 skips installing TE.
			if (installedMajorMinorBuild.Equals(newMajorMinorBuild))
			{
				session["MUST_INSTALL_TE"] = "0";
				session["TE_DOWNGRADED"] = "0";
				return ActionResult.Success;
			}
			if (installedMajorMinorBuild > newMajorMinorBuild)
			{
				session["MUST_INSTALL_TE"] = "1";
				session["TE_DOWNGRADED"] = "1";
				return ActionResult.Success;
			}

			return ActionResult.Success;
		}
		
		[CustomAction]
		public static ActionResult RenameSLTerraExplorerPlusLicFile(Session session)
		{
			session.Log("Begin " + nameof(RenameSLTerraExplorerPlusLicFile));

			var terraExplorerInstallDir = GetTerraExplorerInstallDirectoryFullName();
			var filePathToRename = Path.Combine(terraExplorerInstallDir, "SLTerraExplorerPlus.lic");
			var newFileName = Path.Combine(terraExplorerInstallDir, "SLTerraExplorerPlus.lic.backup");

			// The old backup is deleted first because File.Move throws when the destination
			// already exists. Only the latest license file is kept as backup.
			if (File.Exists(filePathToRename))
			{
			    if (File.Exists(newFileName))
			    {
			        File.Delete(newFileName);
			    }
				File.Move(filePathToRename, newFileName); //rename
			}
			

			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult CopyHandshakeLicFileToTerraExplorerDirectory(Session session)
		{
			session.Log("Begin " + nameof(CopyHandshakeLicFileToTerraExplorerDirectory));
			
			var terraExplorerInstallDir = GetTerraExplorerInstallDirectoryFullName();
			var productDir = session["APPDIR"]; //product dir
			var fileName = Path.Combine(productDir, "SLTerraExplorerViewer.lic");
			var destinationFileName = Path.Combine(terraExplorerInstallDir, "SLTerraExplorerViewer.lic");
			// Overwrite is on, so a license file already present in the TE directory is replaced
			// by the one shipped in APPDIR.
			File.Copy(fileName, destinationFileName, true);

			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult RemoveTerraExplorerDesktopShortcut(Session session)
		{
			session.Log("Begin " + nameof(RemoveTerraExplorerDesktopShortcut));

			var windowsAllUsersPublicDesktopDirPath = GetAllUsersDesktopFolderPath();
			var shortcutFileName = Path.Combine(windowsAllUsersPublicDesktopDirPath, "TerraExplorer Pro.lnk");
			// File.Delete does not throw when the file is absent, so this also succeeds when there
			// is no shortcut.
			File.Delete(shortcutFileName);

			return ActionResult.Success;
		}

		/// <summary>
		/// Copies all symbol libraries into the product's Labels folder under the common application data folder.
		/// This operation will override existing files.
		/// </summary>
		/// <param name="session"></param>
		/// <returns></returns>
		[CustomAction]
		public static ActionResult CopySymbolsToProgramDataDirectory(Session session)
		{
			session.Log("Begin " + nameof(CopySymbolsToProgramDataDirectory));

			var commonAppDataFolder = session["CommonAppDataFolder"]; //C:\ProgramData
			var productName = session["ProductName"];
			var svSymbolLibSourceDir = session["TempDir_SymbolLibrary"];

			var svLabelsDestDirFullName = Path.Combine(commonAppDataFolder, productName, "Labels");

			var svLabelsDestDir = new DirectoryInfo(svLabelsDestDirFullName);
			// DirectoryInfo.Create also creates missing parent folders under the common
			// application data folder.
			if (!svLabelsDestDir.Exists)
			{
				svLabelsDestDir.Create();
			}

			var svLabelsSourceDir = new DirectoryInfo(svSymbolLibSourceDir);
			var symbolFiles = svLabelsSourceDir.GetFiles();
			// Files are copied flat, without subfolders. On the first failing copy the error is
			// logged and the action fails, and files already copied stay in place.
			foreach (var symbolFile in symbolFiles)
			{
				var targetFileFullName = Path.Combine(svLabelsDestDirFullName, symbolFile.Name);
				try
				{
					symbolFile.CopyTo(targetFileFullName, true);
				}
				catch (Exception ex)
				{
					session.Log(string.Format("Failed to {0}: {1}", nameof(CopySymbolsToProgramDataDirectory), ex.Message));
					return ActionResult.Failure;
				}
			}

			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult RegisterSlmpuDll(Session session)
		{
			session.Log("Begin " + nameof(RegisterSlmpuDll));

			var installDir = GetTerraExplorerInstallDirectoryFullName();
			var slmpuDllFullName = Path.Combine(installDir, "SLMPU.dll");
			session.Log(string.Format("slmpuDllFullName: '{0}'", slmpuDllFullName));
			
			// /s suppresses regsvr32's dialogs, and the quotes keep a path with spaces as one
			// argument.
			var startInfo = new ProcessStartInfo("regsvr32")
			{
				Arguments = "/s \"" + slmpuDllFullName + "\"",
			};

			using (Process registerDllProcess = Process.Start(startInfo))
			{
				registerDllProcess?.WaitForExit();
				// When Process.Start returns null, the exit code becomes -1, so the action is
				// treated as a failure.
				var exitCode = registerDllProcess?.ExitCode ?? -1;
				session.Log(string.Format("exitCode is: '{0}'", exitCode));

				if (exitCode != 0)
				{
					session.Log(string.Format("Registering of SLMPU.dll failed. Exitcode: {0}.", exitCode));
					return ActionResult.Failure;
				}
			}
			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult CopyTerraExplorerBinariesAfterDowngrade(Session session)
		{
			session.Log("Begin " + nameof(CopyTerraExplorerBinariesAfterDowngrade));
			// TE_DOWNGRADED is written by ParseTerraExplorerVersion. Without that flag this action
			// does nothing and reports success.
			if (session["TE_DOWNGRADED"] != "1")
			{
				return ActionResult.Success;
			}

			var terraExplorerInstallDirFullName = GetTerraExplorerInstallDirectoryFullName();

			var tempTerraExplorerBinariesDir = new DirectoryInfo(session["TempDir_TerraExplorerBinaries"]);
			// Only the top-level files of the temp folder are copied, and each one overwrites the
			// same-named file in the TE directory.
			var teBinaryFiles = tempTerraExplorerBinariesDir.GetFiles();

			//copy TE binaries after downgrade
			foreach (var teBinaryFile in teBinaryFiles)
			{
				var updatedTeBinaryDllPath = Path.Combine(terraExplorerInstallDirFullName, teBinaryFile.Name);
				try
				{
					teBinaryFile.CopyTo(updatedTeBinaryDllPath, true);
				}
				catch (Exception ex)
				{
					session.Log(string.Format("Failed to copy TE binaries after downgrade: {0}", ex.Message));
					return ActionResult.Failure;
				}
			}

			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult CopyTerraExplorerBinariesAfterTerraExplorerInstall(Session session)
		{
			session.Log(string.Format("Begin {0}", nameof(CopyTerraExplorerBinariesAfterTerraExplorerInstall)));

			var terraExplorerInstallDirFullName = GetTerraExplorerInstallDirectoryFullName();

			var tempTerraExplorerBinariesDir = new DirectoryInfo(session["TempDir_TerraExplorerBinaries"]);
			// Same flat, overwriting copy as the downgrade action but without the TE_DOWNGRADED
			// check. The first failure aborts the action and leaves earlier copies in place.
			var teBinaryFiles = tempTerraExplorerBinariesDir.GetFiles();

			//copy TE binaries
			foreach (var teBinaryFile in teBinaryFiles)
			{
				var updatedTeBinaryDllPath = Path.Combine(terraExplorerInstallDirFullName, teBinaryFile.Name);
				try
				{
					teBinaryFile.CopyTo(updatedTeBinaryDllPath, true);
				}
				catch (Exception ex)
				{
					session.Log(string.Format("Failed to copy TE binaries: {0}", ex.Message));
					return ActionResult.Failure;
				}
			}

			return ActionResult.Success;
		}
		
		[CustomAction]
		public static ActionResult CopyTerraExplorerLanguageFoldersAfterTerraExplorerInstall(Session session)
		{
			session.Log(string.Format("Begin {0}", nameof(CopyTerraExplorerLanguageFoldersAfterTerraExplorerInstall)));

			var terraExplorerInstallDirFullName = GetTerraExplorerInstallDirectoryFullName();
			var terraExplorerLanguageFoldersTempDirFullName = session["TempDir_TerraExplorerLang"];
			
			// Merges the whole folder tree recursively into the TE directory, keeping files there
			// that the source lacks. Exceptions are not caught here and propagate out of the
			// action.
			CopyDirectoryContent(terraExplorerLanguageFoldersTempDirFullName,terraExplorerInstallDirFullName);

			return ActionResult.Success;
		}
		
		[CustomAction]
		public static ActionResult VerifyDiskSpace(Session session)
		{
			session.Log("Begin " + nameof(VerifyDiskSpace));

			// On a 64-bit OS the x86 Program Files folder is checked. Only its drive root matters
			// for the free-space query.
			Environment.SpecialFolder programFilesFolder = Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles;
			var root = Path.GetPathRoot(Environment.GetFolderPath(programFilesFolder));
			DriveInfo drive = new DriveInfo(root);

			long AmountAvailable = drive.AvailableFreeSpace;

			// 1073741824 bytes is 1024³, that is 1 GiB.
			if (AmountAvailable < 1073741824) //1 GB min space
			{
				var caption = L10N.Resources.NotEnoughDiskSpaceWarningCaption;
				var text = L10N.Resources.NotEnoughDiskSpaceWarningMessage;
				// The resource text is used as a format string, with the newline as argument {0}
				// and the drive root as {1}.
				MessageBox.Show(string.Format(text, Environment.NewLine, root), caption);
				// The action still returns Success. The shortfall is signalled only through
				// NOT_ENOUGH_DISK_SPACE for the installer to act on.
				session["NOT_ENOUGH_DISK_SPACE"] = "1";
			}
			return ActionResult.Success;
		}
		
		[CustomAction]
		public static ActionResult UninstallLegacyDorveToSilently(Session session)
		{
			session.Log(string.Format("Begin {0}", nameof(UninstallLegacyDorveToSilently)));

			var uninstallIniFileFullname = GetLegacyDorveToUninstallIniFileFullName();
			// The presence of uninstall.ini is what marks a legacy installation. Without it
			// nothing is run.
			var uninstallIniFileFound = File.Exists(uninstallIniFileFullname);
			if (!uninstallIniFileFound)
			{
				return ActionResult.Success;
			}

			var exeFileName = GetLegacyDorveToUninstallExeFileFullName();

			// The bundled uninstall.exe is used when version 2.2.1 is registered or when no
			// uninstaller exists in the legacy folder.
			var replaceUninstallExe = IsDorveTo221Installed()
									|| !File.Exists(exeFileName);
			
			if (replaceUninstallExe)
			{
				//DorveTo 2.2.1. has a bug which causes not destroying VS data (labels, etc) --> Install DorveTo 2.2.2 and use its uninstall.exe
				var uninstallExe222TempDir = session["TempDir_UninstallExe222"];
				var uninstallExe222FullName = Path.Combine(uninstallExe222TempDir, "uninstall.exe");

				//overwrite existing uninstall.exe
				File.Copy(uninstallExe222FullName, exeFileName, true);
			}
			var startInfo = new ProcessStartInfo(exeFileName)
			{
				Arguments = "-silent",
				UseShellExecute = false,
				CreateNoWindow = true
			};

			// The installer waits for the uninstaller to finish. A nonzero exit code, or -1 when
			// no process was returned, is only logged and does not fail the action.
			using (Process unInstallProcess = Process.Start(startInfo))
			{
				unInstallProcess?.WaitForExit();
				var exitCode = unInstallProcess?.ExitCode ?? -1;

				if (exitCode != 0)
				{
					session.Log(string.Format("Uninstalling legacy DorveTo 2.2 failed. Exitcode: {0}.", exitCode));
				}
			}

			//clean up: remove uninstall.exe
			//leave globals and .ini's for DorveTo 2.2.2 to read
			if (File.Exists(exeFileName))
			{
				File.Delete(exeFileName);
			}

			return ActionResult.Success;
		}


		[CustomAction]
		public static ActionResult RemovePrerequisitesAppDataTempDir(Session session)
		{
			session.Log("Begin " + nameof(RemovePrerequisitesAppDataTempDir));

			var manufacturer = session["Manufacturer"];
			var softwareTitle = session["ProductName"];
			
			var appDataFolder = session["AppDataFolder"];
			// Path is AppDataFolder\Manufacturer\ProductName, all taken from session properties.
			var skylineAppDataFolder = Path.Combine(appDataFolder, manufacturer, softwareTitle);

			var prerequisitesTempDir = Path.Combine(skylineAppDataFolder, "prerequisites");
			if (Directory.Exists(prerequisitesTempDir))
			{
				// Recursive delete removes the folder together with everything inside it.
				Directory.Delete(prerequisitesTempDir, true);
			}
			
			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult DeleteInstallersFromWindowsStartup(Session session)
		{
			session.Log(string.Format("Begin {0}", nameof(DeleteInstallersFromWindowsStartup)));

			// Only the current user's Run key is scanned, in the default registry view.
			var key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
			using (RegistryKey registryKey = key.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
			{
				if (registryKey != null)
				{
					// The value names are read into an array up front, so deleting values inside
					// the loop does not disturb the iteration.
					var valueNames = registryKey.GetValueNames();

					foreach (var valueName in valueNames)
					{
						// A value is removed only when its name parses as a GUID and its data
						// contains the marker text. Values with other names are left untouched.
						var isManualRestartEntry = Guid.TryParse(valueName, out _);
						if (isManualRestartEntry)
						{
							var value = registryKey.GetValue(valueName).ToString();
							var isInstallerManualRestartEntry = value.Contains(@"DorveTo AiTemp");
							if (isInstallerManualRestartEntry)
							{
								registryKey.DeleteValue(valueName);
							}
						}
					}
				}
			}

			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult DeleteTerraExplorerColorPaletteXmlFiles(Session session)
		{
			session.Log(string.Format("Begin {0}", nameof(DeleteTerraExplorerColorPaletteXmlFiles)));

			var terraExplorerInstallDirFullName = GetTerraExplorerInstallDirectoryFullName();
			var colorPaletteFilesDir = Path.Combine(terraExplorerInstallDirFullName, "Lang", "1033", "Pseudo");
			var colorPaleteFilesDirInfo = new DirectoryInfo(colorPaletteFilesDir);
			foreach (var paletteFile in colorPaleteFilesDirInfo.GetFiles())
			{
				// Every file in Lang\1033\Pseudo is deleted except these two. The name check is
				// case-sensitive, so "blues.xml" would be deleted.
				if (paletteFile.Name != "Blues.xml" && paletteFile.Name != "Slope1.xml")
				{
					paletteFile.Delete();
				}
			}
			return ActionResult.Success;
		}

		private static string GetAllUsersDesktopFolderPath()
		{
			var path = new StringBuilder(MAX_PATH);
			// CSIDL_COMMON_DESKTOPDIRECTORY asks for the desktop folder shared by all users. The
			// path is written into the StringBuilder.
			SHGetFolderPath(IntPtr.Zero, CSIDL_COMMON_DESKTOPDIRECTORY, IntPtr.Zero, 0, path);
			var allUsersDesktopPath = path.ToString();
			return allUsersDesktopPath;
		}

		private static string GetLegacyDorveToUninstallExeFileFullName()
		{
			var installDir = GetLegacyDorveToUninstallerDirectoryFullName();
			var exeFileName = Path.Combine(installDir, "uninstall.exe");
			return exeFileName;
		}

		private static string GetLegacyDorveToUninstallIniFileFullName()
		{
			var installDir = GetLegacyDorveToUninstallerDirectoryFullName();
			var iniFileFullname = Path.Combine(installDir, "uninstall.ini");
			return iniFileFullname;
		}

		private static string GetLegacyDorveToUninstallerDirectoryFullName()
		{
			// If the registry lookup throws because no ProDir exists, the fixed x86 Program Files
			// location below is used instead. The result is always the Tools\DorveTo subfolder of
			// whichever base path applies.
			string terraExplorerInstallDir;
			try
			{
				terraExplorerInstallDir = GetTerraExplorerInstallDirectoryFullName();
			}
			catch
			{
				terraExplorerInstallDir = @"C:\Program Files (x86)\Skyline\TerraExplorer Pro\";
			}

			var legacyVsUninstallerDirFullName = Path.Combine(terraExplorerInstallDir, "Tools", "DorveTo");
			return legacyVsUninstallerDirFullName;
		}

		private static bool IsDorveTo222Installed()
		{
			var vsVersion = GetLegacyDorveToVersion();
			// A missing or unparsable version counts as 0.0.0, which gives false.
			return (vsVersion ?? new Version(0, 0, 0)) >= new Version(2, 2, 2);
		}

		private static bool IsDorveTo221Installed()
		{
			var vsVersion = GetLegacyDorveToVersion();
			if (vsVersion == null)
			{
				return false;
			}
			return vsVersion.Major == 2 && vsVersion.Minor == 2 && vsVersion.Build == 1;
		}

		private static bool IsDorveTo221OrOlderInstalled()
		{
			var vsVersion = GetLegacyDorveToVersion();
			var is221OrOlderInstalled = vsVersion != null && vsVersion < new Version(2, 2, 2);
			return is221OrOlderInstalled;
		}

		private static string GetTerraExplorerInstallDirectoryFullName()
		{
			string terraExplorerInstallDir = null;
			
			//First try in 32 bit registry view
			using (RegistryKey registryKeyGlobals = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"Software\Skyline\TerraExplorer Globals\", false))
			{
				// The 32-bit view is read first. A missing key or value leaves the variable null
				// through the null-conditional chain.
				terraExplorerInstallDir = registryKeyGlobals?.GetValue("ProDir")?.ToString();
			}
			
			//on a 64 bit os, it could be in "Software\Wow6432Node\Skyline\TerraExplorer Globals\"
			if (terraExplorerInstallDir == null)
			{
				// Second attempt through the 64-bit view with an explicit Wow6432Node path,
				// reached only when the first lookup found nothing.
				using (RegistryKey registryKeyGlobals = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Wow6432Node\Skyline\TerraExplorer Globals\", false))
				{
					terraExplorerInstallDir = registryKeyGlobals?.GetValue("ProDir")?.ToString();
				}
			}

			if (terraExplorerInstallDir == null)
			{
				// Callers that don't catch this let the exception escape the custom action. Only
				// GetLegacyDorveToUninstallerDirectoryFullName catches it.
				throw new ArgumentNullException(nameof(terraExplorerInstallDir),
					"Failed to get the TerraExplorer install directory: no TE ProDir found in registry.");
			}

			return terraExplorerInstallDir;
		}
		
		
		private static Version GetLegacyDorveToVersion()
		{
			string vsVersion = null;

			//First try in 32 bit registry view
			using (RegistryKey registryKeyGlobals = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"Software\DorveTo\DorveTo Globals\", false))
			{
				vsVersion = registryKeyGlobals?.GetValue("VSVersion")?.ToString();
			}
			
			//on a 64 bit os, it could be in "Software\Wow6432Node\DorveTo\DorveTo Globals\"
			if (vsVersion == null)
			{
				using (RegistryKey registryKeyGlobals = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Wow6432Node\DorveTo\DorveTo Globals\", false))
				{
					vsVersion = registryKeyGlobals?.GetValue("VSVersion")?.ToString();
				}
			}

			Version vsInstalledVersion = null;
			if (!string.IsNullOrEmpty(vsVersion))
			{
				try
				{
					// Version(string) needs two to four numeric parts, for example "2.2.1" gives
					// build 1 and revision -1. Any parse exception is swallowed, so malformed text
					// yields null.
					vsInstalledVersion = new Version(vsVersion);
				}
				catch
				{
				}
			}
			return vsInstalledVersion;
		}

		/// <summary>
		/// Subfolders are recreated and filled first, then the folder's own files are copied.
		/// Existing destination files are overwritten and extra ones are kept.
		/// </summary>
		private static void CopyDirectoryContent(string sourceRootDirFullName, string destinationRootDirFullName)
		{
			//copy child directories to their parent
			foreach (string subDir in Directory.GetDirectories(sourceRootDirFullName))
			{
				var currentDir = new DirectoryInfo(subDir).Name;
				var targetPath = Path.Combine(destinationRootDirFullName, currentDir);
				if (!Directory.Exists(targetPath))
				{
					Directory.CreateDirectory(targetPath);
				}

				CopyDirectoryContent(subDir, targetPath);
			}

			//copy files of current dir
			foreach (var sourceFile in Directory.GetFiles(sourceRootDirFullName))
			{
				string file = Path.GetFileName(sourceFile);
				string destinationFile = Path.Combine(destinationRootDirFullName, file);
				File.Copy(sourceFile, destinationFile, true);
			}
		}
	}
}
