/*
 * Picks between an MSI setup executable and an MSIX app-installer file, launches the chosen one,
 * and waits for it to exit. Run logs the bundled file names and the .NET Framework release found
 * in the registry. It then asks ChooseInstallerType for the kind of install, falling back to MSI
 * if that throws, and hands off to RunInstaller. The MSI path prefers a setup executable and MSI
 * placed beside the self-extracting executable, and it adds an installer id to the arguments. The
 * MSIX path stores parameters in the user profile, copies the app-installer file to a fresh temp
 * directory and may rewrite its URIs before launch. Both paths end in StartInstallerProcess, which
 * retries a start that fails.
 */
using Microsoft.Win32;
using QuareFen.Installer.Common;
using QuareFen.Logging;
using Sentry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Threading;
using System.ComponentModel;

namespace QuareFen.Installer.Bootstrapper
{
	internal class InstallerBootstrapper
	{
		#region Constants
		/// <summary>
		/// Every temp directory this class creates starts with this prefix, which is how
		/// CleanOldInstallerBootstrapperTempDirectories finds earlier ones to delete.
		/// </summary>
		private const string InstallerBootstrapperTempDirPrefix = "QuareFen.Installer.Bootstrapper-";
		#endregion

		/// <summary>
		/// RunInstaller looks for the bundled setup executable and app-installer file in this
		/// assembly's directory; the string fields below are read once from assembly-level
		/// attributes in the constructor.
		/// </summary>
		private readonly Assembly executingAssembly;
		private readonly string setupExecutableFileName;
		private readonly string msiInstallerFileName;
		private readonly string appInstallerFileName;
		private readonly string appxPackageFileName;
		/// <summary>
		/// Passed to InstallerParametersService, which derives the per-package parameters file name
		/// from it.
		/// </summary>
		private readonly string packageIdentityName;
		private readonly string packageVersion;

		public InstallerBootstrapper()
		{
			executingAssembly = Assembly.GetExecutingAssembly();
			setupExecutableFileName = AssemblyAttributes.ReadValue<SetupExecutableFileNameAttribute>();
			msiInstallerFileName = AssemblyAttributes.ReadValue<MsiInstallerFileNameAttribute>();
			appInstallerFileName = AssemblyAttributes.ReadValue<AppInstallerFileNameAttribute>();
			appxPackageFileName = AssemblyAttributes.ReadValue<AppxPackageFileNameAttribute>();
			packageIdentityName = AssemblyAttributes.ReadValue<PackageIdentityNameAttribute>();
			packageVersion = AssemblyAttributes.ReadValue<PackageVersionAttribute>();
		}

		/// <summary>
		/// Looks up attribute T on the executing assembly and returns its Value; it throws
		/// InvalidOperationException when the attribute is absent or its value is null, empty or
		/// whitespace, so a returned value is never blank.
		/// </summary>
		private string ReadValue<T>() where T : ValueAttribute
		{
			var attribute = executingAssembly.GetCustomAttribute<T>();

			if (attribute == null)
			{
				throw new InvalidOperationException($"Required attribute {typeof(T).Name} not found");
			}

			if (string.IsNullOrWhiteSpace(attribute.Value))
			{
				throw new InvalidOperationException($"Required attribute {typeof(T).Name} FileName is not set.");
			}

			return attribute.Value;
		}

		/// <summary>
		/// Exceptions from ChooseInstallerType are logged, sent to Sentry and replaced by MSI, but
		/// exceptions from RunInstaller, such as a missing setup or app-installer file, reach the
		/// caller.
		/// </summary>
		public void Run(Configuration configuration)
		{
			Log.WriteRelease(nameof(InstallerBootstrapper), "InstallerBootstrapper started.");
			Log.WriteRelease(nameof(InstallerBootstrapper), Environment.OSVersion.ToString());
			Log.WriteRelease(nameof(InstallerBootstrapper), $"SetupExecutableFileName: '{setupExecutableFileName}'.");
			Log.WriteRelease(nameof(InstallerBootstrapper), $"MsiInstallerFileName: '{msiInstallerFileName}'.");
			Log.WriteRelease(nameof(InstallerBootstrapper), $"AppInstallerFileName: '{appInstallerFileName}'.");
			Log.WriteRelease(nameof(InstallerBootstrapper), $"AppxPackageFileName: '{appxPackageFileName}'.");

			// Registry detection is only logged; its result does not affect the installer choice.
			if (TryFindInstalledNetFrameworkVersion(out int version))
			{
				Log.WriteRelease(nameof(InstallerBootstrapper), $".NET Framework Registry Release Key Value: {version}");
				Log.WriteRelease(nameof(InstallerBootstrapper), $".NET Framework {ConvertReleaseKeyToVersion(version)} is installed");
			}
			else
			{
				Log.WriteRelease(nameof(InstallerBootstrapper), "Unable to read .NET Framework Release key from Registry");
			}

			// Initialised to MSI so the catch below has a value to log and use if choosing fails.
			InstallerType installerType = InstallerType.MSI;

			try
			{
				installerType = ChooseInstallerType(configuration);
			}
			catch (Exception e)
			{
				Log.WriteError(nameof(InstallerBootstrapper), e.RecursiveMessageDump());
				Log.WriteError(nameof(InstallerBootstrapper), $"An error has occured while selected installer type. Default value will be used: '{installerType}'.");
				SentrySdk.CaptureException(e);
			}

			RunInstaller(installerType, configuration);
		}

