using Microsoft.Win32;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace YoukuWrapper
{
    /// <summary>
    /// The job store that the recording app and this program share: one registry key per job,
    /// string values. The key is opened afresh for every read and write, since only a freshly
    /// opened key shows what the app wrote.
    /// </summary>
    class UploadJobHelper
    {
        private const string UPLOAD_REG_PATH = @"SOFTWARE\LANLETRA\CN\UPLOAD\";
        private string JobKey_;
        private string LastStatus_;
        private Timer StatusTimer_;

        /// <summary>
        /// Raised when the app writes a new status into the job, such as a pause or a cancel.
        /// </summary>
        public event EventHandler<UploadStatus> StatusChanged;

        public UploadJobHelper(string jobID)
        {
            JobKey_ = UPLOAD_REG_PATH + jobID;
            // The status found now is the one already seen, so it raises nothing.
            LastStatus_ = getValue("status");
            StatusTimer_ = new Timer(watchStatus, null, 300, 300);
        }

        private void watchStatus(object state)
        {
            string status = getValue("status");
            UploadStatus e;
            if (status == LastStatus_)
                return;
            LastStatus_ = status;
            if (Enum.TryParse(status, out e))
            {
                StatusChanged?.Invoke(this, e);
            }
        }

        public void GetUploadInfo(out string title, out string tags, out string description, out string videoPath)
        {
            title = getValue("title");
            tags = getValue("tags");
            description = getValue("description");
            videoPath = getValue("path");
        }

        public void GetPreviousUploadInfo(ref string serverIP, ref string token)
        {
            serverIP = getValue("upload_server_ip");
            token = getValue("upload_token");
        }

        public void SetUploadInfo(string token, string serverIP)
        {
            SetCustomProperty("upload_token", token);
            SetCustomProperty("upload_server_ip", serverIP);
        }

        /// <summary>
        /// This program's own status writes are not changes from the app, so they raise nothing.
        /// </summary>
        public void SetJobStatus(UploadStatus status)
        {
            LastStatus_ = status.ToString();
            SetCustomProperty("status", LastStatus_);
        }

        public void SetCompletedBytes(string bytes)
        {
            SetCustomProperty("completed_bytes", bytes);
        }

        public void SetCustomProperty(string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(JobKey_))
            {
                key.SetValue(name, value);
            }
        }

        private string getValue(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(JobKey_))
            {
                return key?.GetValue(name) as string ?? "";
            }
        }

        /// <summary>
        /// Reads a value that the app protected with ProtectedData for the current user, as UTF-8.
        /// Returns "" when the value is missing.
        /// </summary>
        public static string GetEncrypedString(string regPath, string name)
        {
            byte[] data = Registry.GetValue(regPath, name, null) as byte[];
            if (data == null)
                return "";
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
        }
    }
}
