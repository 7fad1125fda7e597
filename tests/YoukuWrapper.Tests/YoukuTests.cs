/*
 * Runs whole uploads of the wrapper against one in-process site on port 18080 that all tests
 * share, each test with a new job id and a fresh random video of 4,195,304 bytes. A run is judged
 * by the values it leaves in the job's registry key and by the site's in-memory uploads and stored
 * file. For pause and cancel, the site holds each slice for a second, so the status can be written
 * while slices remain.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

// The tests share the registry's YOUKU key and the upload server's port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YoukuWrapper.Tests
{
    /// <summary>
    /// Runs each job as Program does, against the VideoSite stand-in, with the token and the job
    /// written into the registry by the DvrHost stand-in.
    /// </summary>
    public class YoukuTests
    {
        private const string TOKEN = "test-access-token";
        private const string API_URL = "http://127.0.0.1:18080/";
        private static readonly string Store = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "youku-tests")).FullName;
        /// <summary>
        /// Static, so one site and listener serve every test, and its Uploads and Creates carry
        /// over from one test to the next.
        /// </summary>
        private static readonly VideoSite.VideoSite Site = startSite();
        // A little over 4 MB: three slices of 2048 KB.
        private byte[] Video = new byte[(4 << 20) + 1000];
        private string JobID = Guid.NewGuid().ToString("N");

        private static VideoSite.VideoSite startSite()
        {
            VideoSite.VideoSite site = new VideoSite.VideoSite(18080, TOKEN, Store, 0);
            site.Start();
            return site;
        }

        public YoukuTests()
        {
            new Random().NextBytes(Video);
            string path = Path.Combine(Store, JobID + ".mp4");
            File.WriteAllBytes(path, Video);
            // Written for every test, which also restores the token after
            // RefusedTokenEndsInErrorAndFinishes replaces it with one the site refuses.
            DvrHost.DvrHost.Token(TOKEN, API_URL);
            // The space and slash in the title put escapes into the site's sign string, and the
            // empty description is expected never to reach the site.
            DvrHost.DvrHost.Add(JobID, path, "my video/part 1", "game", "");
            // The site is shared, so the one-second delay that a mid-upload test sets must not
            // carry into the next test.
            Site.SliceDelayMs = 0;
        }

        private ManualResetEvent start()
        {
            ManualResetEvent finished = new ManualResetEvent(false);
            Youku youku = new Youku();
            youku.JobFinished += (sender, e) => finished.Set();
            youku.startUpload(JobID);
            return finished;
        }

        private string get(string name)
        {
            return DvrHost.DvrHost.Get(JobID, name);
        }

        /// <summary>
        /// Writes the status as the app does once slices are in flight, and waits for the run to end.
        /// </summary>
        private void setStatusMidUpload(string status)
        {
            Site.SliceDelayMs = 1000;
            ManualResetEvent finished = start();
            // Any progress value means the upload has begun; with each slice held 1000 ms, the
            // pause test confirms that slices were still missing when the status was written.
            Assert.True(SpinWait.SpinUntil(() => get("completed_bytes") != null, 30000));
            DvrHost.DvrHost.SetStatus(JobID, status);
            Assert.True(finished.WaitOne(30000));
            Assert.Equal(status, get("status"));
            Assert.Null(get("completed_url"));
        }

        private VideoSite.VideoSite.Upload runToCompletion()
        {
            Assert.True(start().WaitOne(30000));
            Assert.Equal("UPLOAD_STATUS_COMPLETED", get("status"));
            Assert.Equal(Video.Length.ToString(), get("completed_bytes"));
            VideoSite.VideoSite.Upload upload = Site.Uploads[get("upload_token")];
            Assert.Equal("http://v.youku.com/v_show/id_" + upload.Vid + ".html", get("completed_url"));
            Assert.Equal(Video, File.ReadAllBytes(Path.Combine(Store, upload.Vid + ".mp4")));
            return upload;
        }

        [Fact]
        public void UploadSignsTheTitleAndStoresTheSameBytes()
        {
            VideoSite.VideoSite.Upload upload = runToCompletion();
            // Worked: 4,195,304 bytes in slices of 2,097,152 bytes gives two full slices and a
            // last one of 1000 bytes.
            Assert.Equal(3, upload.Received.Length);
            Assert.Equal("my video/part 1", upload.Title);
            Assert.Null(upload.Description);
        }

        [Fact]
        public void PausedUploadKeepsItsTokenAndResumes()
        {
            setStatusMidUpload("UPLOAD_STATUS_PAUSED");
            string token = get("upload_token");
            Assert.Contains(false, Site.Uploads[token].Received);
            Assert.Equal("127.0.0.1", get("upload_server_ip"));
            int creates = Site.Creates;
            Site.SliceDelayMs = 0;
            runToCompletion();
            Assert.Equal(token, get("upload_token"));
            // An unchanged create count shows that the resume reused the saved token and server
            // instead of starting a new upload.
            Assert.Equal(creates, Site.Creates);
        }

        [Fact]
        public void ResumedUploadOfARewrittenFileEndsInError()
        {
            setStatusMidUpload("UPLOAD_STATUS_PAUSED");
            // The site keeps the file_md5 given at create, so the rewritten bytes no longer match
            // it and the run must end in error.
            new Random().NextBytes(Video);
            File.WriteAllBytes(get("path"), Video);
            Site.SliceDelayMs = 0;
            Assert.True(start().WaitOne(60000));
            Assert.Equal("UPLOAD_STATUS_ERROR", get("status"));
        }

        [Fact]
        public void CancelledUploadReachesCancelExt()
        {
            setStatusMidUpload("UPLOAD_STATUS_CANCELED");
            // cancel_ext removes the upload from the site, so its absence shows that the cancel
            // reached the server.
            Assert.False(Site.Uploads.ContainsKey(get("upload_token")));
        }

        [Fact]
        public void RefusedTokenEndsInErrorAndFinishes()
        {
            // Any token other than TOKEN gets error 1002 from the router; the run must still raise
            // JobFinished rather than hang.
            DvrHost.DvrHost.Token("refused-token", API_URL);
            Assert.True(start().WaitOne(30000));
            Assert.Equal("UPLOAD_STATUS_ERROR", get("status"));
        }

        [Fact]
        public void SpecPrintsTheSiteAnswer()
        {
            StringWriter output = new StringWriter();
            TextWriter stdout = Console.Out;
            Console.SetOut(output);
            try
            {
                Assert.True(new Youku().spec());
            }
            finally
            {
                Console.SetOut(stdout);
            }
            Assert.Contains("\"max_file_size\"", output.ToString());
        }
    }
}
