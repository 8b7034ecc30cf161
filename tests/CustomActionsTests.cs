// Tests of the custom actions: each opens a session on the msi.dll stand-in as the host does, calls the action
// and checks what it set and touched. The viewer's install directory is set in the test run's own registry.
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Resources;
using Xunit;

namespace DorveTo.Installer.Actions.Tests
{
	/// <summary>
	/// Each test gets a fresh instance, so every test builds its own temporary tree and registry
	/// setting in the constructor and removes the tree in Dispose.
	/// </summary>
	public class CustomActionsTests : IDisposable
	{
		/// <summary>
		/// A random folder under the system temp directory keeps test runs from sharing files.
		/// </summary>
		private readonly string tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private readonly string teDir;
		private Session session;

		public CustomActionsTests()
		{
			// Paths passed to Write that start with this folder's name land inside teDir, which
			// stands in for the viewer's install directory.
			teDir = Path.Combine(tempDir, "TerraExplorer Pro");
			Directory.CreateDirectory(teDir);
			// The actions are expected to find teDir through this ProDir value, so it is written
			// before any test runs an action.
			SetMachineValue(@"Software\Skyline\TerraExplorer Globals", "ProDir", teDir);
		}

		public void Dispose()
		{
			// The session is null when a test never called Run.
			session?.Dispose();
			Directory.Delete(tempDir, true);
		}

		private static void SetMachineValue(string keyName, string valueName, string value)
		{
			// The value is written to the 32-bit view of HKLM, and CreateSubKey creates any
			// missing keys on the way.
			using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(keyName))
			{
				key.SetValue(valueName, value);
			}
		}

		/// <summary>
		/// Properties come as name/value pairs, e.g. ("APPDIR", path) sets session["APPDIR"] =
		/// path; an odd count makes properties[i + 1] go out of range. The session is kept in the
		/// field so the test can read the properties the action set and Dispose can close it.
		/// </summary>
		private ActionResult Run(Func<Session, ActionResult> action, params string[] properties)
		{
			// This repeats the host's own check, so a test cannot pass for a method that Host.exe
			// would refuse to call.
			Assert.True(action.Method.IsDefined(typeof(CustomActionAttribute), false), "the host calls only [CustomAction] methods");
			session = Microsoft.Deployment.WindowsInstaller.Installer.OpenPackage("", false);
			for (var i = 0; i < properties.Length; i += 2)
			{
				session[properties[i]] = properties[i + 1];
			}
			return action(session);
		}

		/// <summary>
		/// The default text is "new" while tests seed existing targets with "old", so reading a
		/// file back shows whether an action overwrote it or left it alone.
		/// </summary>
		private string Write(string path, string text = "new")
		{
			var fullName = Path.Combine(tempDir, path);
			Directory.CreateDirectory(Path.GetDirectoryName(fullName));
			File.WriteAllText(fullName, text);
			return fullName;
		}

		private string WriteScript(string path, string text)
		{
			var fullName = Write(path, "#!/bin/sh\n" + text + "\n");
			Process.Start("chmod", "+x \"" + fullName + "\"").WaitForExit();
			return fullName;
		}

		/// <summary>
		/// Traced from the rows: no installed version means install; an older installed version
		/// means install; a newer build of the same minor version (7.1.0200 against 7.1.0123) means
		/// skip; a newer minor version (7.2) means install and flag a downgrade; 6.5 sets the
		/// old-version flag but 6.6 does not; and an unparsable "7.x" fails.
		/// </summary>
		[Theory]
		[InlineData("0", "", "7.1.0123", ActionResult.Success, "1", "0", "0")]
		[InlineData("1", "7.0.0100", "7.1.0123", ActionResult.Success, "1", "0", "0")]
		[InlineData("1", "7.1.0200", "7.1.0123", ActionResult.Success, "0", "0", "0")]
		[InlineData("1", "7.2.0100", "7.1.0123", ActionResult.Success, "1", "1", "0")]
		[InlineData("1", "6.5.0100", "7.1.0123", ActionResult.Success, "1", "0", "1")]
		[InlineData("1", "6.6.0100", "7.1.0123", ActionResult.Success, "1", "0", "0")]
		[InlineData("1", "7.x", "7.1.0123", ActionResult.Failure, "1", "0", "0")]
		public void ParseTerraExplorerVersionSetsInstallFlags(string exists, string installed, string shipped, ActionResult expected, string mustInstall, string downgraded, string te65OrOlder)
		{
			var result = Run(CustomActions.ParseTerraExplorerVersion, "TE_INSTALLED_VERSION_EXISTS", exists, "TE_INSTALLED_VERSION", installed, "TE_NEW_VERSION", shipped);

			Assert.Equal(expected, result);
			Assert.Equal(new[] { mustInstall, downgraded, te65OrOlder }, new[] { session["MUST_INSTALL_TE"], session["TE_DOWNGRADED"], session["TE_65_OR_OLDER"] });
		}