		/// <summary>
		/// Tests thresholds from highest to lowest, so the first one the key reaches wins: 461900
		/// fails 528040, passes 461808 and yields "4.7.2", and any value below 378389 yields the
		/// no-version message.
		/// </summary>
		private string ConvertReleaseKeyToVersion(int releaseKey)
		{
			// Determine .NET Framework version according to https://docs.microsoft.com/en-us/dotnet/framework/migration-guide/how-to-determine-which-versions-are-installed
			if (releaseKey >= 528040)
				return "4.8 or later";
			if (releaseKey >= 461808)
				return "4.7.2";
			if (releaseKey >= 461308)
				return "4.7.1";
			if (releaseKey >= 460798)
				return "4.7";
			if (releaseKey >= 394802)
				return "4.6.2";
			if (releaseKey >= 394254)
				return "4.6.1";
			if (releaseKey >= 393295)
				return "4.6";
			if (releaseKey >= 379893)
				return "4.5.2";
			if (releaseKey >= 378675)
				return "4.5.1";
			if (releaseKey >= 378389)
				return "4.5";

			// No .NET Framework version greater or equal 4.5.
			return "No 4.5 or later version detected";
		}
		/// <summary>
		/// Reads the Release value under the v4 Full key of HKEY_LOCAL_MACHINE. It returns false
		/// with version 0 when the key or value is missing, or when opening the key or the cast to
		/// int throws; a thrown error is also logged.
		/// </summary>
		private bool TryFindInstalledNetFrameworkVersion(out int version)
		{
			version = 0;
			try
			{
				using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
				{
					if (ndpKey != null && ndpKey.GetValue("Release") != null)
					{
						version = (int)ndpKey.GetValue("Release");
						return true;
					}
				}
			}
			catch (Exception e)
			{
				Log.WriteError(nameof(InstallerBootstrapper), e.RecursiveMessageDump());
			}

			return false;
		}

		/// <summary>
		/// The assembly directory holds the files bundled with the bootstrapper, while the
		/// directory of the self-extracting executable is searched for locally supplied setup, MSI
		/// or appx files.
		/// </summary>
		private void RunInstaller(InstallerType installerType, Configuration configuration)
		{
			var executingAssemblyDirectory = Path.GetDirectoryName(executingAssembly.Location);
			var sfxExecutableDirectory = Path.GetDirectoryName(configuration.SfxExecutablePath);

			Log.WriteRelease(nameof(InstallerBootstrapper), $"Executing assembly directory: '{executingAssemblyDirectory}'.");
			Log.WriteRelease(nameof(InstallerBootstrapper), $"SFX executable directory: '{sfxExecutableDirectory}'.");

			if (installerType == InstallerType.MSI)
			{
				StartMSIInstallation(configuration, executingAssemblyDirectory, sfxExecutableDirectory);
				return;
			}
			StartMSIXInstallation(configuration, executingAssemblyDirectory, sfxExecutableDirectory);
		}

