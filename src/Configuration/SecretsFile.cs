/*
 * Reads and edits appSettings-style XML documents that hold secret key/value entries. Loading
 * returns either the parsed file or a new skeleton with a declaration, a configuration root and an
 * empty appSettings, and writes nothing to disk. Upsert and remove both reach the entries through
 * GetOrCreateAppSettings, which adds a missing root or appSettings element, so they also work on
 * documents without that structure. Keys are compared ordinally and case-sensitively, and every
 * change stays in memory until the caller saves the document.
 */
using System;
using System.Xml;

namespace BrataDex.Configuration
{
    /// <summary>
    /// The secrets files use the appSettings layout of the main settings file, so one reader serves
    /// all three: &lt;configuration&gt;&lt;appSettings&gt;&lt;add key="" value=""/&gt;.
    /// </summary>
    internal static class SecretsFile
    {
        /// <summary>
        /// Loads the file, or returns a new empty document without creating the file; the caller
        /// creates the folder and saves.
        /// </summary>
        public static XmlDocument LoadOrCreateSecretsDocument(string path)
        {
            XmlDocument document = new XmlDocument();
            // With the resolver set to null, Load does not fetch external resources such as a
            // referenced DTD.
            document.XmlResolver = null;
            if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
            {
                // Malformed XML throws here instead of falling back to the empty skeleton.
                document.Load(path);
                return document;
            }

            document.AppendChild(document.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement root = document.CreateElement("configuration");
            document.AppendChild(root);
            root.AppendChild(document.CreateElement("appSettings"));
            return document;
        }

        public static void UpsertSecretSetting(XmlDocument document, string key, string value)
        {
            XmlElement appSettings = GetOrCreateAppSettings(document);
            // Only the first entry whose key matches is updated, and later entries with the same
            // key stay as they are; a null value is stored as an empty string.
            foreach (XmlElement entry in appSettings.SelectNodes("add"))
            {
                if (string.Equals(entry.GetAttribute("key"), key, StringComparison.Ordinal))
                {
                    entry.SetAttribute("value", value ?? string.Empty);
                    return;
                }
            }

            XmlElement added = document.CreateElement("add");
            added.SetAttribute("key", key);
            added.SetAttribute("value", value ?? string.Empty);
            appSettings.AppendChild(added);
        }

        public static void RemoveSecretSetting(XmlDocument document, string key)
        {
            // Even when no key matches, this call can add a root or appSettings element to the
            // document.
            XmlElement appSettings = GetOrCreateAppSettings(document);
            // Collected first: removing while walking a live node list would skip entries.
            System.Collections.Generic.List<XmlNode> matches = new System.Collections.Generic.List<XmlNode>();
            foreach (XmlElement entry in appSettings.SelectNodes("add"))
            {
                if (string.Equals(entry.GetAttribute("key"), key, StringComparison.Ordinal))
                {
                    matches.Add(entry);
                }
            }

            for (int i = 0; i < matches.Count; i++)
            {
                appSettings.RemoveChild(matches[i]);
            }
        }

        private static XmlElement GetOrCreateAppSettings(XmlDocument document)
        {
            XmlElement root = document.DocumentElement;
            if (root == null)
            {
                root = document.CreateElement("configuration");
                document.AppendChild(root);
            }

            // Only an appSettings that is a direct child of the root counts, and the existing root
            // is used whatever its element name is.
            XmlElement appSettings = root.SelectSingleNode("appSettings") as XmlElement;
            if (appSettings == null)
            {
                appSettings = document.CreateElement("appSettings");
                root.AppendChild(appSettings);
            }

            return appSettings;
        }
    }
}
