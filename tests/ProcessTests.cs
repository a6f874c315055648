/*
 * Tests that check the container process's dependency ordering and failure handling, plus the
 * download and extract processes. Step is a process that records "start", waits a set number of
 * frames, then either throws or records "end". All steps in a test share one event list, so the
 * list shows how steps interleave. FileServer serves a fixed body over HTTP on loopback so the
 * download can be tested against an http URL.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Daltavio.Processes;
using UnityEngine;
using Xunit;

namespace WorldBuilder.Tests
{
    public class ProcessTests : TestHost
    {
        /// <summary>
        /// xUnit creates a new test class instance for each test, so every test starts with an
        /// empty list.
        /// </summary>
        private readonly List<string> m_Events = new List<string>();

        private class Step : Process
        {
            private readonly List<string> m_Events;
            private readonly int m_Frames;
            private readonly bool m_Throws;

            public Step(string name, List<string> events, int frames = 2, bool throws = false) : base(name)
            {
                m_Events = events;
                m_Frames = frames;
                m_Throws = throws;
            }

            /// <summary>
            /// Each yield return null waits one frame; throwing after the wait means a failing step
            /// never records its end event.
            /// </summary>
            protected override IEnumerator ProcessFunc()
            {
                m_Events.Add("start " + Name);
                for (int i = 0; i < m_Frames; i++)
                {
                    yield return null;
                }

                if (m_Throws)
                {
                    throw new InvalidOperationException("step broke");
                }

                m_Events.Add("end " + Name);
            }
        }

        [Fact]
        public void ContainerStartsEachStepAfterItsDependencyAndFinishesAfterAll()
        {
            var container = new ContainerProcess("chain");
            var a = new Step("A", m_Events, 3);
            var b = new Step("B", m_Events, 1);
            var c = new Step("C", m_Events, 4);
            container.Add(a);
            container.Add(b, a);
            container.Add(c, a);

            container.Start();
            // Frames are stepped by hand to show the container is still unfinished while C is
            // running.
            while (!c.IsFinished())
            {
                Assert.False(container.IsFinished());
                EngineHost.RunFrame();
            }

            Run(container);
            // B and C both start only after A ends, and B ends before C because it waits fewer
            // frames.
            Assert.Equal(new[] { "start A", "end A", "start B", "start C", "end B", "end C" }, m_Events);
            Assert.False(container.HasFailed);
        }

        [Fact]
        public void ThrowingStepIsLoggedAndFinishedAndItsDependentsNeverStart()
        {
            var container = new ContainerProcess("chain");
            var broken = new Step("Broken", m_Events, 1, throws: true);
            var dependent = new Step("Dependent", m_Events);
            var afterDependent = new Step("AfterDependent", m_Events);
            var independent = new Step("Independent", m_Events);
            container.Add(broken);
            container.Add(dependent, broken);
            container.Add(afterDependent, dependent);
            container.Add(independent);

            Run(container);

            Assert.True(broken.HasFailed);
            Assert.True(container.HasFailed);
            Assert.Contains(Errors, e => e.Contains("step broke"));
            // The independent step still runs, while neither step in the chain behind the broken
            // one ever starts.
            Assert.Equal(new[] { "start Broken", "start Independent", "end Independent" }, m_Events);
            // Steps that never started are still marked finished, so the container can complete.
            Assert.True(dependent.IsFinished() && afterDependent.IsFinished());
        }

        [Fact]
        public void DownloadFileProcessWritesTheBytesOfAFileUrl()
        {
            string source = Path.Combine(TempFolder, "source.bin");
            File.WriteAllBytes(source, new byte[] { 1, 2, 3 });
            // The sub folder does not exist yet, so the download has to create the target's
            // directory.
            string target = Path.Combine(TempFolder, "sub", "target.bin");

            // The local path is turned into a file URL with Uri.AbsoluteUri.
            Run(new DownloadFileProcess(new Uri(source).AbsoluteUri, target));

            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(target));
        }

        [Fact]
        public void DownloadFileProcessWritesTheBytesOfAnHttpUrl()
        {
            using var server = new FileServer(new byte[] { 4, 5, 6, 7 });
            string target = Path.Combine(TempFolder, "served.bin");

            Run(new DownloadFileProcess(server.Url, target));

            Assert.Equal(new byte[] { 4, 5, 6, 7 }, File.ReadAllBytes(target));
        }

        [Fact]
        public void DownloadOfAMissingFileFailsTheStep()
        {
            var download = new DownloadFileProcess(new Uri(Path.Combine(TempFolder, "none.bin")).AbsoluteUri, Path.Combine(TempFolder, "out.bin"));

            Run(download);

            Assert.True(download.HasFailed);
            // A failed download leaves no target file.
            Assert.False(File.Exists(Path.Combine(TempFolder, "out.bin")));
        }

        [Fact]
        public void ExtractFilesProcessWritesEveryEntryOverwritingOldFiles()
        {
            string zip = Path.Combine(TempFolder, "files.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                WriteEntry(archive, "a.txt", "new a");
                WriteEntry(archive, "folder/b.txt", "b");
            }

            string folder = Path.Combine(TempFolder, "out");
            Directory.CreateDirectory(folder);
            // An existing a.txt with different content checks that extraction overwrites it.
            File.WriteAllText(Path.Combine(folder, "a.txt"), "old a");

            Run(new ExtractFilesProcess(zip, folder));

            Assert.Equal("new a", File.ReadAllText(Path.Combine(folder, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(folder, "folder", "b.txt")));
        }

        private static void WriteEntry(ZipArchive archive, string name, string text)
        {
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(text);
        }
    }

    /// <summary>
    /// Serves one body for every GET on a free loopback port.
    /// </summary>
    public sealed class FileServer : IDisposable
    {
        private readonly HttpListener m_Listener = new HttpListener();

        public FileServer(byte[] body)
        {
            // Binding to port 0 lets the system choose a free port, which is read back and then
            // handed to HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/file";
            // An HttpListener prefix has to end with a slash; any path under it, including /file,
            // gets the same body.
            m_Listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            m_Listener.Start();
            // A background loop answers each request with the body and closes the response until
            // the listener stops.
            Task.Run(async () =>
            {
                while (m_Listener.IsListening)
                {
                    HttpListenerContext context = await m_Listener.GetContextAsync();
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        /// <summary>
        /// Closing the listener ends the serving loop.
        /// </summary>
        public void Dispose() => m_Listener.Close();
    }
}
