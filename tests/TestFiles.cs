using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

// The service and dashboard tests share the activity log under the common application data folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SurfGuardDns.Tests
{
    internal static class TestFiles
    {
        public static readonly string DataDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SurfGuardDns");

        /// <summary>The checkout's root: the first folder above the test output that holds stubs/.</summary>
        public static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>A new temporary file holding the text.</summary>
        public static string WriteTemp(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Reads a file that the service may still hold open for writing.</summary>
        public static string ReadShared(string path)
        {
            if (!File.Exists(path)) return "";
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sr = new StreamReader(fs)) return sr.ReadToEnd();
        }

        /// <summary>A DNS query with one question, recursion desired.</summary>
        public static byte[] Query(string name, int qtype)
        {
            var q = new List<byte> { 0x12, 0x34, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (var label in name.Split('.'))
            {
                q.Add((byte)label.Length);
                q.AddRange(Encoding.ASCII.GetBytes(label));
            }
            q.AddRange(new byte[] { 0, (byte)(qtype >> 8), (byte)qtype, 0, 1 });
            return q.ToArray();
        }
    }
}
