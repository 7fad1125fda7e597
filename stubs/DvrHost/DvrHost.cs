// Stand-in for the recording app, which can't be had here. It writes what the app writes, in the
// registry layout that UploadJobHelper reads: the protected access token, the router's URL, the
// jobs, and a pause or cancel into a job's status.
using Microsoft.Win32;
using System;
using System.Security.Cryptography;
using System.Text;

namespace DvrHost
{
    public static class DvrHost
    {
        public const string YOUKU_REG_PATH = @"HKEY_CURRENT_USER\SOFTWARE\LANLETRA\CN\YOUKU";
        public const string UPLOAD_REG_PATH = @"SOFTWARE\LANLETRA\CN\UPLOAD\";

        static int Main(string[] args)
        {
            string command = args.Length > 1 ? args[0] : "";
            if (command == "token" && args.Length == 3)
                Token(args[1], args[2]);
            else if (command == "add" && args.Length == 6)
                Add(args[1], args[2], args[3], args[4], args[5]);
            else if (command == "pause")
                SetStatus(args[1], "UPLOAD_STATUS_PAUSED");
            else if (command == "cancel")
                SetStatus(args[1], "UPLOAD_STATUS_CANCELED");
            else if (command == "show")
                Show(args[1]);
            else
            {
                Console.WriteLine("usage: DvrHost token <access token> <api url> | add <jobID> <video path> <title> <tags> <description> | pause|cancel|show <jobID>");
                return 1;
            }
            return 0;
        }

        public static void Token(string token, string apiUrl)
        {
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
            Registry.SetValue(YOUKU_REG_PATH, "token", data, RegistryValueKind.Binary);
            Registry.SetValue(YOUKU_REG_PATH, "api_url", apiUrl);
        }

        public static void Add(string jobID, string videoPath, string title, string tags, string description)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UPLOAD_REG_PATH + jobID))
            {
                key.SetValue("path", videoPath);
                key.SetValue("title", title);
                key.SetValue("tags", tags);
                key.SetValue("description", description);
            }
        }

        public static void SetStatus(string jobID, string status)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UPLOAD_REG_PATH + jobID))
            {
                key.SetValue("status", status);
            }
        }

        public static string Get(string jobID, string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UPLOAD_REG_PATH + jobID))
            {
                return key?.GetValue(name) as string;
            }
        }

        static void Show(string jobID)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UPLOAD_REG_PATH + jobID))
            {
                foreach (string name in key?.GetValueNames() ?? new string[0])
                    Console.WriteLine("{0}: {1}", name, key.GetValue(name));
            }
        }
    }
}
