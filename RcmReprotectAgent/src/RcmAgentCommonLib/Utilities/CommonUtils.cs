using System.IO;

namespace RcmAgentCommonLib.Utilities
{
    public static class CommonUtils
    {
        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Writes the text to a file beside the target and then puts it in the target's place, so a
        /// reader sees the old content or the new one, never part of it.
        /// </summary>
        public static void AtomicFileOverwrite(string content, string filePath, bool flushToDisk = true)
        {
            string tempPath = filePath + ".tmp";
            using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(content);
                writer.Flush();
                stream.Flush(flushToDisk);
            }

            if (File.Exists(filePath))
            {
                File.Replace(tempPath, filePath, null);
            }
            else
            {
                File.Move(tempPath, filePath);
            }
        }
    }
}
