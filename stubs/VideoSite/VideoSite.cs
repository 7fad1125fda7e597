// Stand-in for the video site, which can't be had here: its open-API router, which checks the
// client, the access token and the sign, and its upload server, which takes a file in slices,
// checks each one, assembles the file and hands back a vid. Written from what YoukuWrapper sends
// and reads; the rules it answers in spec are its own.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;

namespace VideoSite
{
    public class VideoSite
    {
        /// <summary>
        /// The router accepts only this one fixed client id and appends only this secret to the
        /// sign string, whereas the real site's router checks each request against the clients
        /// registered with it.
        /// </summary>
        private const string CLIENT_ID = "YOUR_CLIENT_ID";
        private const string SECRET = "YOUR_CLIENT_SECRET";
        private const int SLICE_UNIT_KB = 1024;
        private const long MAX_FILE_SIZE = 4L << 30;

        public class Upload
        {
            public string Vid, FileMd5, Ext;
            public string Title, Description;
            public long FileSize;
            public int SliceLength;
            public byte[] Data;
            public bool[] Received;
        }

        public readonly Dictionary<string, Upload> Uploads = new Dictionary<string, Upload>();
        public int Creates;
        public int SliceDelayMs;
        private string Token_;
        private string Store_;
        private HttpListener Listener_ = new HttpListener();

        public VideoSite(int port, string token, string store, int sliceDelayMs)
        {
            Token_ = token;
            Store_ = store;
            SliceDelayMs = sliceDelayMs;
            Listener_.Prefixes.Add(string.Format("http://127.0.0.1:{0}/router/", port));
            // The client builds http://<ip>/gupload/... with no port.
            Listener_.Prefixes.Add("http://127.0.0.1:80/gupload/");
        }

        static void Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>
            {
                { "--port", "8080" }, { "--token", "" }, { "--store", "." }, { "--slice-delay-ms", "0" }
            };
            for (int i = 0; i + 1 < args.Length; i += 2)
                options[args[i]] = args[i + 1];
            new VideoSite(int.Parse(options["--port"]), options["--token"], options["--store"], int.Parse(options["--slice-delay-ms"])).Start();
            Console.WriteLine("VideoSite listening on 127.0.0.1:{0}/router/ and 127.0.0.1:80/gupload/", options["--port"]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            Listener_.Start();
            new Thread(() =>
            {
                while (true)
                    serve(Listener_.GetContext());
            }) { IsBackground = true }.Start();
        }

        private void serve(HttpListenerContext context)
        {
            NameValueCollection q = HttpUtility.ParseQueryString(context.Request.Url.Query);
            MemoryStream stream = new MemoryStream();
            context.Request.InputStream.CopyTo(stream);
            byte[] body = stream.ToArray();
            string path = context.Request.Url.AbsolutePath;
            string name = path;
            JObject reply = null;
            int status;
            try
            {
                // upload_slice sends the slice's bytes as its body; elsewhere a body is a form.
                if (!path.EndsWith("/upload_slice"))
                    q.Add(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body)));
                if (path == "/router/rest.json")
                {
                    reply = router(q, ref name);
                    status = 200;
                }
                else
                {
                    status = gupload(path.Substring(path.LastIndexOf('/') + 1), q, body, ref reply);
                }
            }
            catch (Exception e)
            {
                status = 400;
                reply = new JObject { { "error", e.Message } };
            }
            Console.WriteLine("{0} {1} {2} {3}", name, q["upload_token"] ?? reply?["data"]?[0]?["upload_token"], status, reply?["e"]?["error_msg"] ?? reply?["error"]);
            byte[] bytes = Encoding.UTF8.GetBytes(reply?.ToString(Formatting.None) ?? "");
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private JObject router(NameValueCollection q, ref string action)
        {
            JObject sys = JObject.Parse(q["opensysparams"] ?? "{}");
            action = (string)sys["action"];
            // Every parameter but the sign, the request's own and the system ones, ordered by key;
            // each key followed by its encoded value, uppercased where it holds an escape.
            IEnumerable<KeyValuePair<string, string>> pairs = q.AllKeys.Where(k => k != "opensysparams")
                .Select(k => new KeyValuePair<string, string>(k, q[k]))
                .Concat(sys.Properties().Where(p => p.Name != "sign").Select(p => new KeyValuePair<string, string>(p.Name, (string)p.Value)));
            StringBuilder signString = new StringBuilder();
            foreach (KeyValuePair<string, string> pair in pairs.OrderBy(p => p.Key))
            {
                string value = HttpUtility.UrlEncode(pair.Value);
                signString.Append(pair.Key).Append(value.Contains("%") ? value.ToUpper() : value);
            }
            signString.Append(SECRET);

            if ((string)sys["client_id"] != CLIENT_ID)
                return error(1001, "unknown client_id");
            if ((string)sys["access_token"] != Token_)
                return error(1002, "invalid access_token");
            if ((string)sys["sign"] != md5(Encoding.UTF8.GetBytes(signString.ToString())))
                return error(1003, "invalid sign");

            string token = q["upload_token"];
            Upload upload = null;
            if (action != "youku.video.upload.create" && action != "youku.video.upload.spec"
                && !Uploads.TryGetValue(token ?? "", out upload))
                return error(1004, "unknown upload_token");
            switch (action)
            {
                case "youku.video.upload.create":
                    long size = long.Parse(q["file_size"]);
                    if (size > MAX_FILE_SIZE)
                        return error(1005, "file larger than max_file_size");
                    token = Guid.NewGuid().ToString("N");
                    upload = new Upload { Vid = "X" + Guid.NewGuid().ToString("N").Substring(0, 12), FileSize = size, FileMd5 = q["file_md5"] };
                    Uploads[token] = upload;
                    Creates++;
                    return ok(new JObject { { "upload_token", token }, { "vid", upload.Vid }, { "upload_server", "127.0.0.1" } });
                case "youku.video.upload.save":
                    upload.Title = q["title"] ?? upload.Title;
                    upload.Description = q["description"] ?? upload.Description;
                    return ok(new JObject { { "upload_token", token } });
                case "youku.video.upload.complete":
                    if (!allReceived(upload))
                        return error(1006, "slices missing");
                    if (md5(upload.Data) != upload.FileMd5)
                        return error(1007, "file_md5 mismatch");
                    File.WriteAllBytes(Path.Combine(Store_, upload.Vid + upload.Ext), upload.Data);
                    return new JObject { { "data", new JArray(new JObject { { "upload_token", token }, { "vid", upload.Vid } }) } };
                case "youku.video.upload.spec":
                    return ok(new JObject { { "slice_unit_kb", SLICE_UNIT_KB }, { "max_file_size", MAX_FILE_SIZE } });
            }
            return error(1008, "unknown action");
        }

