/*
 * Keeps one RPR file per scanner id in its own subfolder of the registry folder. SetRPR copies a
 * file into the id's subfolder and deletes any other file there. GetRPR returns the file in the
 * id's subfolder, falling back to the default slot, which also serves a null or empty id. Both
 * require ParamsHelper.SEnvironment to be set.
 */
using System;
using System.IO;
using System.Linq;
using norlania.surphpc.ispc;

namespace norlania.surphpc.registry
{
    /// <summary>
    /// RPR store in a folder: one subfolder of RegistryFolderPath per scanner id holding its file;
    /// a file registered without an id goes to the default slot, which answers for unknown ids.
    /// </summary>
    public class SPCRprProviderRegistry : ISPCRprProvider
    {
        public const string DefaultSlot = "default";

        public TextWriter logX = TextWriter.Null;

        private static string SlotFolder(string _id)
        {
            return Path.Combine(ParamsHelper.SEnvironment.RegistryFolderPath, string.IsNullOrEmpty(_id) ? DefaultSlot : _id);
        }

        private static string StoredFile(string _id)
        {
            string folder = SlotFolder(_id);
            // Gives null for a missing or empty folder; with several files the result follows
            // GetFiles order.
            return Directory.Exists(folder) ? Directory.GetFiles(folder).FirstOrDefault() : null;
        }

        public string GetRPR(string _id, out string _shortName)
        {
            // Example: for id "A" with no folder A, the file in "default" is returned; if neither
            // exists, the path is null and the short name is empty.
            string path = StoredFile(_id) ?? StoredFile(null);
            _shortName = path == null ? "" : Path.GetFileName(path);
            return path;
        }

        public bool SetRPR(string _id, string _path)
        {
            try
            {
                string folder = SlotFolder(_id);
                string target = Path.Combine(folder, Path.GetFileName(_path));
                Directory.CreateDirectory(folder);
                // The target itself is not deleted, so re-registering a file already in its slot
                // keeps it, and the copy below is skipped because source and target are the same
                // path.
                foreach (string old in Directory.GetFiles(folder))
                    if (old != target)
                        File.Delete(old);
                if (Path.GetFullPath(_path) != Path.GetFullPath(target))
                    File.Copy(_path, target, true);
                logX.WriteLine("RPR {0} registered for scanner {1}", _path, _id ?? DefaultSlot);
                return true;
            }
            catch (Exception e)
            {
                logX.WriteLine("Error registering RPR {0}: {1}", _path, e.Message);
                return false;
            }
        }
    }
}