		/// <summary>
		/// The existing backup holds "old", so finding "new" in it and no .lic file left shows that
		/// the licence was renamed over the older backup.
		/// </summary>
		[Fact]
		public void RenameSLTerraExplorerPlusLicFileReplacesAnOlderBackup()
		{
			Write(@"TerraExplorer Pro/SLTerraExplorerPlus.lic");
			Write(@"TerraExplorer Pro/SLTerraExplorerPlus.lic.backup", "old");

			Assert.Equal(ActionResult.Success, Run(CustomActions.RenameSLTerraExplorerPlusLicFile));
			Assert.False(File.Exists(Path.Combine(teDir, "SLTerraExplorerPlus.lic")));
			Assert.Equal("new", File.ReadAllText(Path.Combine(teDir, "SLTerraExplorerPlus.lic.backup")));
		}

		[Fact]
		public void CopyHandshakeLicFileToTerraExplorerDirectoryCopiesTheViewerLicence()
		{
			Write(@"app/SLTerraExplorerViewer.lic");

			// The licence is taken from the folder named by APPDIR and copied into teDir.
			Assert.Equal(ActionResult.Success, Run(CustomActions.CopyHandshakeLicFileToTerraExplorerDirectory, "APPDIR", Path.Combine(tempDir, "app")));
			Assert.Equal("new", File.ReadAllText(Path.Combine(teDir, "SLTerraExplorerViewer.lic")));
		}

		[Fact]
		public void RemoveTerraExplorerDesktopShortcutDeletesTheAllUsersShortcut()
		{
			var shortcut = Write(@"Public/Desktop/TerraExplorer Pro.lnk");
			var other = Write(@"Public/Desktop/Other.lnk");
			// The action is expected to find the all-users desktop through PUBLIC, so the variable
			// points it at the temporary tree, where only the named shortcut should go.
			Environment.SetEnvironmentVariable("PUBLIC", Path.Combine(tempDir, "Public"));

			Assert.Equal(ActionResult.Success, Run(CustomActions.RemoveTerraExplorerDesktopShortcut));
			Assert.False(File.Exists(shortcut));
			Assert.True(File.Exists(other));
		}

		[Fact]
		public void CopySymbolsToProgramDataDirectoryOverwritesTheLabels()
		{
			Write(@"symbols/a.sym");
			Write(@"ProgramData/Product/Labels/a.sym", "old");

			// The target folder is built from CommonAppDataFolder, then ProductName, then Labels,
			// and the source folder comes from TempDir_SymbolLibrary.
			Assert.Equal(ActionResult.Success, Run(CustomActions.CopySymbolsToProgramDataDirectory, "CommonAppDataFolder", Path.Combine(tempDir, "ProgramData"), "ProductName", "Product", "TempDir_SymbolLibrary", Path.Combine(tempDir, "symbols")));
			Assert.Equal("new", File.ReadAllText(Path.Combine(tempDir, "ProgramData/Product/Labels/a.sym")));
		}

		[Theory]
		[InlineData(true, ActionResult.Success)]
		[InlineData(false, ActionResult.Failure)]
		public void RegisterSlmpuDllFailsWhenRegsvr32Fails(bool dllExists, ActionResult expected)
		{
			// Without SLMPU.dll in teDir the registration is expected to fail, and the action must
			// report Failure.
			if (dllExists)
			{
				Write(@"TerraExplorer Pro/SLMPU.dll");
			}

			Assert.Equal(expected, Run(CustomActions.RegisterSlmpuDll));
		}

