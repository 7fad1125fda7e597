/*
 * Uploads one local video file to Youku for a job and reports progress and the final status back
 * through UploadJobHelper. startUpload does synchronous preparation, then runs the upload on a
 * background task. That task either resumes an upload token saved earlier or runs the full create
 * → save → create_file → slice loop → commit sequence. Calls to router/rest.json go through
 * getSign and packageRequestParams, which add signed system parameters. Calls to the upload server
 * are plain HTTP to UploadServerIP_. Pause and cancel arrive as helper events that set two flags,
 * which the worker checks between steps; JobFinished is raised when the task ends.
 */
using LANLETRA.OpenAuth.Youku;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace YoukuWrapper
{
    class Youku
    {
        /// <summary>
        /// Created anew by each startUpload. It supplies the file path, title and any earlier token
        /// and server, and it receives the status, progress and completion URL.
        /// </summary>
        private UploadJobHelper uploadjobHelper;
        /// <summary>
        /// Raised from the worker task's finally block with null event args.
        /// </summary>
        public event EventHandler JobFinished;

        protected virtual void OnJobFinished()
        {
            JobFinished?.Invoke(this, null);
        }

        /// <summary>
        /// Set by UploadjobHelper_StatusChanged when the job is paused and never cleared here.
        /// Every step checks it, and a set flag ends the run early with a true result.
        /// </summary>
        public bool StopUpload_ { get; set; } = false;
        /// <summary>
        /// Set when the job is canceled. If the upload steps still return true, the worker then
        /// calls cancel().
        /// </summary>
        public bool CancelUpload_ { get; set; } = false;

        /// <summary>
        /// Registry key holding the encrypted access token and an optional api_url override.
        /// </summary>
        private const string DVR_YOUKU_REG_PATH = @"HKEY_CURRENT_USER\SOFTWARE\LANLETRA\CN\YOUKU";
        /// <summary>
        /// Stays -1 until VideoUploadPre or prepareCreateOperationParams reads the file length.
        /// </summary>
        private long FileSize_ = -1;
        /// <summary>
        /// Latest slice descriptor from new_slice or upload_slice, with keys slice_task_id,
        /// slice_offset, slice_length, transferred and finished. A slice_task_id of "0" ends the
        /// slice loops.
        /// </summary>
        private Dictionary<string, string> SliceState_ = new Dictionary<string, string>();
        /// <summary>
        /// Last result of check(), holding "status" and "upload_server_ip".
        /// </summary>
        private Dictionary<string, string> CheckStatus_ = new Dictionary<string, string>();
        public Youku()
        {
            // The token is read before OpenAuth_ is built because the client takes it as a
            // constructor argument.
            AccessToken_ = UploadJobHelper.GetEncrypedString(DVR_YOUKU_REG_PATH, "token");
            // Uses the registry api_url when present, and otherwise the built-in base address.
            OpenAuth_ = new YoukuClient(ClientID_, Secret_, Registry.GetValue(DVR_YOUKU_REG_PATH, "api_url", null) as string ?? "https://gaming-portal.example/", AccessToken_);
        }
        #region VideoUploadStartUpload
        /// <summary>
        /// Returns true as soon as the task starts. The real outcome is seen only through the job
        /// status and JobFinished. Exceptions thrown during preparation, such as a missing video
        /// file, reach the caller instead.
        /// </summary>
        public bool startUpload(string jobID)
        {
            string title = null;
            string tags = null;
            string description = null;

            uploadjobHelper = new UploadJobHelper(jobID);
            // Subscribing before the worker starts ensures that a pause or cancel during any step
            // sets the flags.
            uploadjobHelper.StatusChanged += UploadjobHelper_StatusChanged;
            // Must run before the task because Resume and Upload read the token, server IP, path
            // and file fields it fills.
            VideoUploadPre(ref title, ref tags, ref description);

            Task t = new Task(() =>
            {
                try
                {
                    bool ret = false;
                    uploadjobHelper.SetJobStatus(UploadStatus.UPLOAD_STATUS_RUNNING);

                    // A non-empty token restored from an earlier run means the server already
                    // knows this upload, so the worker resumes instead of creating a new one.
                    if (UploadToken_ != "")
                    {
                        ret = Resume();
                    }
                    else
                    {
                        ret = Upload(title, description);
                    }

                    // Only a false result marks an error. An early return caused by pause or
                    // cancel returns true and leaves the status as the helper set it.
                    if (!ret)
                    {
                        uploadjobHelper.SetJobStatus(UploadStatus.UPLOAD_STATUS_ERROR);
                    }
                    else if (ret && CancelUpload_)
                    {
                        // The result of cancel() is ignored, and any failure inside it is already
                        // swallowed.
                        cancel();
                    }
                }
                catch
                {
                    // Any exception in the chain, including failed parsing or a missing dictionary
                    // key, becomes an error status.
                    uploadjobHelper.SetJobStatus(UploadStatus.UPLOAD_STATUS_ERROR);
                }
                finally
                {
                    OnJobFinished();
                }
            });
            t.Start();
            return true;
        }

        /// <summary>
        /// Maps PAUSED to StopUpload_ and CANCELED to CancelUpload_, and ignores every other
        /// status.
        /// </summary>
        private void UploadjobHelper_StatusChanged(object sender, UploadStatus e)
        {
            Console.WriteLine("status changed");
            if (UploadStatus.UPLOAD_STATUS_PAUSED == e)
            {
                StopUpload_ = true;
            }
            else if (UploadStatus.UPLOAD_STATUS_CANCELED == e)
            {
                CancelUpload_ = true;
            }
            return;
        }

        /// <summary>
        /// Continues an upload from a saved token. A status other than "4" goes straight to commit.
        /// Status "4" runs the same new_slice and upload_slice loop as Upload, then commits.
        /// </summary>
        private bool Resume()
        {
            bool ret = false;
            // An empty token skips everything and returns false.
            if (UploadToken_.Length > 0) //running
            {
                // 先 check
                CheckStatus_ = check();
                // check() returns null on a non-OK response, so this index throws and the task's
                // catch records an error.
                if (CheckStatus_["status"] != "4")
                {
                    ret = commit();
                }
                else
                {
                    ret = new_slice();
                    // Each upload_slice replaces SliceState_ with the server's next slice. The
                    // loop ends on a failed step, on a set flag, or when the next slice_task_id is
                    // "0".
                    while (ret && (SliceState_["slice_task_id"] != "0")
                        && (!StopUpload_) && (!CancelUpload_))
                    {
                        ret = upload_slice();
                    }
                    // Pause or cancel returns before commit, and ret is still true at that point.
                    if (!ret || StopUpload_ || CancelUpload_)
                        return ret;
                    ret = commit();
                }
            }
            return ret;
        }
        #endregion


        /// <summary>
        /// First host address that is not IPv6 link-local, found in VideoUploadPre. It is sent as
        /// client_ip in create.
        /// </summary>
        private string ClientIP_;
        private string VideoPath_;
        private string FileDir_;
        private string FileName_;
        private string FileExt_;
        /// <summary>
        /// Taken from the earlier run, then overwritten by the create, save and commit responses.
        /// Every upload-server URL carries it.
        /// </summary>
        private string UploadToken_;
        /// <summary>
        /// Resolved from the upload_server host name in create, or restored from the earlier run.
        /// Upload-server requests address this IP directly.
        /// </summary>
        private string UploadServerIP_;
        private string UploadServer_;

        private string AccessToken_;

        /// <summary>
        /// Sent as client_id and written into opensysparams. Secret_ is appended to the signature
        /// string in getSign.
        /// </summary>
        private static string ClientID_ = "YOUR_CLIENT_ID";
        private static string Secret_ = "YOUR_CLIENT_SECRET";

        private YoukuClient OpenAuth_;

        /// <summary>
        /// Each step depends on state set by the one before it. create sets the token and server
        /// IP, save and create_file use the token, and new_slice fills SliceState_ for the loop.
        /// </summary>
        private bool Upload(string title, string description)
        {
            bool ret = false;

            ret = create();
            // After every step, a failure returns false, while a pause or cancel returns the
            // current true result without going on.
            if (!ret || StopUpload_ || CancelUpload_)
                return ret;

            ret = save(title, description);
            if (!ret || StopUpload_ || CancelUpload_)
                return ret;

            ret = create_file();
            if (!ret || StopUpload_ || CancelUpload_)
                return ret;

            ret = new_slice();
            while (ret && (SliceState_["slice_task_id"] != "0")
                && (!StopUpload_) && (!CancelUpload_))
            {
                ret = upload_slice();
            }
            if (!ret || StopUpload_ || CancelUpload_)
                return ret;

            ret = commit();
            return ret;
        }

        /// <summary>
        /// complete needs only the token and the server IP that received the slices.
        /// </summary>
        private Dictionary<string, object> prepareCommitOperationParams()
        {
            Dictionary<string, object> @params = new Dictionary<string, object>
            {
                { "upload_token", UploadToken_ },
                { "upload_server_ip", UploadServerIP_ }
            };

            return @params;
        }

        /// <summary>
        /// An empty title or description is left out, so the server receives only upload_token in
        /// that case.
        /// </summary>
        private Dictionary<string, object> prepareSaveOperationParams(string title, string description)
        {
            Dictionary<string, object> sysParams = new Dictionary<string, object>();
            sysParams.Add("upload_token", UploadToken_);
            if (title != "")
                sysParams.Add("title", title);
            if (description != "")
                sysParams.Add("description", description);

            return sysParams;
        }
       

        /// <summary>
        /// Reads the file again, refreshes the size, directory, name and extension fields, and
        /// hashes the whole file for file_md5.
        /// </summary>
        private Dictionary<string, object> prepareCreateOperationParams()
        {
            Dictionary<string, object> @params = new Dictionary<string, object>
            {
                { "client_ip", ClientIP_ }
            };

            FileInfo fi = new FileInfo(VideoPath_);

            FileSize_ = fi.Length;

            FileDir_ = fi.DirectoryName;
            FileName_ = fi.Name;
            FileExt_ = fi.Extension;

            @params.Add("file_name", FileName_);
            // Sent as a string because getSign casts every value to string when signing.
            @params.Add("file_size", FileSize_.ToString());
            @params.Add("file_md5", DVRShared.checksumMd5file(VideoPath_));

            return @params;
        }
        /// <summary>
        /// Adds action, access_token, client_id, timestamp, version and sign_method to
        /// operateParams, mutating the caller's dictionary. If the caller already has one of these
        /// keys, the fixed value goes to servicePair instead. The signature is MD5 over each key
        /// and encoded value in key order, plus Secret_. For create the keys sort as access_token,
        /// action, client_id, client_ip, file_md5, file_name, file_size, sign_method, timestamp,
        /// version.
        /// </summary>
        private Dictionary<string, object> getSign(Dictionary<string, object> operateParams, string actionParam)
        {
            string signString = "";
            Dictionary<string, object> servicePair = new Dictionary<string, object>();
            if (operateParams.ContainsKey("action"))
            {
                servicePair.Add("action", actionParam);
            }
            else
            {
                operateParams.Add("action", actionParam);
            }

            if (operateParams.ContainsKey("access_token"))
            {
                servicePair.Add("access_token", AccessToken_);
            }
            else
            {
                operateParams.Add("access_token", AccessToken_);
            }

            if (operateParams.ContainsKey("client_id"))
            {
                servicePair.Add("client_id", ClientID_);
            }
            else
            {
                operateParams.Add("client_id", ClientID_);
            }

            if (operateParams.ContainsKey("timestamp"))
            {
                servicePair.Add("timestamp", DVRShared.GetTimeStamp());
            }
            else
            {
                operateParams.Add("timestamp", DVRShared.GetTimeStamp());
            }

            if (operateParams.ContainsKey("version"))
            {
                servicePair.Add("version", "3.0");
            }
            else
            {
                operateParams.Add("version", "3.0");
            }

            if (operateParams.ContainsKey("sign_method"))
            {
                servicePair.Add("sign_method", "md5");
            }
            else
            {
                operateParams.Add("sign_method", "md5");
            }
            // Every value must be a string, or the cast throws. A null value, such as a null
            // title, fails when Contains is called.
            foreach (var pair in operateParams.OrderBy(i => i.Key))
            {
                if (servicePair.ContainsKey(pair.Key))
                {
                    // For a duplicated key, the service value is signed first and the caller's
                    // value after it, both under the same key name. Only the caller's value gets
                    // the uppercase rule.
                    signString += pair.Key;
                    signString += HttpUtility.UrlEncode( (string)servicePair[pair.Key]);
                }

                signString += pair.Key;
                string tmpStr = HttpUtility.UrlEncode((string)pair.Value);
                // HttpUtility.UrlEncode produces lowercase hex escapes, and uppercasing the whole
                // string makes them uppercase. For example, "a/b" encodes to "a%2fb" and is signed
                // as "A%2FB", so letters in the value change too. Values without escapes, such as
                // "a b" → "a+b", stay unchanged.
                if (tmpStr.Contains("%"))
                {
                    tmpStr = tmpStr.ToUpper();
                }
                signString += tmpStr;
            }

            signString += Secret_;
            // Encoding.Default converts the signature string to bytes, so non-ASCII characters
            // depend on that encoding.
            string signVal = DVRShared.checksumMd5data(Encoding.Default.GetBytes(signString));
            return packageRequestParams(signVal, operateParams, servicePair);
        }

        /// <summary>
        /// Builds the opensysparams JSON by string concatenation with no escaping. client_id and
        /// access_token come from the fields and version is a fixed literal. The six system keys
        /// are then removed, including any the caller supplied, so only the operation parameters
        /// and opensysparams are sent.
        /// </summary>
        private Dictionary<string, object> packageRequestParams(string signVal, Dictionary<string, object> operateParams,
            Dictionary<string, object> serviceDuplicatePairs)
        {
            string signString = "";
            signString += "{";
            signString += "\"client_id\":";
            signString += "\"";
            signString += ClientID_;
            signString += "\",";

            signString += "\"timestamp\":";
            signString += "\"";
            signString += operateParams["timestamp"];
            signString += "\",";

            signString += "\"version\":";
            signString += "\"3.0\",";

            signString += "\"sign_method\":";
            signString += "\"";
            signString += operateParams["sign_method"];
            signString += "\",";

            signString += "\"sign\":";
            signString += "\"";
            signString += signVal;
            signString += "\",";

            signString += "\"action\":";
            signString += "\"";
            signString += operateParams["action"];
            signString += "\",";

            signString += "\"access_token\":";
            signString += "\"";
            signString += AccessToken_;
            signString += "\"";

            signString += "}";

            // Added before the removals, which read timestamp, sign_method and action above it.
            operateParams.Add("opensysparams", signString);
            if (operateParams.ContainsKey("client_id"))
            {
                operateParams.Remove("client_id");
            }

            if (operateParams.ContainsKey("timestamp"))
            {
                operateParams.Remove("timestamp");
            }

            if (operateParams.ContainsKey("version"))
            {
                operateParams.Remove("version");
            }

            if (operateParams.ContainsKey("sign_method"))
            {
                operateParams.Remove("sign_method");
            }

            if (operateParams.ContainsKey("action"))
            {
                operateParams.Remove("action");
            }

            if (operateParams.ContainsKey("access_token"))
            {
                operateParams.Remove("access_token");
            }

            return operateParams;
        }

        /// <summary>
        /// Signs and sends youku.video.upload.create. It then keeps the returned upload_token and
        /// upload_server, which every later step needs.
        /// </summary>
        private bool create()
        {
            string request = "router/rest.json";
            // create non_sign_params
            Dictionary<string, object> sysParams = prepareCreateOperationParams();

            Dictionary<string, object> operateParamsRet = getSign(sysParams, "youku.video.upload.create");

            HttpResponseMessage result = OpenAuth_.HttpGet(request, operateParamsRet);

            Console.WriteLine("{0}", result);
            if (result.StatusCode == HttpStatusCode.OK)
            {
                string resp = result.Content.ReadAsStringAsync().Result;

                JObject obj = (JObject)JsonConvert.DeserializeObject(resp);

                // The body must carry an "e" object whose error_msg is "OK". A missing "e" counts
                // as failure here, unlike in commit.
                if (obj["e"] == null || "OK" != obj["e"]["error_msg"]?.ToString())
                    return false;

                var metaDatas = obj["data"][0];

                foreach (JProperty meta in metaDatas)
                {
                    if (meta.Name == "upload_token")
                    {
                        UploadToken_ = meta.Value.ToString();
                    }
                    else if(meta.Name =="vid")
                    {
                    }
                    else if (meta.Name == "upload_server")
                    {
                        // extract server ip
                        UploadServer_ = meta.Value.ToString();
                        // The host name is resolved once, and only the first address returned is
                        // kept for all slice traffic.
                        IPAddress[] serveraddr = Dns.GetHostEntry(UploadServer_).AddressList;
                        UploadServerIP_ = serveraddr[0].ToString();
                    }
                }
                Console.WriteLine(resp);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Registers the file size and extension with the upload server. On 201 Created it stores
        /// the token and server IP in the job so a later run can resume through Resume.
        /// </summary>
        private bool create_file()
        {
            string requestUrl = string.Format("http://{0}/gupload/create_file", UploadServerIP_);

            HttpClientHandler handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip
            };
            using (HttpClient client = new HttpClient(handler))
            {
                var values = new Dictionary<string, string>
                {
                    { "upload_token", UploadToken_ },
                    { "file_size", FileSize_.ToString() },
                    { "ext", FileExt_ },
                    { "slice_length", "2048" }
                };

                var content = new FormUrlEncodedContent(values);

                HttpResponseMessage response = client.PostAsync(requestUrl, content).Result;

                Console.WriteLine("{0}", response);
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    Console.WriteLine(response.Content.ReadAsStringAsync().Result);

                    uploadjobHelper.SetUploadInfo(UploadToken_, UploadServerIP_);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Asks the upload server for the next slice. Success is 201 Created, and the response
        /// becomes the new SliceState_.
        /// </summary>
        private bool new_slice()
        {
            string requestUrl = string.Format("http://{0}/gupload/new_slice?upload_token={1}", UploadServerIP_, UploadToken_);

            HttpClientHandler handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip
            };
            using (HttpClient client = new HttpClient(handler))
            {
                HttpResponseMessage response = client.GetAsync(requestUrl).Result;

                Console.WriteLine("{0}", response);
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    string resp = response.Content.ReadAsStringAsync().Result;
                    Console.WriteLine(resp);
                    save_slice_state(resp);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Replaces the whole slice state and renames offset and length to slice_offset and
        /// slice_length. It also reports "transferred" to the job as completed bytes, and a missing
        /// field throws.
        /// </summary>
        private void save_slice_state(string data)
        {
            SliceState_.Clear();
            JObject obj = (JObject)JsonConvert.DeserializeObject(data);
            SliceState_.Add("slice_task_id", obj["slice_task_id"].ToString());
            SliceState_.Add("slice_offset", obj["offset"].ToString());
            SliceState_.Add("slice_length", obj["length"].ToString());
            SliceState_.Add("transferred", obj["transferred"].ToString());
            SliceState_.Add("finished", obj["finished"].ToString());
            uploadjobHelper.SetCompletedBytes(SliceState_["transferred"]);
}

        /// <summary>
        /// Reads slice_length bytes at slice_offset from the video and posts them with their MD5 as
        /// the hash. On 201 the response names the next slice, or a slice_task_id of "0" when none
        /// remain.
        /// </summary>
        private bool upload_slice()
        {
            bool ret = false;
            // The file is opened and closed for every slice, so no handle is held between slices.
            FileStream fs = new FileStream(VideoPath_, FileMode.Open);
            byte[] bytes = new byte[int.Parse(SliceState_["slice_length"])];
            fs.Seek(long.Parse(SliceState_["slice_offset"]), SeekOrigin.Begin);
            fs.Read(bytes, 0, bytes.Length);
            fs.Close();

            WebRequest request = WebRequest.Create(String.Format("http://{0}/gupload/upload_slice?upload_token={1}&slice_task_id={2}&offset={3}&length={4}&hash={5}", UploadServerIP_, UploadToken_, SliceState_["slice_task_id"], SliceState_["slice_offset"], SliceState_["slice_length"], DVRShared.checksumMd5data(bytes)));
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";

            request.ContentLength = bytes.Length;
            Stream dataStream = request.GetRequestStream();

            dataStream.Write(bytes, 0, bytes.Length);
            dataStream.Close();
            // HttpWebRequest.GetResponse throws a WebException for error status codes, which
            // reaches the task's catch. Any other non-201 success code returns false.
            WebResponse response = request.GetResponse();

            if (((HttpWebResponse)response).StatusCode == HttpStatusCode.Created)
            {
                dataStream = response.GetResponseStream();
                StreamReader reader = new StreamReader(dataStream);
                string resp = reader.ReadToEnd();
                Console.WriteLine(resp);
                save_slice_state(resp);
                reader.Close();
                ret = true;
            }

            dataStream.Close();
            response.Close();
            return ret;
        }

        /// <summary>
        /// Returns the upload server's status and upload_server_ip, or null when the response is
        /// not 200.
        /// </summary>
        private Dictionary<string, string> check()
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            string requestUrl = string.Format("http://{0}/gupload/check?upload_token={1}", UploadServerIP_, UploadToken_);

            HttpClientHandler handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip
            };
            using (HttpClient client = new HttpClient(handler))
            {
                HttpResponseMessage response = client.GetAsync(requestUrl).Result;

                Console.WriteLine("{0}", response);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    string data = response.Content.ReadAsStringAsync().Result;
                    Console.WriteLine(data);
                    JObject obj = (JObject)JsonConvert.DeserializeObject(data);
                    ret.Add("status", obj["status"].ToString());
                    ret.Add("upload_server_ip", obj["upload_server_ip"].ToString());
                    return ret;
                }
            }
            return null;
        }

        /// <summary>
        /// Refuses while status is "4", then polls every 10 ms until status is "1" before sending
        /// complete. A status that is not "1" within 30 seconds fails the job.
        /// </summary>
        private bool commit()
        {
            CheckStatus_ = check();
            if (CheckStatus_["status"] == "4")
            {
                Console.WriteLine("upload has not complete, should not commit");
                return false;
            }
            // Each pass in the wait loop also makes a synchronous check request, so one iteration
            // costs a round trip plus 10 ms.
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            while (CheckStatus_["status"] != "1") // must wait till format slice finished
            {
                if (DateTime.UtcNow > deadline)
                    return false;
                System.Threading.Thread.Sleep(10);
                CheckStatus_ = check();
            }

            string request = "router/rest.json";

            // create non_sign_params
            Dictionary<string, object> sysParams = prepareCommitOperationParams();

            // Unlike create and save, this action is sent with HttpPost.
            Dictionary<string, object> operateParamsRet = getSign(sysParams, "youku.video.upload.complete");

            HttpResponseMessage result = OpenAuth_.HttpPost(request, operateParamsRet);

            Console.WriteLine("{0}", result);
            if (result.StatusCode == HttpStatusCode.OK)
            {
                string resp = result.Content.ReadAsStringAsync().Result;

                JObject obj = (JObject)JsonConvert.DeserializeObject(resp);

                // Any "e" object in the response counts as failure here.
                if (null != obj["e"])
                    return false;

                var metaDatas = obj["data"][0];

                foreach (JProperty meta in metaDatas)
                {
                    if (meta.Name == "upload_token")
                    {
                        UploadToken_ = meta.Value.ToString();
                    }
                    else if (meta.Name == "vid")
                    {
                        // The completion URL is built from the returned vid.
                        uploadjobHelper.SetCustomProperty("completed_url", string.Format("http://v.youku.com/v_show/id_{0}.html", meta.Value.ToString()));
                    }
                }
                // Completed bytes are set to the full file size, whatever the last reported
                // transferred value was.
                uploadjobHelper.SetCompletedBytes(FileSize_.ToString());
                uploadjobHelper.SetJobStatus(UploadStatus.UPLOAD_STATUS_COMPLETED);
                Console.WriteLine(resp);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Signs youku.video.upload.save with the title and description. Success uses the same
        /// "e"/"OK" rule as create, and a returned upload_token replaces the current one.
        /// </summary>
        private bool save(string title, string description)
        {
            string request = "router/rest.json";

            // create non_sign_params
            Dictionary<string, object> sysParams = prepareSaveOperationParams(title, description);

            Dictionary<string, object> operateParamsRet = getSign(sysParams, "youku.video.upload.save");

            HttpResponseMessage result = OpenAuth_.HttpGet(request, operateParamsRet);

            Console.WriteLine("{0}", result);
            if (result.StatusCode == HttpStatusCode.OK)
            {
                string resp = result.Content.ReadAsStringAsync().Result;

                JObject obj = (JObject)JsonConvert.DeserializeObject(resp);

                if (obj["e"] == null || "OK" != obj["e"]["error_msg"]?.ToString())
                    return false;

                var metaDatas = obj["data"][0];

                foreach (JProperty meta in metaDatas)
                {
                    if (meta.Name == "upload_token")
                    {
                        UploadToken_ = meta.Value.ToString();
                    }
                    else if (meta.Name == "vid")
                    {
                    }
                }
                Console.WriteLine(resp);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Asks the upload server to cancel this token and returns true on 200. Any exception,
        /// including a response without upload_token, yields false.
        /// </summary>
        private bool cancel()
        {
            try
            {
                string requestUrl = string.Format("http://{0}/gupload/cancel_ext?upload_token={1}", UploadServerIP_, UploadToken_);

                HttpClientHandler handler = new HttpClientHandler
                {
                    AutomaticDecompression = DecompressionMethods.GZip
                };
                using (HttpClient client = new HttpClient(handler))
                {
                    HttpResponseMessage response = client.GetAsync(requestUrl).Result;

                    Console.WriteLine("{0}", response);
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        string data = response.Content.ReadAsStringAsync().Result;
                        Console.WriteLine(data);
                        JObject obj = (JObject)JsonConvert.DeserializeObject(data);
                        string cancelToken = obj["upload_token"].ToString();
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Requests youku.video.upload.spec with only the system parameters and prints the body. It
        /// returns true on 200 and is not called from the upload path.
        /// </summary>
        public bool spec()
        {
            string request = "router/rest.json";

            // create non_sign_params
            Dictionary<string, object> sysParams = new Dictionary<string, object>();

            Dictionary<string, object> operateParamsRet = getSign(sysParams, "youku.video.upload.spec");

            HttpResponseMessage result = OpenAuth_.HttpGet(request, operateParamsRet);

            Console.WriteLine("{0}", result);

            if (result.StatusCode == HttpStatusCode.OK)
            {
                Console.WriteLine(result.Content.ReadAsStringAsync().Result);
                return true;
            }
            return false;

        }

        #region VedioUploadPre
        /// <summary>
        /// Fills the fields the worker needs before the task starts. FileInfo.Length throws here if
        /// the video file does not exist.
        /// </summary>
        private void VideoUploadPre(ref string title, ref string tags, ref string description)
        {
            // Passed by ref so the helper can supply the earlier server IP and token, whose
            // emptiness then decides between Resume and Upload.
            uploadjobHelper.GetPreviousUploadInfo(ref UploadServerIP_, ref UploadToken_);
            uploadjobHelper.GetUploadInfo( out title, out tags, out description, out VideoPath_);

            FileInfo fileInfo = new FileInfo(VideoPath_);
            FileSize_ = fileInfo.Length;
            FileDir_ = fileInfo.DirectoryName;
            FileName_ = fileInfo.Name;
            FileExt_ = fileInfo.Extension;

            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            // Takes the first local address that is not IPv6 link-local. If every address is
            // link-local IPv6, ClientIP_ stays unset.
            foreach (IPAddress ip in host.AddressList)
            {
                if (!ip.IsIPv6LinkLocal)
                {
                    ClientIP_ = ip.ToString();
                    break;
                }
            }
        }
        #endregion
    }
}
