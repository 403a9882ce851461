/*
 * Zips three files with AES-256 and a password, passing every save event to ZipProgress, then
 * checks that the counts, percentages and progress string end with all entries done. The
 * completion event is sent separately, to check that Update returns false and leaves the progress
 * string unchanged.
 */
using System.IO;
using Ionic.Zip;
using USB_Encrypt_App.Classes;
using Xunit;

namespace USB_Encrypt_App.Tests
{
    public class ZipProgressTests
    {
        [Fact]
        public void SaveProgressReachesAllEntriesAndKeepsValuesOnEmptyEvents()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string longName = "a-report-with-a-name-much-longer-than-the-limit.txt";
            try
            {
                File.WriteAllText(Path.Combine(dir, "one.txt"), new string('x', 5000));
                File.WriteAllText(Path.Combine(dir, "two.txt"), new string('y', 3000));
                File.WriteAllText(Path.Combine(dir, longName), new string('z', 4000));

                var prog = new ZipProgress();
                bool completedSeen = false;
                using (var zip = new ZipFile())
                {
                    zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                    zip.Password = "Xy3k9QpL";
                    // A threshold of -1 turns off DotNetZip's parallel deflate.
                    zip.ParallelDeflateThreshold = -1;
                    zip.AddItem(Path.Combine(dir, "one.txt"), "");
                    zip.AddItem(Path.Combine(dir, "two.txt"), "");
                    zip.AddItem(Path.Combine(dir, longName), "");
                    zip.SaveProgress += (o, args) =>
                    {
                        if (args.EventType != ZipProgressEventType.Saving_Completed)
                        {
                            prog.Update(args);
                            return;
                        }
                        // The completion event is treated as empty: Update must return false and
                        // the string must stay as it was before the call.
                        string before = prog.GetProgressString();
                        Assert.False(prog.Update(args));
                        Assert.Equal(before, prog.GetProgressString());
                        completedSeen = true;
                    };
                    zip.Save(Path.Combine(dir, "out.zip"));
                }

                Assert.True(completedSeen);
                Assert.Equal(3, prog.EntriesSaved);
                Assert.Equal(3, prog.TotalEntries);
                Assert.Equal(100, prog.Percentage);
                Assert.Equal(100, prog.PercentageTotal);
                // The string is saved/total, then the entry name cut to its first 33 characters
                // plus ..., then the percentage in parentheses; longName is longer than that
                // limit, so the cut shows.
                Assert.Equal("3/3: " + longName.Substring(0, 33) + "...(100%)", prog.GetProgressString());
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