		/// <summary>
		/// Throws InvalidOperationException if the bundled setup executable is missing, even when a
		/// copy exists beside the self-extracting executable.
		/// </summary>
		private void StartMSIInstallation(Configuration configuration, string executingAssemblyDirectory, string sfxExecutableDirectory)
		{
			var setupExecutablePath = Path.Combine(executingAssemblyDirectory, setupExecutableFileName);
			Log.WriteRelease(nameof(InstallerBootstrapper), $"Setup executable path: '{setupExecutablePath}'.");

			if (!File.Exists(setupExecutablePath))
			{
				var errorMessage = $"MSI setup executable file doesn't exists '{setupExecutablePath}'";
				Log.WriteError(nameof(InstallerBootstrapper), errorMessage);
				throw new InvalidOperationException(errorMessage);
			}

			var setupExecutablePathSfxDirectory = Path.Combine(sfxExecutableDirectory, setupExecutableFileName);
			var msiInstallerPath = Path.Combine(sfxExecutableDirectory, msiInstallerFileName);

			var setupExecutablePathSfxDirectoryExists = File.Exists(setupExecutablePathSfxDirectory);
			var msiInstallerPathExists = File.Exists(msiInstallerPath);

			if (setupExecutablePathSfxDirectoryExists)
			{
				Log.WriteRelease(nameof(InstallerBootstrapper), $"Local Setup executable found at: '{setupExecutablePathSfxDirectory}'.");
			}
			else
			{
				Log.WriteRelease(nameof(InstallerBootstrapper), $"Local Setup executable NOT found at: '{setupExecutablePathSfxDirectory}'.");
			}

			if (msiInstallerPathExists)
			{
				Log.WriteRelease(nameof(InstallerBootstrapper), $"Local MSI installer found at: '{msiInstallerPath}'.");
			}
			else
			{
				Log.WriteRelease(nameof(InstallerBootstrapper), $"Local MSI installer NOT found at: '{msiInstallerPath}'.");
			}

			// The copy beside the self-extracting executable is used only when both it and the MSI
			// are there; with just one of them, the bundled setup executable is launched.
			if (setupExecutablePathSfxDirectoryExists && msiInstallerPathExists)
			{
				setupExecutablePath = setupExecutablePathSfxDirectory;
			}

			// Arguments start as the configured MSI parameters; a found installer id is appended
			// as "/iid" followed by the id, and any failure during the lookup leaves the arguments
			// unchanged.
			IEnumerable<string> args = configuration.MsiCommandLineParameters;

			try
			{
				var installerParametersService = new InstallerParametersService(packageIdentityName);
				if (installerParametersService.TryReadInstallerId(configuration.SfxExecutablePath, out var installerId))
				{
					args = configuration.MsiCommandLineParameters.Concat(new List<string> { "/iid", installerId });
				}
				else
				{
					Log.WriteRelease(nameof(InstallerBootstrapper), $"InstallerId not found");
				}
			}
			catch (Exception error)
			{
				var errorMessage = $"An error occurred while decorating the setup executable with an IID: {error.Message}";
				Log.WriteError(nameof(InstallerBootstrapper), errorMessage);
				SentrySdk.CaptureException(error);
			}

			var startInfo = new ProcessStartInfo
			{
				FileName = setupExecutablePath,
				UseShellExecute = true,
				Arguments = args.ToCommandLine()
			};

			StartInstallerProcess(startInfo);
		}
		/// <summary>
		/// Throws InvalidOperationException if the bundled app-installer file is missing; each
		/// later failure is logged and the launch continues with a fallback.
		/// </summary>
		private void StartMSIXInstallation(Configuration configuration, string executingAssemblyDirectory, string sfxExecutableDirectory)
		{
			var appInstallerFilePath = Path.Combine(executingAssemblyDirectory, appInstallerFileName);
			var installerParametersService = new InstallerParametersService(packageIdentityName);

			Log.WriteRelease(nameof(InstallerBootstrapper), $"Appinstaller file path: '{appInstallerFilePath}'.");

			if (!File.Exists(appInstallerFilePath))
			{
				var errorMessage = $"Appinstaller file doesn't exists '{appInstallerFilePath}'";
				Log.WriteError(nameof(InstallerBootstrapper), errorMessage);
				throw new InvalidOperationException(errorMessage);
			}

			// InstallerId is always written, as an empty string when no id is found, so a value
			// stored by an earlier run is overwritten; InstallDateUtc is the current UTC time in
			// ticks.
			var parameters = new Dictionary<string, string>()
			{
				{ "InstallerId", string.Empty },
				{ "InstallDateUtc", DateTime.UtcNow.Ticks.ToString() },
			};

			if (installerParametersService.TryReadInstallerId(configuration.SfxExecutablePath, out var installerId))
			{
				parameters["InstallerId"] = installerId;
			}

			// The service catches its own storage errors, so this call does not stop the install.
			installerParametersService.StoreParametersToInstallerParametersXmlFile(parameters);

			var appxPackageFilePath = Path.Combine(sfxExecutableDirectory, appxPackageFileName);
			var appxPackageFilePathExists = File.Exists(appxPackageFilePath);

			// Old directories are removed before a new one is made, so the one created here stays
			// in place for the launched installer until the cleanup of a later run removes it.
			string installerBootstrapperTempDir;
			try
			{
				CleanOldInstallerBootstrapperTempDirectories();
				installerBootstrapperTempDir = CreateInstallerBootstrapperTempDirectory();
			}
			catch (Exception exception)
			{
				string errorMessage = $"Failed to create a temporary directory for the app installer. Exception details: {exception.Message}";
				Log.WriteError(nameof(InstallerBootstrapper), errorMessage);
				SentrySdk.CaptureException(exception);

				// Falls back to the bundled file's own directory, so the copy below targets the
				// location of its source.
				installerBootstrapperTempDir = Path.GetDirectoryName(appInstallerFilePath);
			}

			// Starts as the bare file name so the error message below has something to show if
			// Path.Combine throws.
			var tempAppInstallerFilePath = appInstallerFileName;
			try
			{
				tempAppInstallerFilePath = Path.Combine(installerBootstrapperTempDir, Path.GetFileName(appInstallerFileName));
				Log.WriteRelease(nameof(InstallerBootstrapper), $"Copy appinstaller file {appInstallerFilePath} to Temp dir: '{tempAppInstallerFilePath}'.");
				File.Copy(appInstallerFilePath, tempAppInstallerFilePath);
				// From here on appInstallerFilePath names the temp copy, so later edits leave the
				// bundled file untouched.
				appInstallerFilePath = tempAppInstallerFilePath;
			}
			catch (Exception exception)
			{
				string errorMessage = $"This can prevent successfull installation!!!!! Failed to copy the app installer file from '{appInstallerFilePath}' to '{tempAppInstallerFilePath}'. Exception details: {exception.Message}";
				Log.WriteError(nameof(InstallerBootstrapper), errorMessage);
				SentrySdk.CaptureException(exception);
				// Without a copy, the bundled file is edited and launched in place.
				tempAppInstallerFilePath = appInstallerFilePath;
			}

			// With a local appx package, both the AppInstaller URI and the MainPackage URI are
			// pointed at local files; with updates disabled, only the AppInstaller URI is changed;
			// otherwise the file is launched unmodified.
			if (appxPackageFilePathExists)
			{
				Log.WriteRelease(nameof(InstallerBootstrapper), $"Local Appx Package file found at path: '{appxPackageFilePath}'.");

				UpdateAppInstallerFile(appInstallerFilePath, appxPackageFilePath);
				appInstallerFilePath = tempAppInstallerFilePath;
				Log.WriteRelease(nameof(InstallerBootstrapper), $"Modified App installer file created at: '{tempAppInstallerFilePath}'.");
			}
			else if (configuration.AppxDisableUpdates)
			{
				Log.WriteRelease(nameof(InstallerBootstrapper), "Appx Updates are disabled. Changing AppInstaller URI to point to local file");
				UpdateAppInstallerFile(appInstallerFilePath, null);
				appInstallerFilePath = tempAppInstallerFilePath;
				Log.WriteRelease(nameof(InstallerBootstrapper), $"Modified App installer file created at: '{tempAppInstallerFilePath}'.");
			}

			Log.WriteXmlFileContent(appInstallerFilePath);

			// No arguments are passed; with shell execute, Windows opens the file with the handler
			// registered for its extension.
			var startInfo = new ProcessStartInfo
			{
				FileName = appInstallerFilePath,
				UseShellExecute = true,
			};

			StartInstallerProcess(startInfo);
		}

