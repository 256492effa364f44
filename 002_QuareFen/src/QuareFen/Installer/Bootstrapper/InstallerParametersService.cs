/*
 * Finds an installer id for the running self-extracting executable and saves installer parameters
 * as XML in the user profile. TryReadInstallerId first checks the executable's embedded payload,
 * then parses key-value pairs from the executable's file name.
 * StoreParametersToInstallerParametersXmlFile creates or updates a per-package file under the
 * .quarefen folder. Both methods log their own errors and report them to Sentry instead of
 * throwing, so callers go on with defaults.
 */
using QuareFen.Installer.Common;
using QuareFen.Logging;
using Sentry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace QuareFen.Installer.Bootstrapper
{
    internal class InstallerParametersService
    {
        private readonly string installationParametersFileName;
        /// <summary>
        /// Both paths are fixed in the constructor; the directory is created on the first store if
        /// it does not exist yet.
        /// </summary>
        private string quarefenDirectoryPath;
        private string installerParametersFilePath;

        private const string InstallerIdParameter = "iid";
        private const string QuareFenUserDirectory = ".quarefen";

        public InstallerParametersService(string packageIdentity)
        {
            // One file per package identity, named from the sanitized identity with
            // "-InstallerParameters.xml" appended, inside the ".quarefen" folder of the user
            // profile.
            installationParametersFileName = FileNameSanitizer.SanitizeFileName(packageIdentity) + "-InstallerParameters.xml";

            quarefenDirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), QuareFenUserDirectory);
            installerParametersFilePath = Path.Combine(quarefenDirectoryPath, installationParametersFileName);
        }

        /// <summary>
        /// Matches existing Parameter elements by their name attribute, updating the first match
        /// and appending new ones, so parameters not in the dictionary stay in the file. If an
        /// existing file lacks the InstallerParameters root or a Parameter lacks a name, the
        /// exception is caught and nothing is saved.
        /// </summary>
        public void StoreParametersToInstallerParametersXmlFile(IDictionary<string, string> parameters)
        {
            try
            {
                if (!Directory.Exists(quarefenDirectoryPath))
                {
                    Directory.CreateDirectory(quarefenDirectoryPath);
                }

                XDocument xmlDocument;
                XElement root;

                if (File.Exists(installerParametersFilePath))
                {
                    // If the file exists, load it and update the parameters
                    xmlDocument = XDocument.Load(installerParametersFilePath);
                    root = xmlDocument.Element("InstallerParameters");

                    foreach (var param in parameters)
                    {
                        Log.WriteRelease(nameof(StoreParametersToInstallerParametersXmlFile), "Parameter: " + param.Key + "=" + param.Value + ".");

                        XElement parameterElement = root.Elements("Parameter").FirstOrDefault(p => p.Attribute("name").Value == param.Key);

                        if (parameterElement != null)
                        {
                            // Update the existing parameter
                            parameterElement.SetAttributeValue("value", param.Value);
                        }
                        else
                        {
                            // Add a new parameter
                            root.Add(new XElement("Parameter", new XAttribute("name", param.Key), new XAttribute("value", param.Value)));
                        }
                    }
                }
                else
                {
                    // If the file doesn't exist, create a new document
                    root = new XElement("InstallerParameters",
                        parameters.Select(param =>
                            new XElement("Parameter",
                                new XAttribute("name", param.Key),
                                new XAttribute("value", param.Value))));
                    xmlDocument = new XDocument(root);
                }

                // Save the updated document to the file
                xmlDocument.Save(installerParametersFilePath);

                Log.WriteXmlFileContent(installerParametersFilePath);
            }
            catch (Exception exception)
            {
                var errorMessage = $"An error has occurred while trying store installer parameters to file {installerParametersFilePath}: {exception.Message}";
                Log.WriteError(nameof(InstallerParametersService), errorMessage);
                SentrySdk.CaptureException(exception);
            }
        }

        /// <summary>
        /// Returns true with the first id found, trying the executable's payload before its file
        /// name. A failure in either source is logged and reported before the next source is tried;
        /// when neither yields an id, the result is false and installerId may be null.
        /// </summary>
        public bool TryReadInstallerId(string sfxExecutablePath, out string installerId)
        {
            installerId = null;
            try
            {
                var exePayloadReader = new ExePayloadReader(sfxExecutablePath);

                if (exePayloadReader.TryReadInstallerId(out installerId))
                {
                    Log.WriteRelease(nameof(InstallerParametersService), $"'InstallerId' parameter found in executable payload: {installerId}.");
                    return true;
                }
                else
                {
                    Log.WriteRelease(nameof(InstallerParametersService), $"The 'InstallerId' parameter is not found in executable payload: {sfxExecutablePath}.");
                }
            }
            catch (Exception exception)
            {
                var errorMessage = $"An error has occurred while trying read IntallerId parameters from executable payload: {exception.Message}";
                Log.WriteError(nameof(InstallerParametersService), errorMessage);
                SentrySdk.CaptureException(exception);
            }
            try
            {
                string fileName = Path.GetFileNameWithoutExtension(sfxExecutablePath);
                var parser = new InstallerNameParser();

                var fileNameParameters = parser.Parse(fileName);

                // The parser lowercases keys, so "IID" in the file name also matches.
                if (fileNameParameters.TryGetValue(InstallerIdParameter, out installerId))
                {
                    Log.WriteRelease(nameof(InstallerParametersService), $"'InstallerId' parameter found in executable filename: {installerId}.");
                    return true;
                }
                else
                {
                    Log.WriteRelease(nameof(InstallerParametersService), $"The 'InstallerId' parameter is not found in the filename: {sfxExecutablePath}.");
                }
            }
            catch (Exception exception)
            {
                var errorMessage = $"An error has occurred while trying read IntallerId parameters from executable filename: {exception.Message}";
                Log.WriteError(nameof(InstallerParametersService), errorMessage);
                SentrySdk.CaptureException(exception);
            }

            return false;
        }

        private class InstallerNameParser
        {
            /// <summary>
            /// Splits on underscores, drops the first token and any "x64" token, then pairs the
            /// rest as key, value, key, value: "Setup_x64_IID_abc (2)" gives {"iid": "abc"}. Zip
            /// drops a trailing key without a value, and a repeated key makes ToDictionary throw.
            /// </summary>
            public Dictionary<string, string> Parse(string name)
            {
                var values = name.Split(new string[] { "_" }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Where(t => t != "x64").ToArray();
                var keys = values.Where((item, index) => index % 2 == 0).Select(key => key.ToLower(CultureInfo.InvariantCulture)).ToArray();
                var valuesWithoutKeys = values.Where((item, index) => index % 2 != 0).Select(value => RemoveNumberOfCopySuffixIfAny(value).Trim()).ToArray();

                return keys.Zip(valuesWithoutKeys, (key, value) => new KeyValuePair<string, string>(key, value)).ToDictionary(x => x.Key, x => x.Value);
            }

            private string RemoveNumberOfCopySuffixIfAny(string value)
            {
                // Unanchored and greedy, so only the text before the last parenthesised number
                // survives: "abc (2)" becomes "abc " before the caller trims it, and "a(1)b(2)"
                // becomes "a(1)b".
                var regex = new Regex(@"(.*)\(\d+\)");
                if (regex.IsMatch(value))
                {
                    value = regex.Match(value).Groups[1].ToString();
                }

                return value;
            }
        }
    }
}
