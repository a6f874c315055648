/*
 * Reads a local file or fetches a web URL asynchronously, waits across frames for it to finish,
 * then writes the bytes to the target path.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;

namespace Daltavio.Processes
{
    /// <summary>
    /// Fetches an http, https or file URL into a file, creating its folder.
    /// </summary>
    public class DownloadFileProcess : Process
    {
        private readonly string m_Url;
        private readonly string m_FilePath;

        public DownloadFileProcess(string url, string filePath) : base($"Download {url}")
        {
            m_Url = url;
            m_FilePath = filePath;
        }

        protected override IEnumerator ProcessFunc()
        {
            var uri = new Uri(m_Url);
            // A file URI is read from disk; any other scheme goes through HttpClient.
            Task<byte[]> download = uri.IsFile ? File.ReadAllBytesAsync(uri.LocalPath) : Fetch(uri);
            yield return new WaitUntil(() => download.IsCompleted);

            string folder = Path.GetDirectoryName(Path.GetFullPath(m_FilePath));
            Directory.CreateDirectory(folder);
            // Result throws when the read or fetch failed; Run in Process catches that and marks
            // the step failed.
            File.WriteAllBytes(m_FilePath, download.Result);
            ChangeProgress(1f);
        }

        private static async Task<byte[]> Fetch(Uri uri)
        {
            using var client = new HttpClient();
            return await client.GetByteArrayAsync(uri);
        }
    }
}
