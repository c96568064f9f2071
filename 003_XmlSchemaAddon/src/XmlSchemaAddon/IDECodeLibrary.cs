/*
 * Finds, places and configures files in a Visual Studio project through the EnvDTE automation
 * model. Listing walks the project item tree recursively and keeps existing files whose extension
 * matches an optional filter. Moving a file first resolves or creates a top-level folder, then
 * moves the file on disk and registers it with that folder. Properties are read or written by
 * scanning the Properties collection for a case-insensitive name match.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using EnvDTE;
using EnvDTE80;
using System.IO;
using System.Xml.Serialization;

namespace XmlSchemaAddon {
    internal class IDECodeLibrary {
        #region Private Static Methods
        /// <summary>
        /// Works depth-first, adding an item's own files before those of its nested items. File
        /// names that no longer exist on disk are skipped.
        /// </summary>
        private static List<FileInfo> GetProjectFiles(ProjectItem item, string filter) {
            List<FileInfo> codeItems = new List<FileInfo>();
            if (null == item) {
                return codeItems;
            }
            // FileCount is read on every pass, and each name is fetched by its short index, which
            // starts at 1.
            for (short i = 1; i <= item.FileCount; i++) {
                string fileName = item.get_FileNames(i);
                if (File.Exists(fileName)) {
                    if (string.IsNullOrEmpty(filter)) {
                        codeItems.Add(new FileInfo(fileName));
                    }
                    else if (Path.GetExtension(fileName) == filter) {
                        codeItems.Add(new FileInfo(fileName));
                    }
                }
            }
            foreach (ProjectItem childItem in item.ProjectItems) {
                if (null == childItem) {
                    continue;
                }
                codeItems.AddRange(GetProjectFiles(childItem, filter));
            }
            return codeItems;
        }
        #endregion
        #region Internal Static Methods
        /// <summary>
        /// Returns an empty list for a null project. Otherwise it joins the recursive results of
        /// each top-level item, passing the filter through unchanged.
        /// </summary>
        internal static List<FileInfo> GetProjectFiles(Project proj, string filter) {
            List<FileInfo> codeItems = new List<FileInfo>();
            if (null == proj) {
                return codeItems;
            }
            foreach (ProjectItem item in proj.ProjectItems) {
                if (proj.ProjectItems.Count <= 0) {
                    continue;
                }
                codeItems.AddRange(GetProjectFiles(item, filter));
            }
            return codeItems;
        }

        /// <summary>
        /// Returns the first property named DefaultNamespace in any letter case, or null if the
        /// project has none.
        /// </summary>
        internal static string GetProjectDefaultNamespace(Project proj) {
            foreach (Property prop in proj.Properties)
                if (string.Compare(prop.Name, "DefaultNamespace", true) == 0)
                    return prop.Value.ToString();
            return null;
        }

        internal static ProjectItem GetProjectFolder(Project proj, string folderName) {
            // Only top-level physical or virtual folders are searched, matched by name ignoring
            // case.
            foreach (ProjectItem item in proj.ProjectItems) {
                if (item.Kind != Constants.vsProjectItemKindPhysicalFolder && item.Kind != Constants.vsProjectItemKindVirtualFolder) {
                    continue;
                }
                if (string.Compare(item.Name, folderName, true) == 0) {
                    return item;
                }
            }
            string fullFolderPath = Path.GetDirectoryName(proj.FullName) + Path.DirectorySeparatorChar + folderName;
            if (Directory.Exists(fullFolderPath)) {
                // An unlisted folder of that name is taken into the project with all its contents,
                // so the add never collides with the files on disk and none of them is lost.
                return proj.ProjectItems.AddFromDirectory(fullFolderPath);
            }
            // The folder is neither listed in the project nor present on disk, so a new physical
            // folder is created.
            return proj.ProjectItems.AddFolder(folderName, EnvDTE.Constants.vsProjectItemKindPhysicalFolder);
        }

        internal static ProjectItem MoveFileToProjectFolder(FileInfo file, string folderName, Project project) {
            ProjectItem targetFolder = GetProjectFolder(project, folderName);
            // The path uses the folder item's own name rather than the caller's spelling.
            string directoryPath = Path.GetDirectoryName(project.FullName) + Path.DirectorySeparatorChar + targetFolder.Name;
            // A same-named file is deleted first because FileInfo.MoveTo throws when its
            // destination exists.
            if (File.Exists(directoryPath + Path.DirectorySeparatorChar + file.Name)) {
                File.Delete(directoryPath + Path.DirectorySeparatorChar + file.Name);
            }
            file.MoveTo(directoryPath + Path.DirectorySeparatorChar + file.Name);
            // After MoveTo, file.FullName holds the new location, so the moved file is the one
            // registered.
            return targetFolder.ProjectItems.AddFromFile(file.FullName);
        }

        internal enum BuildAction {
            None = 0,
            Compile = 1,
            Content = 2,
            EmbeddedResource = 3
        }

        /// <summary>
        /// ToString() of a member is the name matched against each Property.Name. Renaming a member
        /// therefore changes which property is read or written.
        /// </summary>
        internal enum ProjectItemProperty {
            BuildAction,
            FullPath
        }

        /// <summary>
        /// Writes the enum's integer to BuildAction, for example 3 for EmbeddedResource. The
        /// found/not-found result is discarded.
        /// </summary>
        internal static void SetItemBuildAction(EnvDTE.ProjectItem item, BuildAction action) {
            SetProjectItemProperty(item, ProjectItemProperty.BuildAction, (int)action);
        }

        internal static object GetProjectItemProperty(ProjectItem item, ProjectItemProperty propType) {
            foreach (Property p in item.Properties) {
                if (string.Compare(p.Name, propType.ToString(), true) == 0) {
                    return p.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Only the first match is assigned. A return of false means the item has no such property.
        /// </summary>
        internal static bool SetProjectItemProperty(ProjectItem item, ProjectItemProperty propType, object value) {
            foreach (Property p in item.Properties) {
                if (string.Compare(p.Name, propType.ToString(), true) == 0) {
                    p.Value = value;
                    return true;
                }
            }
            return false;
        }
        #endregion
    }

    internal enum ProjectLanguage {
        CS,
        JS,
        VB,
        Other
    }
}