		/// <summary>
		/// Deletes every directory in the temp folder whose name starts with the prefix, including
		/// ones another running bootstrapper may still use. A directory that cannot be deleted is
		/// logged and skipped, while a failure to list the temp folder propagates to the caller.
		/// </summary>
		public static void CleanOldInstallerBootstrapperTempDirectories()
		{
			var systemTempDir = Path.GetTempPath();
			var myTemporaryDirectories = Directory.GetDirectories(
					systemTempDir,
					$"{InstallerBootstrapperTempDirPrefix}*");

			foreach (var directory in myTemporaryDirectories)
			{
				// Attempt to delete each directory.
				// If a directory cannot be deleted because it is in use by another process, an exception will be thrown and caught.
				try
				{
					Directory.Delete(directory, recursive: true);
				}
				catch (Exception ex)
				{
					Log.WriteRelease(nameof(InstallerBootstrapper), $"Failed to delete temporary directory '{directory}': {ex.Message}");
				}
			}
		}

		/// <summary>
		/// Returns the full path of a new directory in the temp folder named by the prefix followed
		/// by a new GUID, so repeated runs never collide on the name.
		/// </summary>
		public static string CreateInstallerBootstrapperTempDirectory()
		{
			var systemTempDir = Path.GetTempPath();
			var directoryName = InstallerBootstrapperTempDirPrefix + Guid.NewGuid().ToString();
			var directoryPath = Path.Combine(systemTempDir, directoryName);
			Directory.CreateDirectory(directoryPath);
			return directoryPath;
		}

