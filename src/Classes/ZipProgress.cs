/*
 * Keeps progress figures from DotNetZip save events and turns them into percentages and a one-line
 * status text. Update copies each nonzero or nonempty value from the event and keeps the old
 * figure otherwise. It then recomputes both percentages and reports whether anything was taken.
 * GetProgressString only reads the stored state, so it reflects the latest Update.
 */
using System;
using Ionic.Zip;

namespace USB_Encrypt_App.Classes
{
    public class ZipProgress
    {
        //Current Entry
        public string CurrentEntry { get; set; } = "";
        //Zip Bytes
        public long BytesTransferred { get; set; }
        public long TotalBytes { get; set; }
        //Archive Files
        public int EntriesSaved { get; set; }
        public int TotalEntries { get; set; }
        //Percentage
        public int Percentage { get; set; }
        public int PercentageTotal { get; set; }

        //Display
        public string GetProgressString()
        {
            // Entry names longer than 36 characters are cut to 33 plus "...", so the name part
            // never exceeds 36 characters.
            return EntriesSaved.ToString() + "/" + TotalEntries.ToString()
                + ": " + (CurrentEntry.Length > 36 ? CurrentEntry.Substring(0, 33) + "..." : CurrentEntry)
                + "(" + Percentage.ToString() + "%)";
        }

        /// <summary>
        /// Returns true when at least one value was copied, even if it equals the stored one.
        /// </summary>
        public bool Update(SaveProgressEventArgs args)
        {
            var updated = false;
            try
            {
                // A zero means this event carried no value, so the previous figure is kept instead
                // of being reset.
                if (args.TotalBytesToTransfer != 0)
                {
                    TotalBytes = args.TotalBytesToTransfer;
                    updated = true;
                }
            }
            catch
            {
            }

            try
            {
                if (args.BytesTransferred != 0)
                {
                    BytesTransferred = args.BytesTransferred;
                    updated = true;
                }
            }
            catch
            {
            }

            try
            {
                if (args.EntriesSaved != 0)
                {
                    EntriesSaved = args.EntriesSaved;
                    updated = true;
                }
            }
            catch
            {
            }

            try
            {
                if (args.EntriesTotal != 0)
                {
                    TotalEntries = args.EntriesTotal;
                    updated = true;
                }
            }
            catch
            {
            }

            try
            {
                // CurrentEntry can be null on some events; the resulting exception is swallowed
                // and the previous name is kept.
                if (!args.CurrentEntry.FileName.Equals(string.Empty))
                {
                    CurrentEntry = args.CurrentEntry.FileName;
                    updated = true;
                }
            }
            catch
            {
            }

            //Update
            Percentage = Math.Max(0, (int)(100d / TotalBytes * BytesTransferred));
            // For example, 40 of 160 entries gives 100 / 160 * 40 = 25 percent; Math.Max keeps
            // negative results at zero.
            PercentageTotal = Math.Max(0, (int)(100d / TotalEntries * EntriesSaved));
            return updated;
        }
    }
}