        private int gupload(string verb, NameValueCollection q, byte[] body, ref JObject reply)
        {
            Upload upload;
            if (!Uploads.TryGetValue(q["upload_token"] ?? "", out upload))
                return 404;
            switch (verb)
            {
                case "create_file":
                    int length = int.Parse(q["slice_length"]) * 1024;
                    if (length <= 0 || length % (SLICE_UNIT_KB * 1024) != 0 || long.Parse(q["file_size"]) != upload.FileSize)
                        return 400;
                    upload.Ext = q["ext"];
                    upload.SliceLength = length;
                    upload.Data = new byte[upload.FileSize];
                    upload.Received = new bool[(upload.FileSize + length - 1) / length];
                    return 201;
                case "new_slice":
                    reply = nextSlice(upload);
                    return 201;
                case "upload_slice":
                    int id = int.Parse(q["slice_task_id"]);
                    if (id < 1 || id > upload.Received.Length || long.Parse(q["offset"]) != sliceOffset(upload, id)
                        || int.Parse(q["length"]) != sliceLength(upload, id) || body.Length != sliceLength(upload, id) || q["hash"] != md5(body))
                        return 400;
                    Thread.Sleep(SliceDelayMs);
                    body.CopyTo(upload.Data, sliceOffset(upload, id));
                    upload.Received[id - 1] = true;
                    reply = nextSlice(upload);
                    return 201;
                case "check":
                    // An assembled file that fails its MD5 check stays at status 3.
                    string status = !allReceived(upload) ? "4" : md5(upload.Data) == upload.FileMd5 ? "1" : "3";
                    reply = new JObject { { "status", status }, { "upload_server_ip", "127.0.0.1" } };
                    return 200;
                case "cancel_ext":
                    Uploads.Remove(q["upload_token"]);
                    reply = new JObject { { "upload_token", q["upload_token"] } };
                    return 200;
            }
            return 404;
        }

        /// <summary>
        /// The first slice not yet received, numbered from 1, or 0 when none is left.
        /// </summary>
        private JObject nextSlice(Upload upload)
        {
            int id = Array.IndexOf(upload.Received, false) + 1;
            long transferred = Enumerable.Range(1, upload.Received.Length).Where(i => upload.Received[i - 1]).Sum(i => (long)sliceLength(upload, i));
            return new JObject
            {
                { "slice_task_id", id }, { "offset", id == 0 ? 0 : sliceOffset(upload, id) }, { "length", id == 0 ? 0 : sliceLength(upload, id) },
                { "transferred", transferred }, { "finished", id == 0 }
            };
        }

        private static bool allReceived(Upload upload)
        {
            return upload.Received != null && !upload.Received.Contains(false);
        }

        private static long sliceOffset(Upload upload, int id)
        {
            return (id - 1) * (long)upload.SliceLength;
        }

        private static int sliceLength(Upload upload, int id)
        {
            return (int)Math.Min(upload.SliceLength, upload.FileSize - sliceOffset(upload, id));
        }

        private static JObject ok(JObject data)
        {
            return new JObject { { "e", new JObject { { "code", 0 }, { "error_msg", "OK" } } }, { "data", new JArray(data) } };
        }

        private static JObject error(int code, string reason)
        {
            return new JObject { { "e", new JObject { { "code", code }, { "error_msg", reason } } } };
        }

        private static string md5(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