		/// <summary>
		/// Makes up to 10 start attempts, one second apart. Only Win32Exception is retried, so any
		/// other exception from Process.Start propagates. If all attempts fail, process stays null
		/// after about ten seconds of retries, and the method returns after the fixed one-second
		/// pause without waiting.
		/// </summary>
		private void StartInstallerProcess(ProcessStartInfo startInfo)
		{
			Process process = null;
			int maxRetries = 10; // maximum number of retries
			int retryDelay = 1000; // delay between retries, in milliseconds

			for (int i = 0; i < maxRetries; i++)
			{
				try
				{
					Log.WriteRelease(nameof(InstallerBootstrapper), $"Attempt {i + 1}: Starting installation process for '{startInfo.FileName}' with arguments: {startInfo.Arguments}");
					process = Process.Start(startInfo);
				}
				catch (Win32Exception ex)
				{
					Log.WriteRelease(nameof(InstallerBootstrapper), $"Attempt {i + 1} failed with error: {ex.Message}. Retrying after {retryDelay} milliseconds.");
					Thread.Sleep(retryDelay);
					continue;
				}
				break;
			}

			// Wait for 1 second
			Thread.Sleep(1000);
			Log.WriteRelease(nameof(InstallerBootstrapper), "Waiting for 1 second after initiating the installer process.");
			
				// Process.Start returns null when no new process is started, and then there is
				// nothing to wait for; otherwise WaitForExit blocks until the installer exits.
				if (process != null)
				{
					// Wait for the process to exit
					process.WaitForExit();
					Log.WriteRelease(nameof(InstallerBootstrapper), $"Installation process for '{startInfo.FileName}' has completed. Exit code: {process.ExitCode}");
					process.Dispose();
				}
		}

		/// <summary>
		/// Returns true only when the first MainPackage element, matched by local name regardless
		/// of namespace, has Name and Version attributes equal to the arguments ignoring case. A
		/// missing element or attribute gives false; a load or parse error is logged, sent to
		/// Sentry and also gives false.
		/// </summary>
		private bool IsLocalAppInstallerCompatible(string appInstallerFilePath, string mainPackageName, string appInstallerVersion)
		{
			try
			{
				XDocument doc = XDocument.Load(appInstallerFilePath);
				XElement mainPackageElement = doc.XPathSelectElement("//*[local-name()='MainPackage']");
				if (mainPackageElement != null)
				{
					XAttribute nameAttribute = mainPackageElement.Attribute("Name");
					XAttribute versionAttribute = mainPackageElement.Attribute("Version");

					if (nameAttribute != null && versionAttribute != null && nameAttribute.Value.Equals(mainPackageName, StringComparison.OrdinalIgnoreCase)
						&& versionAttribute.Value.Equals(appInstallerVersion, StringComparison.OrdinalIgnoreCase))
					{
						return true; // Found the specified package name and version
					}
				}
			}
			catch (Exception exception)
			{
				string errorMessage = $"Error validating the local app installer file '{appInstallerFilePath}'. Could not determine if package '{packageIdentityName}' with version '{appInstallerVersion}' is eligible for install. Exception: {exception.Message}";
				Log.WriteError(nameof(InstallerBootstrapper), errorMessage);
				SentrySdk.CaptureException(exception);
			}

			return false; // Package name and version not found
		}

