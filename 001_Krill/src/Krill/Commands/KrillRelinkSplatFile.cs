/*
 * Marks Krill proxy point clouds whose source PLY file is missing and relinks them to a new file.
 * All proxy state lives in user strings on each object's attributes. The relink command picks one
 * proxy, then asks the user for either a folder or a specific file. A folder choice goes through
 * RelinkFromFolder, which finds a single file by its expected name and hands it to
 * RelinkAndReload. RelinkAndReload checks the path, rewrites the stored paths, clears the missing
 * state and re-imports the PLY under the proxy's existing id through ImportPlyCommand.
 */
using System;
using System.IO;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Eto.Forms;
using Krill.Diagnostics;
using App.Mathematics;

namespace Krill.Commands
{
    /// <summary>
    /// Helper class for proxy file operations (relinking, status checks, marking missing files).
    /// </summary>
    public static class ProxyFileStatusHelper
    {
        /// <summary>
        /// Every value is stored as text in the object's user strings, so flags are read back by
        /// parsing "true"/"false" and numbers by int parsing.
        /// </summary>
        private const string KeyIsProxy = "Krill_Proxy";
        private const string KeyFilePath = "Krill_FilePath";
        private const string KeyRelativePath = "Krill_RelativePath";
        private const string KeyDisplayName = "Krill_DisplayName";
        private const string KeyEnabled = "Krill_Enabled";
        private const string KeyFileMissing = "Krill_FileMissing";
        private const string KeyFileMissingLastCheckedUtc = "Krill_FileMissing_LastCheckedUtc";
        /// <summary>
        /// The color and color source saved when a proxy is marked missing, kept so the red marker
        /// can be undone later.
        /// </summary>
        private const string KeyOriginalColorArgb = "Krill_OriginalObjectColorArgb";
        private const string KeyOriginalColorSource = "Krill_OriginalColorSource";

