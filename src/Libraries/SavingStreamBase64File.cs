/*
 * Reassembles a file that a web page streams in as Base64 pieces, then either passes the joined
 * text to a callback or decodes it into the persistent data folder and opens the platform export.
 * Send routes each message: start sizes the chunk store and records the name, data messages append
 * in arrival order, and done joins and delivers. The fields persist between messages, so start
 * must come before the data, and a new start discards an unfinished transfer.
 */
using System.IO;
using System;
using System.Text;

namespace Libraries
{
    internal class SavingStreamBase64File
    {
        /// <summary>
        /// The keys are checked in the order start, data, done, so a message carrying several of
        /// them is handled only as the first match; a message with none of them is ignored.
        /// </summary>
        public void Send(UniWebViewMessage message, Action<string, string> HandleEndStreamFile)
        {
            if (message.Args.TryGetValue("start", out var isStart) && isStart == "1")
            {
                Start(int.Parse(message.Args["size"]), message.Args["filename"]);
            }
            else if (message.Args.TryGetValue("data", out var data))
            {
                AddChunk(data);
            }
            else if (message.Args.TryGetValue("done", out var isDone) && isDone == "1")
            {
                if (message.Args.TryGetValue("cb", out var cb))
                {
                    Save(cb, HandleEndStreamFile);
                }
                else
                {
                    Save();
                }
            }
        }

        string[] _chunks;
        int _currentChunkIndex;
        string _filename;

        void Start(int size, string fileName)
        {
            _currentChunkIndex = 0;
            // size counts expected data messages, not bytes; at most that many may follow, and
            // unfilled slots stay null and add nothing when joined.
            _chunks = new string[size];
            _filename = fileName;
        }
        void AddChunk(string chunk)
        {
            _chunks[_currentChunkIndex] = chunk;
            _currentChunkIndex++;
        }
        void Save(string cb = null, Action<string, string> HandleEndStreamFile = null)
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (var chunk in _chunks)
            {
                stringBuilder.Append(chunk);
            }
            var base64File = stringBuilder.ToString();
            // With a callback name the text is handed over undecoded and nothing is written to
            // disk.
            if (!string.IsNullOrEmpty(cb))
            {
                HandleEndStreamFile(cb, base64File);
                return;
            }
            var path = ResolvePathInside(UnityEngine.Application.persistentDataPath, _filename);
            if (path == null)
            {
                _chunks = null;
                return;
            }
            var bytes = Convert.FromBase64String(base64File);
            File.WriteAllBytes(path, bytes);
            _chunks = null;
            try
            {
                NativeFilePicker.ExportFile(path);
            }
            catch (Exception)
            {
            }
        }
        static string ResolvePathInside(string baseFolder, string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return null;
            var basePath = Path.GetFullPath(baseFolder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) && !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            // Example: base /data/app with "a.pdf" gives /data/app/a.pdf and passes; "../a.pdf"
            // resolves to /data/a.pdf and fails the prefix test; "." resolves to the base folder
            // itself and fails the length test; both of these return null.
            var fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            return fullPath.StartsWith(basePath, StringComparison.Ordinal) && fullPath.Length > basePath.Length ? fullPath : null;
        }
    }
}