		[Theory]
		[InlineData("1", "new")]
		[InlineData("0", "old")]
		public void CopyTerraExplorerBinariesAfterDowngradeCopiesOnlyWhenDowngraded(string downgraded, string expected)
		{
			Write(@"binaries/TE.dll");
			Write(@"TerraExplorer Pro/TE.dll", "old");

			// With TE_DOWNGRADED "0" the seeded "old" file must survive, so the copy depends on
			// that flag alone.
			Assert.Equal(ActionResult.Success, Run(CustomActions.CopyTerraExplorerBinariesAfterDowngrade, "TE_DOWNGRADED", downgraded, "TempDir_TerraExplorerBinaries", Path.Combine(tempDir, "binaries")));
			Assert.Equal(expected, File.ReadAllText(Path.Combine(teDir, "TE.dll")));
		}

		[Fact]
		public void CopyTerraExplorerBinariesAfterTerraExplorerInstallOverwritesTheBinaries()
		{
			Write(@"binaries/TE.dll");
			Write(@"TerraExplorer Pro/TE.dll", "old");

			Assert.Equal(ActionResult.Success, Run(CustomActions.CopyTerraExplorerBinariesAfterTerraExplorerInstall, "TempDir_TerraExplorerBinaries", Path.Combine(tempDir, "binaries")));
			Assert.Equal("new", File.ReadAllText(Path.Combine(teDir, "TE.dll")));
		}

		[Fact]
		public void CopyTerraExplorerLanguageFoldersAfterTerraExplorerInstallMergesTheTree()
		{
			Write(@"lang/Lang/1033/strings.xml");
			Write(@"TerraExplorer Pro/Lang/1033/strings.xml", "old");
			Write(@"TerraExplorer Pro/Lang/1033/kept.xml", "old");

			// The kept.xml check shows that the copy merges into the existing Lang tree instead of
			// replacing it.
			Assert.Equal(ActionResult.Success, Run(CustomActions.CopyTerraExplorerLanguageFoldersAfterTerraExplorerInstall, "TempDir_TerraExplorerLang", Path.Combine(tempDir, "lang")));
			Assert.Equal("new", File.ReadAllText(Path.Combine(teDir, "Lang/1033/strings.xml")));
			Assert.True(File.Exists(Path.Combine(teDir, "Lang/1033/kept.xml")));
		}

