// Part of the PlayFab stand-in: its account store, PlayFabAccounts.json in the current working
// directory. A change holds the file open with no sharing from reading to writing, so the other
// processes that use the store (a second client, the game server stand-in) wait for it.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace PlayFab
{
    public static class AccountStore
    {
        private const string FileName = "PlayFabAccounts.json";

        /// <summary>
        /// Hands the file's text ("" when new) to change and writes what it returns; null leaves
        /// the file as it is. Retries for up to 5 s while another holder has the file.
        /// </summary>
        public static void Change(Func<string, string> change)
        {
            FileStream file = null;
            for (int tries = 0; file == null; tries++)
            {
                try
                {
                    file = new FileStream(FileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (tries < 500)
                {
                    Thread.Sleep(10);
                }
            }
            using (file)
            {
                byte[] bytes = new byte[file.Length];
                file.ReadExactly(bytes);
                string text = change(Encoding.UTF8.GetString(bytes));
                if (text != null)
                {
                    file.SetLength(0);
                    file.Position = 0;
                    file.Write(Encoding.UTF8.GetBytes(text));
                }
            }
        }
    }
}
