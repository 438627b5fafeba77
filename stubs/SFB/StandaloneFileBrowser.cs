// Stand-in for the StandaloneFileBrowser plug-in's SFB.StandaloneFileBrowser: a text-mode file dialog.
// Each panel prints its title on standard output and reads one line from standard input: an empty
// line or the end of input cancels; several paths are separated by ';'.
using System;
using System.Collections.Generic;
using System.IO;

namespace SFB
{
    public static partial class StandaloneFileBrowser
    {
        // extension: one extension without the dot ("txt"), or "" for any file.
        public static string[] OpenFilePanel(string title, string directory, string extension, bool multiselect)
        {
            ExtensionFilter[] filters = string.IsNullOrEmpty(extension)
                ? null
                : new[] { new ExtensionFilter("", extension) };
            return OpenFilePanel(title, directory, filters, multiselect);
        }

        // Returns the chosen paths (only the first without multiselect), or an empty array on cancel.
        public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
        {
            string line = Ask("Open File", title, DescribeFilters(extensions));

            if (string.IsNullOrWhiteSpace(line))
            {
                return new string[0];
            }

            List<string> paths = new List<string>();

            foreach (string part in line.Split(';'))
            {
                if (!string.IsNullOrWhiteSpace(part))
                {
                    paths.Add(ToFullPath(part.Trim(), directory));
                }
            }

            if (!multiselect && paths.Count > 1)
            {
                paths.RemoveRange(1, paths.Count - 1);
            }

            return paths.ToArray();
        }

        // extension: without the dot ("png"); it is added to a chosen path that lacks it.
        public static string SaveFilePanel(string title, string directory, string defaultName, string extension)
        {
            ExtensionFilter[] filters = string.IsNullOrEmpty(extension)
                ? null
                : new[] { new ExtensionFilter("", extension) };
            return SaveFilePanel(title, directory, defaultName, filters);
        }

        // Returns the chosen path, or "" on cancel. A path without the first filter's extension gets it.
        public static string SaveFilePanel(string title, string directory, string defaultName, ExtensionFilter[] extensions)
        {
            string suggestion = defaultName ?? "";
            string extension = FirstExtension(extensions);

            if (!string.IsNullOrEmpty(extension) && suggestion.Length > 0)
            {
                suggestion += "." + extension;
            }

            string line = Ask("Save File", title, suggestion);

            if (string.IsNullOrWhiteSpace(line))
            {
                return "";
            }

            string path = ToFullPath(line.Trim(), directory);

            if (!string.IsNullOrEmpty(extension) && !path.EndsWith("." + extension, StringComparison.OrdinalIgnoreCase))
            {
                path += "." + extension;
            }

            return path;
        }

        private static string Ask(string kind, string title, string hint)
        {
            Console.Out.WriteLine("[" + kind + "] " + title + " (" + hint + "):");
            Console.Out.Flush();
            return Console.In.ReadLine();
        }

        // A relative path is taken from the panel's directory, or else from the working directory.
        private static string ToFullPath(string path, string directory)
        {
            if (!Path.IsPathRooted(path) && !string.IsNullOrEmpty(directory))
            {
                path = Path.Combine(directory, path);
            }

            return Path.GetFullPath(path);
        }

        private static string DescribeFilters(ExtensionFilter[] extensions)
        {
            List<string> names = new List<string>();

            if (extensions != null)
            {
                foreach (ExtensionFilter filter in extensions)
                {
                    if (filter.Extensions != null)
                    {
                        names.AddRange(filter.Extensions);
                    }
                }
            }

            return names.Count == 0 ? "*" : string.Join(", ", names);
        }

        private static string FirstExtension(ExtensionFilter[] extensions)
        {
            if (extensions == null)
            {
                return null;
            }

            foreach (ExtensionFilter filter in extensions)
            {
                if (filter.Extensions != null)
                {
                    foreach (string extension in filter.Extensions)
                    {
                        if (!string.IsNullOrEmpty(extension) && extension != "*")
                        {
                            return extension.TrimStart('.');
                        }
                    }
                }
            }

            return null;
        }
    }
}
