using System;
using System.Threading;

namespace YoukuWrapper
{
    class Program
    {
        /// <summary>
        /// The recording app starts this program with a job id, and waits for it to end.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: YoukuWrapper <jobID> | spec");
                return;
            }
            Youku youku = new Youku();
            if (args[0] == "spec")
            {
                youku.spec();
                return;
            }
            ManualResetEvent finished = new ManualResetEvent(false);
            youku.JobFinished += (sender, e) => finished.Set();
            youku.startUpload(args[0]);
            finished.WaitOne();
        }
    }
}