        /// <summary>
        /// Checks if an object is a Krill proxy point cloud.
        /// </summary>
        public static bool IsKrillProxy(RhinoObject? obj)
        {
            if (obj == null) return false;
            return string.Equals(obj.Attributes.GetUserString(KeyIsProxy), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks if an object is a Krill container (multi-group proxy).
        /// </summary>
        public static bool IsKrillContainer(RhinoObject? obj)
        {
            if (obj == null) return false;
            return string.Equals(obj.Attributes.GetUserString("Krill_Container"), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks if the proxy's file is marked as missing.
        /// </summary>
        public static bool GetIsMissingFlag(RhinoObject obj)
        {
            // An absent or unparsable value counts as not missing, because TryParse fails and the
            // && short-circuits to false.
            return bool.TryParse(obj.Attributes.GetUserString(KeyFileMissing), out bool isMissing) && isMissing;
        }

        /// <summary>
        /// Updates the object's missing file state and visual representation (red color).
        /// </summary>
        public static void SetMissingState(RhinoObject obj, bool isMissing)
        {
            if (obj == null) return;

            // Any failure is logged as a warning and swallowed, so callers such as RelinkAndReload
            // carry on after a failed state update.
            try
            {
                obj.Attributes.SetUserString(KeyFileMissing, isMissing ? "true" : "false");
                // The round-trip "O" format records when the check ran as an ISO 8601 UTC
                // timestamp.
                obj.Attributes.SetUserString(KeyFileMissingLastCheckedUtc, DateTime.UtcNow.ToString("O"));

                if (isMissing)
                {
                    // Save original color if not already saved
                    if (string.IsNullOrEmpty(obj.Attributes.GetUserString(KeyOriginalColorArgb)))
                    {
                        // The color is saved only when no saved value exists, so marking an
                        // already-red proxy missing again does not overwrite the real original
                        // with red. ARGB is stored as a signed decimal int and the source as the
                        // enum's int value.
                        obj.Attributes.SetUserString(KeyOriginalColorArgb, obj.Attributes.ObjectColor.ToArgb().ToString());
                        obj.Attributes.SetUserString(KeyOriginalColorSource, ((int)obj.Attributes.ColorSource).ToString());
                    }

                    // Set red color
                    obj.Attributes.ObjectColor = System.Drawing.Color.Red;
                    obj.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
                }
                else
                {
                    // Restore original color
                    RestoreOriginalColor(obj);
                }

                // Writes the attribute edits, including any user strings set before this call,
                // back to the document object.
                obj.CommitChanges();
            }
            catch (Exception ex)
            {
                KrillLogger.Warn($"Failed to update missing-file state: {ex.Message}");
            }
        }

        /// <summary>
        /// Reapplies the saved color and source but leaves the saved keys in place. A later missing
        /// mark therefore keeps the first saved color. Cyan is the fallback when nothing usable was
        /// saved.
        /// </summary>
        private static void RestoreOriginalColor(RhinoObject obj)
        {
            try
            {
                var argbString = obj.Attributes.GetUserString(KeyOriginalColorArgb);
                var sourceString = obj.Attributes.GetUserString(KeyOriginalColorSource);

                if (int.TryParse(argbString, out var argb))
                {
                    obj.Attributes.ObjectColor = System.Drawing.Color.FromArgb(argb);
                }
                else
                {
                    // A proxy that was never marked missing has no saved ARGB, so clearing its
                    // missing state turns it cyan.
                    obj.Attributes.ObjectColor = System.Drawing.Color.Cyan;
                }

                if (int.TryParse(sourceString, out var source))
                {
                    obj.Attributes.ColorSource = (ObjectColorSource)source;
                }
                else
                {
                    obj.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
                }
            }
            catch
            {
                // Fallback to default color
                obj.Attributes.ObjectColor = System.Drawing.Color.Cyan;
                obj.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
            }
        }

        /// <summary>
        /// Resolves the absolute path to the PLY file for a proxy.
        /// </summary>
        public static string? ResolveProxyFilePath(RhinoObject proxy, RhinoDoc doc)
        {
            // Returns the first path that exists on disk: the stored absolute path, then the
            // relative path resolved against the document's folder. It returns null when neither
            // exists.
            if (proxy == null || doc == null) return null;

            var filePath = proxy.Attributes.GetUserString(KeyFilePath);
            var relativePath = proxy.Attributes.GetUserString(KeyRelativePath);

            // Try absolute path first
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                return filePath;

            // Try relative path from document
            if (!string.IsNullOrEmpty(relativePath))
            {
                try
                {
                    // An unsaved document has no path, so the relative path cannot be resolved and
                    // null is returned.
                    if (!string.IsNullOrEmpty(doc.Path))
                    {
                        var docDir = Path.GetDirectoryName(doc.Path) ?? "";
                        if (!string.IsNullOrEmpty(docDir))
                        {
                            // Example: document C:\proj\scene.3dm with relative path scans\a.ply
                            // gives C:\proj\scans\a.ply. GetFullPath collapses any ".." segments
                            // before the path is returned.
                            var resolvedPath = Path.Combine(docDir, relativePath);
                            if (File.Exists(resolvedPath))
                                return Path.GetFullPath(resolvedPath);
                        }
                    }
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Relinks a proxy to a new file path and reloads the PLY data.
        /// </summary>
        public static bool RelinkAndReload(RhinoDoc doc, Guid proxyId, string newAbsolutePath)
        {
            // All checks before the try change nothing, so a false return from them leaves the
            // proxy untouched.
            if (doc == null) return false;
            if (proxyId == Guid.Empty) return false;
            if (string.IsNullOrEmpty(newAbsolutePath) || !File.Exists(newAbsolutePath))
            {
                KrillLogger.Error("Relink path does not exist: " + newAbsolutePath);
                return false;
            }
            // A relink path must be an existing .ply file; reject it before mutating the proxy.
            if (!newAbsolutePath.EndsWith(".ply", StringComparison.OrdinalIgnoreCase))
            {
                KrillLogger.Error("Relink path is not a PLY file (extension '" + Path.GetExtension(newAbsolutePath) + "'): " + newAbsolutePath);
                return false;
            }

            // Find the proxy object
            var obj = doc.Objects.FindId(proxyId);
            if (obj == null)
            {
                KrillLogger.Error($"Proxy not found: {proxyId}");
                return false;
            }

            if (!IsKrillProxy(obj))
            {
                KrillLogger.Error("Selected object is not a Krill proxy.");
                return false;
            }

            try
            {
                // The normalized absolute path and a document-relative path are both stored, so
                // ResolveProxyFilePath can still find the file after the document folder moves.
                string fullPath = Path.GetFullPath(newAbsolutePath);
                string rel = ImportPlyCommand.CalculateRelativePath(fullPath, doc);

                // Update paths first
                obj.Attributes.SetUserString(KeyFilePath, fullPath);
                obj.Attributes.SetUserString(KeyRelativePath, rel);

                // Reload with the same settings
                bool enabled = true;
                // Enabled defaults to true when the key is absent. A non-empty unparsable value
                // ends up false, because TryParse writes false on failure.
                var enabledStr = obj.Attributes.GetUserString(KeyEnabled);
                if (!string.IsNullOrEmpty(enabledStr))
                    bool.TryParse(enabledStr, out enabled);

                // The source units read from the proxy are passed into the re-import along with
                // the enabled flag.
                var sourceUnits = ImportPlyCommand.GetSourceUnitsFromProxy(obj);

                // Clear missing state before reload
                SetMissingState(obj, false);

                // Re-import with same GUID (will replace geometry)
                return ImportPlyCommand.ImportPlyFile(fullPath, doc, proxyId, enabled, sourceUnits, skipAutoFolder: true, skipAutoZoom: true);
            }
            catch (Exception ex)
            {
                KrillLogger.Error("Relink failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Attempts to relink a proxy by searching for its original file name in a folder.
        /// </summary>
        public static bool RelinkFromFolder(RhinoDoc doc, Guid proxyId, string folderPath, bool searchSubfolders)
        {
            // Unlike RelinkAndReload, these early exits return false without logging.
            if (doc == null) return false;
            if (proxyId == Guid.Empty) return false;
            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath)) return false;

            var obj = doc.Objects.FindId(proxyId);
            if (obj == null) return false;
            if (!IsKrillProxy(obj)) return false;

            // Extract expected file name
            string expectedFileName = GetExpectedFileName(obj);
            if (string.IsNullOrEmpty(expectedFileName)) return false;

            // Only a single unambiguous match is relinked. Both NotFound and Ambiguous return
            // false without touching the proxy.
            var searchResult = TryFindFileByName(folderPath, expectedFileName, searchSubfolders);
            if (searchResult.Status == FileSearchStatus.NotFound)
            {
                KrillLogger.Warn($"Folder relink - Could not find '{expectedFileName}' under '{folderPath}'");
                return false;
            }

            if (searchResult.Status == FileSearchStatus.Ambiguous)
            {
                // Picks the display name, then the object name, then a generic label for the
                // warning text.
                string displayName = obj.Attributes.GetUserString(KeyDisplayName) ?? obj.Attributes.Name ?? "Krill Proxy";
                KrillLogger.Warn($"Folder relink - Multiple matches found for '{expectedFileName}' (proxy '{displayName}'). Skipping auto-relink for safety. Use manual relink.");
                return false;
            }

            // Path is set only together with Found, which is the only status that reaches this
            // line.
            return RelinkAndReload(doc, proxyId, searchResult.Path!);
        }

        /// <summary>
        /// Works out the file name to search for from the first source that is present: absolute
        /// path, relative path, display name, then object name. Example: with no paths and display
        /// name "Scan01", the result is "Scan01.ply".
        /// </summary>
        private static string GetExpectedFileName(RhinoObject proxy)
        {
            var filePath = proxy.Attributes.GetUserString(KeyFilePath);
            if (!string.IsNullOrEmpty(filePath))
                return Path.GetFileName(filePath);

            var relativePath = proxy.Attributes.GetUserString(KeyRelativePath);
            if (!string.IsNullOrEmpty(relativePath))
                return Path.GetFileName(relativePath);

            var displayName = proxy.Attributes.GetUserString(KeyDisplayName);
            if (!string.IsNullOrEmpty(displayName))
            {
                if (!displayName.EndsWith(".ply", StringComparison.OrdinalIgnoreCase))
                    return displayName + ".ply";
                return displayName;
            }

            // Fallback: use object name and add extension if missing
            var objName = proxy.Attributes.Name ?? "KrillProxy";
            if (!objName.EndsWith(".ply", StringComparison.OrdinalIgnoreCase))
                return objName + ".ply";
            return objName;
        }

        /// <summary>
        /// Result of a name search. Path is non-null only when Status is Found.
        /// </summary>
        private readonly struct FileSearchResult
        {
            public FileSearchStatus Status { get; }
            public string? Path { get; }

            public FileSearchResult(FileSearchStatus status, string? path)
            {
                Status = status;
                Path = path;
            }
        }

        private enum FileSearchStatus
        {
            Found,
            NotFound,
            Ambiguous,
        }

        /// <summary>
        /// Classifies a search as NotFound, Found or Ambiguous. Example: with subfolders on,
        /// a\scan.ply and b\scan.ply under the folder give Ambiguous, while a top-level-only search
        /// sees neither.
        /// </summary>
        private static FileSearchResult TryFindFileByName(string folderPath, string expectedFileName, bool searchSubfolders)
        {
            try
            {
                var searchOption = searchSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                string? firstFound = null;
                string? second = null;
                
                // The expected name is used as the search pattern. The loop stops at the second
                // hit, so at most two matches are enumerated however many exist.
                foreach (var file in Directory.EnumerateFiles(folderPath, expectedFileName, searchOption))
                {
                    if (firstFound == null)
                        firstFound = file;
                    else
                    {
                        second = file;
                        break;
                    }
                }

                if (firstFound == null) return new FileSearchResult(FileSearchStatus.NotFound, null);
                if (second != null) return new FileSearchResult(FileSearchStatus.Ambiguous, null);
                return new FileSearchResult(FileSearchStatus.Found, firstFound);
            }
            catch (Exception ex)
            {
                KrillLogger.Error("Folder relink search error: " + ex.Message);
                return new FileSearchResult(FileSearchStatus.NotFound, null);
            }
        }
    }

    /// <summary>
    /// Command to relink a Krill proxy to a different PLY file.
    /// </summary>
    public class RelinkSplatFileCommand : Rhino.Commands.Command
    {
        public override string EnglishName => "KrillRelinkSplatFile";

        protected override Result RunCommand(RhinoDoc? doc, RunMode mode)
        {
            if (EulaGate.EnsureAccepted()) return Result.Cancel;
            if (doc == null) return Result.Failure;

            // Select the proxy object
            var getObject = new GetObject();
            getObject.SetCommandPrompt("Select a Krill proxy (PointCloud) to relink");
            // Only point clouds can be picked. Preselected objects are kept, the selection is left
            // in place on exit, and pressing Enter with nothing picked is not accepted.
            getObject.GeometryFilter = Rhino.DocObjects.ObjectType.PointSet;
            getObject.SubObjectSelect = false;
            getObject.EnableClearObjectsOnEntry(false);
            getObject.EnableUnselectObjectsOnExit(false);
            getObject.DeselectAllBeforePostSelect = false;
            getObject.AcceptNothing(false);
            getObject.Get();

            // Cancel or another non-success result from the picker is passed straight back as the
            // command result.
            if (getObject.CommandResult() != Result.Success) return getObject.CommandResult();

            var objRef = getObject.Object(0);
            if (objRef == null) return Result.Failure;

            var obj = objRef.Object();
            if (obj == null) return Result.Failure;

            // A point cloud without the proxy flag ends the command with Nothing rather than
            // Failure.
            if (!ProxyFileStatusHelper.IsKrillProxy(obj))
            {
                KrillLogger.Warn("Selected object is not a Krill proxy.");
                return Result.Nothing;
            }

            // Ask user for relink mode
            var result = Eto.Forms.MessageBox.Show(
                "Relink options:\n\n" +
                "- Yes: Select a folder once and Krill will search by expected file name\n" +
                "- No: Select a specific PLY file\n" +
                "- Cancel: Abort",
                "KrillRelinkSplatFile",
                Eto.Forms.MessageBoxButtons.YesNoCancel,
                Eto.Forms.MessageBoxType.Question,
                Eto.Forms.MessageBoxDefaultButton.Default);

            bool changed;
            // Yes maps to a folder search, No to picking one file, and any other dialog result
            // cancels.
            if (result == Eto.Forms.DialogResult.Yes)
            {
                // Select folder
                var folderDialog = new Eto.Forms.SelectFolderDialog
                {
                    Title = "Select a folder to search for PLY files"
                };

                if (folderDialog.ShowDialog(RhinoEtoApp.MainWindow) != Eto.Forms.DialogResult.Ok)
                    return Result.Cancel;

                if (string.IsNullOrEmpty(folderDialog.Directory))
                    return Result.Cancel;

                // Relink from folder
                changed = ProxyFileStatusHelper.RelinkFromFolder(doc, obj.Id, folderDialog.Directory, true);
            }
            else if (result == Eto.Forms.DialogResult.No)
            {
                // Select explicit file
                var dlg = new Rhino.UI.OpenFileDialog
                {
                    Filter = "PLY Files (*.ply)|*.ply|All Files (*.*)|*.*",
                    Title = "Select the PLY file to relink"
                };

                if (!dlg.ShowOpenDialog()) return Result.Cancel;

                string path = dlg.FileName;
                // RelinkAndReload repeats the existence check and also rejects non-.ply files,
                // which the "All Files" filter lets the user pick.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    KrillLogger.Error("File does not exist: " + path);
                    return Result.Failure;
                }

                // Relink to explicit file
                changed = ProxyFileStatusHelper.RelinkAndReload(doc, obj.Id, path);
            }
            else
            {
                return Result.Cancel;
            }
            
            // Any relink or import failure surfaces as Failure. The reasons have already been
            // logged by the helper.
            if (!changed) return Result.Failure;

            // Redraws so the reloaded geometry and restored color show at once.
            doc.Views.Redraw();
            KrillLogger.Info("Relink completed.");
            return Result.Success;
        }
    }
}