		[Fact]
		public void VerifyDiskSpaceWarningIsInTheEmbeddedResources()
		{
			// The base name must match the embedded resource, or GetString throws
			// MissingManifestResourceException.
			var resources = new ResourceManager("DorveTo.Installer.Actions.L10N.Resources", typeof(CustomActions).Assembly);

			Assert.False(string.IsNullOrEmpty(resources.GetString("NotEnoughDiskSpaceWarningCaption")));
			// Both placeholders {0} and {1} must appear in the message text, or one of the two
			// arguments would be missing from the result.
			var message = string.Format(resources.GetString("NotEnoughDiskSpaceWarningMessage"), "<line break>", @"C:\");
			Assert.Contains("<line break>", message);
			Assert.Contains(@"C:\", message);
		}

		[Fact]
		public void UninstallLegacyDorveToSilentlyDoesNothingWithoutUninstallIni()
		{
			// Without uninstall.ini the action must neither run the old uninstaller, which the
			// absent marker file shows, nor delete it.
			var exe = WriteScript(@"TerraExplorer Pro/Tools/DorveTo/uninstall.exe", "echo ran > \"" + tempDir + "/ran\"");

			Assert.Equal(ActionResult.Success, Run(CustomActions.UninstallLegacyDorveToSilently));
			Assert.True(File.Exists(exe));
			Assert.False(File.Exists(Path.Combine(tempDir, "ran")));
		}

		[Fact]
		public void UninstallLegacyDorveToSilentlyRunsTheShippedUninstallerOver221()
		{
			SetMachineValue(@"Software\DorveTo\DorveTo Globals", "VSVersion", "2.2.1");
			Write(@"TerraExplorer Pro/Tools/DorveTo/uninstall.ini");
			var exe = WriteScript(@"TerraExplorer Pro/Tools/DorveTo/uninstall.exe", "echo old > \"" + tempDir + "/ran\"");
			// The shipped script prints its arguments and exits with 3, so the Success below shows
			// that its exit code is ignored, and the marker text shows that it ran last and was
			// given -silent.
			WriteScript(@"shipped/uninstall.exe", "echo \"shipped $@\" > \"" + tempDir + "/ran\"; exit 3");

			Assert.Equal(ActionResult.Success, Run(CustomActions.UninstallLegacyDorveToSilently, "TempDir_UninstallExe222", Path.Combine(tempDir, "shipped")));
			Assert.Equal("shipped -silent\n", File.ReadAllText(Path.Combine(tempDir, "ran")));
			Assert.False(File.Exists(exe));
		}

		[Fact]
		public void RemovePrerequisitesAppDataTempDirDeletesOnlyPrerequisites()
		{
			Write(@"AppData/Maker/Product/prerequisites/setup.exe");
			Write(@"AppData/Maker/Product/settings.xml");

			// Only the prerequisites folder under AppDataFolder, Manufacturer and ProductName may
			// be removed, while its sibling settings file stays.
			Assert.Equal(ActionResult.Success, Run(CustomActions.RemovePrerequisitesAppDataTempDir, "AppDataFolder", Path.Combine(tempDir, "AppData"), "Manufacturer", "Maker", "ProductName", "Product"));
			Assert.False(Directory.Exists(Path.Combine(tempDir, "AppData/Maker/Product/prerequisites")));
			Assert.True(File.Exists(Path.Combine(tempDir, "AppData/Maker/Product/settings.xml")));
		}

		[Fact]
		public void DeleteInstallersFromWindowsStartupRemovesOnlyMarkedGuidEntries()
		{
			// The three values share one real HKCU Run key: only the GUID-named value whose data
			// is the installer's temporary setup path is expected to go, while a GUID-named value
			// with other data and a non-GUID name with the same data must stay.
			var installerEntry = Guid.NewGuid().ToString();
			var otherGuidEntry = Guid.NewGuid().ToString();
			var otherEntry = "Other " + installerEntry;
			var entries = new[] { installerEntry, otherGuidEntry, otherEntry };
			var runKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
			var runKey = @"HKEY_CURRENT_USER\" + runKeyName;
			Registry.SetValue(runKey, installerEntry, @"C:\Temp\DorveTo AiTemp\setup.exe /restart");
			Registry.SetValue(runKey, otherGuidEntry, @"C:\Tools\tool.exe");
			Registry.SetValue(runKey, otherEntry, @"C:\Temp\DorveTo AiTemp\setup.exe");
			try
			{
				Assert.Equal(ActionResult.Success, Run(CustomActions.DeleteInstallersFromWindowsStartup));
				Assert.Equal(new[] { otherGuidEntry, otherEntry }, entries.Where(name => Registry.GetValue(runKey, name, null) != null));
			}
			finally
			{
				using (var run = Registry.CurrentUser.OpenSubKey(runKeyName, true))
				{
					foreach (var name in entries)
					{
						// Passing false lets cleanup skip values the action already removed, and
						// it runs even when an assertion throws.
						run.DeleteValue(name, false);
					}
				}
			}
		}

		[Fact]
		public void DeleteTerraExplorerColorPaletteXmlFilesKeepsBluesAndSlope1()
		{
			foreach (var name in new[] { "Blues.xml", "Slope1.xml", "Reds.xml" })
			{
				Write(@"TerraExplorer Pro/Lang/1033/Pseudo/" + name);
			}

			Assert.Equal(ActionResult.Success, Run(CustomActions.DeleteTerraExplorerColorPaletteXmlFiles));
			// The file names are sorted because GetFiles returns them in no fixed order.
			Assert.Equal(new[] { "Blues.xml", "Slope1.xml" }, Directory.GetFiles(Path.Combine(teDir, "Lang/1033/Pseudo")).Select(Path.GetFileName).OrderBy(name => name));
		}
	}
}