		private void UpdateAppInstallerFile(string appInstallerFilePath, string newAppxPackageFilePath)
		{
			var doc = XDocument.Load(appInstallerFilePath);

			var appInstallerElement = doc.Descendants().Where(x => x.Name.LocalName == "AppInstaller").FirstOrDefault();
			if (appInstallerElement != null)
			{
				var uriAttribute = appInstallerElement.Attributes().Where(a => a.Name.LocalName == "Uri").FirstOrDefault();
				if (uriAttribute != null)
				{
					var uri = new Uri(appInstallerFilePath, UriKind.Absolute);
					uriAttribute.Value = uri.AbsoluteUri;
					Log.WriteRelease(nameof(UpdateAppInstallerFile), $"AppInstaller Uri has been updated to '{uriAttribute.Value}'.");
				}
				else
				{
					Log.WriteRelease(nameof(UpdateAppInstallerFile), $"Uri attribute not found in AppInstaller element. {appInstallerFilePath}");
				}
			}

			if (!string.IsNullOrEmpty(newAppxPackageFilePath))
			{
				var mainPackageElement = doc.Descendants().Where(x => x.Name.LocalName == "MainPackage").FirstOrDefault();
				if (mainPackageElement != null)
				{
					var uriAttribute = mainPackageElement.Attributes().Where(a => a.Name.LocalName == "Uri").FirstOrDefault();
					if (uriAttribute != null)
					{
						var uri = new Uri(newAppxPackageFilePath, UriKind.Absolute);
						uriAttribute.Value = uri.AbsoluteUri;
						Log.WriteRelease(nameof(UpdateAppInstallerFile), $"MainPackage Uri has been updated to '{uriAttribute.Value}'.");
					}
					else
					{
						Log.WriteRelease(nameof(UpdateAppInstallerFile), $"Uri attribute not found in MainPackage element. {appInstallerFilePath}");
					}
				}
				else
				{
					Log.WriteRelease(nameof(UpdateAppInstallerFile), $"MainPackage element not found in the AppInstaller file {appInstallerFilePath}.");
				}
			}

			// Save the changes back into the file
			doc.Save(appInstallerFilePath);
		}

		/// <summary>
		/// Lists installed products for the log, then returns the configured installer type only
		/// when ForceInstallerType is true; otherwise every branch ends with MSI, and the
		/// existing-installation and Windows-build checks only decide which messages are logged.
		/// </summary>
		private InstallerType ChooseInstallerType(Configuration configuration)
		{
			var productService = new ProductService();
			var products = productService.FindInstalledProducts();

			if (!products.Any())
			{
				Log.WriteRelease(nameof(InstallerBootstrapper), $"No Installed products found.");
			}

			foreach (var product in products)
			{
				Log.WriteRelease(nameof(InstallerBootstrapper), $"Installed product found: {product}.");
			}

			var chosenInstallerType = configuration.InstallerType;
			if (configuration.ForceInstallerType == false)
			{

				Log.WriteRelease(nameof(InstallerBootstrapper), "Installer type was NOT forced by the configuration. Will be determined by the code logic");

				if (productService.IsProductInstalled(setupExecutableFileName))
				{
					Log.WriteRelease(nameof(InstallerBootstrapper), $"Found existing MSI installation. Selecting MSI installer for the upgrade process due to previous installation method");
					chosenInstallerType = InstallerType.MSI;
				}
				else if (Environment.OSVersion.Version.Build > 19045)
				{
					Log.WriteRelease(nameof(InstallerBootstrapper), "Windows build is eligible for MSIX installer.");
				}
				chosenInstallerType = InstallerType.MSI;
				Log.WriteRelease(nameof(InstallerBootstrapper), $"Appx installer is disabled temporary. Installer type: {chosenInstallerType} will be used");
			}
			else
			{
				Log.WriteRelease(nameof(InstallerBootstrapper), $"Installer type '{chosenInstallerType}' was forced by the configuration");
			}

			return chosenInstallerType;
		}

		/// <summary>
		/// Compares a uniform draw in [0, 1) against the probability: 0 or below never passes, 1 or
		/// above always passes, and 0.25 passes about a quarter of the time; the Random instance is
		/// static and shared by all calls.
		/// </summary>
		private class ProbabilityDecider
		{
			private static readonly Random random = new Random();

			public static bool DecideWithProbability(double probability)
			{
				return random.NextDouble() < probability;
			}
		}
	}
}
