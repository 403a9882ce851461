/*
 * Checks that DecryptInfo splits a record on |@| into a leading checksum, a path, a password and
 * an optional encoding, and that IsFile accepts a path only when it names that same file and the
 * checksum matches.
 */
using System.IO;
using Xunit;

namespace USB_Encrypt_App.Tests
{
    public class DecryptInfoTests
    {
        [Fact]
        public void RecordGivesPasswordAndEncodingWithUtf8Default()
        {
            var full = new DecryptInfo("0123abcd|@|" + Path.Combine("out", "Docs.exe") + "|@|Xy3k9QpL|@|Shift-JIS");
            Assert.Equal("Xy3k9QpL", full.password);
            Assert.Equal("Shift-JIS", full.encoding);

            // With only three fields there is no encoding field, so the encoding falls back to
            // UTF-8.
            var old = new DecryptInfo("0123abcd|@|" + Path.Combine("out", "Docs.exe") + "|@|Xy3k9QpL");
            Assert.Equal("UTF-8", old.encoding);
        }

        [Fact]
        public void IsFileNeedsNameAndChecksumOfAFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // This directory shares the file name Docs.exe but lies in another folder and is not a
            // file, so IsFile must reject it.
            Directory.CreateDirectory(Path.Combine(dir, "sub", "Docs.exe"));
            try
            {
                string archive = Path.Combine(dir, "Docs.exe");
                string renamed = Path.Combine(dir, "Docs_1.exe");
                File.WriteAllText(archive, "a");
                File.WriteAllText(renamed, "a");
                var info = new DecryptInfo("0123abcd|@|" + archive + "|@|pw|@|UTF-8");

                Assert.True(info.IsFile(archive, "0123abcd"));
                Assert.False(info.IsFile(renamed, "0123abcd"));
                Assert.False(info.IsFile(archive, "4567ef01"));
                Assert.False(info.IsFile(Path.Combine(dir, "sub", "Docs.exe"), "0123abcd"));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
